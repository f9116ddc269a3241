/*
 * Reads the block table of an IBM ZSAV data section and then streams its zlib blocks back as one
 * continuous byte sequence. IndexAsync must run first: it checks the 24-byte header and trailer
 * against the source length and compression bias, and fills dataset.ZsavBlocks with descriptors it
 * has proven contiguous. SpssZsavInput walks that table in order, reading each block's compressed
 * bytes at their physical offsets and inflating them into rented scratch arrays before copying
 * out. PhysicalPosition reports how far the compressed source has been consumed, and the optional
 * callback receives it after each finished block.
 */
using System.Buffers;
using System.Buffers.Binary;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Renbetra.Sasquatch.Internal;

/// <summary>One ZSAV zlib block: its expanded and physical offsets and its exact
/// expanded and compressed byte counts.</summary>
internal readonly record struct SpssZsavBlock(long ExpandedOffset, long PhysicalOffset, int ExpandedSize, int CompressedSize);

/// <summary>
/// Lazily inflates IBM ZSAV blocks in sequence while retaining only two rented
/// per-stream scratch buffers. Each block is an independent zlib member, so the
/// inflater is explicitly reset at every block boundary.
/// </summary>
internal sealed class SpssZsavInput : SpssBufferedInput
{
    private readonly SpssDataset dataset;
    private readonly Inflater _inflater = new();
    private byte[]? _compressed, _expanded;
    /// <summary>
    /// Index of the current block and compressed bytes of it already fed to the inflater;
    /// _initialized is false until the block's per-block counters are reset.
    /// </summary>
    private int _blockIndex, _compressedRead;
    private long _expandedRead;
    private bool _initialized;
    private readonly Action<long, CancellationToken>? _blockProgress;

