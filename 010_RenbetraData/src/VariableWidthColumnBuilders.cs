/*
 * String and binary column builders that wrap Apache Arrow's variable-width builders. Each keeps a
 * running total of value bytes so EstimatedByteCount can be computed without reading the builder's
 * buffers. Rows arrive in order through RequireNext, and Build returns the builder's array without
 * adding anything to the owners list.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using System.Buffers;
using System.Text;

namespace Renbetra.Data;

internal sealed class StringColumnBuilder : SequentialColumnBuilder<string>
{
    private readonly StringArray.Builder builder;
    private long valueBytes;

    internal StringColumnBuilder(int capacity)
    {
        this.builder = new StringArray.Builder();
        this.builder.Reserve(capacity);
    }

    internal override void Set(int rowIndex, string value)
    {
        RequireNext(rowIndex);
        // The total counts UTF-8 bytes rather than characters, e.g. "é" adds 2.
        valueBytes += System.Text.Encoding.UTF8.GetByteCount(value);
        builder.Append(value, System.Text.Encoding.UTF8);
    }
    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        builder.AppendNull();
    }
    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        return builder.Build();
    }
    /// <summary>
    /// Value bytes plus Written + 1 four-byte offsets plus the validity bitmap: 3 strings totalling
    /// 10 bytes estimate 10 + 16 + 1 = 27.
    /// </summary>
    internal override long EstimatedByteCount =>
        valueBytes + ((long)Written + 1) * sizeof(int) + ((Written + 7) / 8);
}

internal sealed class BinaryColumnBuilder : SequentialColumnBuilder<byte[]>
{
    private readonly BinaryArray.Builder builder;
    private long valueBytes;

    internal BinaryColumnBuilder(int capacity)
    {
        this.builder = new BinaryArray.Builder();
        this.builder.Reserve(capacity);
    }

    internal override void Set(int rowIndex, byte[] value)
    {
        RequireNext(rowIndex);
        // Binary values add their exact length to the total.
        valueBytes += value.Length;
        builder.Append(value.AsSpan());
    }
    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        builder.AppendNull();
    }
    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        return builder.Build();
    }
    /// <summary>
    /// The same layout estimate as strings: data bytes, Written + 1 offsets and the validity
    /// bitmap.
    /// </summary>
    internal override long EstimatedByteCount =>
        valueBytes + ((long)Written + 1) * sizeof(int) + ((Written + 7) / 8);
}
