/*
 * Plain records for one decoded block: where its message and body sit, its buffer ranges and field
 * nodes, and its row count, compression and root indices.
 */
namespace Renbetra.Sasquatch.Internal;

internal readonly record struct FeatherExtent(long Offset, int Metadata, long Body)
{
    /// <summary>
    /// The body follows the metadata directly, so Offset 128 with Metadata 64 gives a BodyOffset of
    /// 192.
    /// </summary>
    internal long BodyOffset => Offset + Metadata;
}

internal readonly record struct FeatherBufferRange(long Offset, long Length);

internal readonly record struct FeatherNode(int Length, int NullCount, int FirstBuffer, int BufferCount);

internal sealed class FeatherBlock
{
    internal required FeatherExtent Extent { get; init; }
    internal required long Rows { get; init; }
    internal required FeatherCompression Compression { get; init; }
    internal required FeatherBufferRange[] Buffers { get; init; }
    internal required FeatherNode[] Nodes { get; init; }
    internal required int[] Roots { get; init; }
}