    internal SpssZsavInput(SpssDataset data, Action<long, CancellationToken>? blockProgress = null) : base(0)
    {
        dataset = data;
        _blockProgress = blockProgress;
        // If the second rental throws, Dispose returns the first array before the exception
        // propagates.
        try { _compressed = ArrayPool<byte>.Shared.Rent(65_536); _expanded = ArrayPool<byte>.Shared.Rent(65_536); }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Past the last block the position is the full source length; otherwise it is the current
    /// block's start plus the compressed bytes already consumed from it.
    /// </summary>
    internal long PhysicalPosition => _blockIndex == dataset.ZsavBlocks!.Length ? dataset.Source.Length
        : dataset.ZsavBlocks![_blockIndex].PhysicalOffset + (_initialized ? _compressedRead : 0);

    internal static async ValueTask IndexAsync(SpssDataset data, CancellationToken token)
    {
        // Rejects a data offset that leaves fewer than 24 bytes for the header before any read is
        // attempted.
        if (data.DataOffset > data.Source.Length - 24)
            throw new InvalidDataException("Truncated ZSAV data header.");
        var header = new byte[24];
        await data.Source.ReadExactlyAsync(data.DataOffset, header, token).ConfigureAwait(false);
        data.ZsavHeader = header.ToArray();
        // 24-byte header plus 24-byte trailer.
        data.ReserveMetadata(48);
        long zWriteOffset = data.Int64(header);
        long trailerOffset = data.Int64(header.AsSpan(8));
        long trailerLength = data.Int64(header.AsSpan(16));
        // The header must point back at itself, and the trailer must begin after the header and
        // run exactly to the end of the source.
        if (zWriteOffset != data.DataOffset || trailerOffset < data.DataOffset + 24 || trailerLength < 24 || trailerOffset > data.Source.Length ||
            trailerLength != data.Source.Length - trailerOffset)
            throw new InvalidDataException("Invalid ZSAV trailer geometry.");
        await data.Source.ReadExactlyAsync(trailerOffset, header, token).ConfigureAwait(false);
        data.ZsavTrailer = header.ToArray();
        long bias = data.Int64(header);
        int blockSize = data.Int32(header.AsSpan(16));
        int count = data.Int32(header.AsSpan(20));
        // The trailer stores the negated bias; long.MinValue is refused because negating it
        // overflows. Its length must cover the 24-byte entry plus 24 bytes per block, so 3 blocks
        // need 96 bytes.
        if (bias == long.MinValue || -bias != data.Bias || blockSize <= 0 || count < 0 || trailerLength != 24 + 24L * count)
            throw new InvalidDataException("Invalid ZSAV block count, size, or compression bias.");
        data.ReserveMetadata((long)count * 24);
        data.ZsavBlocks = new SpssZsavBlock[count];
        // Compressed data starts right after the header, while expanded offsets start at the data
        // offset itself.
        long physical = data.DataOffset + 24, expanded = data.DataOffset;
        using var table = new SpssSourceInput(data.Source, trailerOffset + 24);
        for (int i = 0; i < count; i++)
        {
            await table.ReadExactlyAsync(header, token).ConfigureAwait(false);
            var block = new SpssZsavBlock(data.Int64(header), data.Int64(header.AsSpan(8)), data.Int32(header.AsSpan(16)), data.Int32(header.AsSpan(20)));
            // Each descriptor must follow its predecessor exactly, and every block except the last
            // must expand to blockSize; the last may be shorter.
            if (block.PhysicalOffset != physical || block.ExpandedOffset != expanded || block.CompressedSize <= 0 || block.ExpandedSize < 0 ||
                block.ExpandedSize > blockSize || (i != count - 1 && block.ExpandedSize != blockSize) ||
                block.CompressedSize > trailerOffset - physical)
                throw new InvalidDataException($"Invalid ZSAV block descriptor {i}.");
            physical = checked(physical + block.CompressedSize);
            expanded = checked(expanded + block.ExpandedSize);
            data.ZsavBlocks[i] = block;
        }
        if (physical != trailerOffset)
            throw new InvalidDataException("ZSAV blocks do not fill the compressed region.");
    }
    /// <summary>
    /// Produces at most the smaller of destination and scratch size per call, moving through blocks
    /// until one yields output; returns 0 only after every block has finished.
    /// </summary>
    protected override async ValueTask<int> ReadCoreAsync(Memory<byte> destination, CancellationToken token)
    {
        while (_blockIndex < dataset.ZsavBlocks!.Length)
        {
            token.ThrowIfCancellationRequested();
            var block = dataset.ZsavBlocks![_blockIndex];
            if (!_initialized) { _inflater.Reset(); _compressedRead = 0; _expandedRead = 0; _initialized = true; }
            // Feeds the next compressed chunk only once the inflater has used its previous input,
            // reading it at the block's physical offset.
            if (_inflater.IsNeedingInput && _compressedRead < block.CompressedSize)
            {
                int count = Math.Min(_compressed!.Length, block.CompressedSize - _compressedRead);
                await dataset.Source.ReadExactlyAsync(block.PhysicalOffset + _compressedRead, ((Memory<byte>)_compressed).Slice(0, count), token).ConfigureAwait(false);
                _inflater.SetInput(_compressed!, 0, count);
                _compressedRead += count;
            }
            int produced;
            try { produced = _inflater.Inflate(_expanded!, 0, Math.Min(destination.Length, _expanded!.Length)); }
            catch (ICSharpCode.SharpZipLib.SharpZipBaseException exception) { throw new InvalidDataException($"Invalid ZSAV zlib block {_blockIndex}.", exception); }
            _expandedRead += produced;
            if (_expandedRead > block.ExpandedSize) throw new InvalidDataException("ZSAV block expands beyond its declared size.");
            if (_inflater.IsFinished)
            {
                // Require both the exact decompressed length and every compressed byte.
                if (_expandedRead != block.ExpandedSize || _inflater.TotalIn != block.CompressedSize || _inflater.RemainingInput != 0)
                    throw new InvalidDataException("ZSAV block is truncated or contains trailing compressed data.");
                _blockIndex++;
                _initialized = false;
                _blockProgress?.Invoke(PhysicalPosition, token);
            }
            else if (produced == 0 && (_inflater.IsNeedingDictionary || _compressedRead == block.CompressedSize || !_inflater.IsNeedingInput))
                throw new InvalidDataException("ZSAV zlib stream did not reach a valid checksum/end marker.");
            if (produced > 0)
            {
                _expanded.AsSpan(0, produced).CopyTo(destination.Span);
                return produced;
            }
        }
        return 0;
    }
    public override void Dispose()
    {
        base.Dispose();
        // Exchange clears each field before returning it, so a second Dispose finds null and does
        // not return an array twice.
        var released = Interlocked.Exchange(ref _compressed, null);
        if (released is not null) ArrayPool<byte>.Shared.Return(released, true);
        released = Interlocked.Exchange(ref _expanded, null);
        if (released is not null) ArrayPool<byte>.Shared.Return(released, true);
    }
}
