/*
 * Builds an Arrow boolean column from rows set strictly in order, packing values and validity into
 * one-bit-per-row pooled buffers. The defaultNull flag picks the starting validity bitmap: all
 * clear, so each Set marks its row valid, or all set, so each SetNull clears its row. In either
 * mode only one kind of call writes the validity bitmap. Build hands both buffers to the caller's
 * owners list and forgets them, so a later Dispose leaves them alone.
 */
using System.Buffers;
using Apache.Arrow;

namespace Renbetra.Data;

internal sealed class BooleanColumnBuilder : SequentialColumnBuilder<bool>
{
    private readonly bool defaultNull;
    private IMemoryOwner<byte>? valuesOwner;
    private IMemoryOwner<byte>? validityOwner;
    private int nullCount;

    internal BooleanColumnBuilder(int capacity, bool defaultNull)
    {
        this.defaultNull = defaultNull;
        // One bit per row rounded up to whole bytes, e.g. capacity 10 gives 2 bytes.
        int bytes = (capacity + 7) / 8;
        valuesOwner = ArrowImportDiagnostics.Allocate(bytes);
        validityOwner = ArrowImportDiagnostics.Allocate(bytes);
        // The values bitmap starts at zero because Set only writes bits for true values; false and
        // null rows rely on that zero.
        valuesOwner.Memory.Span.Clear();
        if (defaultNull)
        {
            validityOwner.Memory.Span.Clear();
        }
        else
        {
            validityOwner.Memory.Span.Fill(0xff);
        }
    }

    /// <summary>
    /// Two bitmaps over the rows written so far, e.g. 20 rows give 2 × 3 = 6 bytes.
    /// </summary>
    internal override long EstimatedByteCount => 2L * ((Written + 7) / 8);

    internal override void Set(int rowIndex, bool value)
    {
        RequireNext(rowIndex);
        if (value)
        {
            FixedWidthColumnBuilder<byte>.SetBit(valuesOwner!.Memory.Span, rowIndex, true);
        }

        if (defaultNull)
        {
            FixedWidthColumnBuilder<byte>.SetBit(validityOwner!.Memory.Span, rowIndex, true);
        }
    }

    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        // The null count is kept in both modes because the array constructor needs it.
        ++nullCount;
        if (!defaultNull)
        {
            FixedWidthColumnBuilder<byte>.SetBit(validityOwner!.Memory.Span, rowIndex, false);
        }
    }

    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        IMemoryOwner<byte> values = valuesOwner ??
            throw new ObjectDisposedException(GetType().Name);
        IMemoryOwner<byte> validity = validityOwner ??
            throw new ObjectDisposedException(GetType().Name);
        // Clearing the fields transfers ownership, so a second Build, or Build after Dispose,
        // throws ObjectDisposedException.
        valuesOwner = null;
        validityOwner = null;
        owners.Add(values);
        owners.Add(validity);
        // Buffers are sliced to rowCount bits rather than the allocated capacity.
        int bytes = (rowCount + 7) / 8;
        return new BooleanArray(new ArrowBuffer(values.Memory[..bytes]),
            new ArrowBuffer(validity.Memory[..bytes]), rowCount, nullCount, 0);
    }

    public override void Dispose()
    {
        valuesOwner?.Dispose();
        validityOwner?.Dispose();
        valuesOwner = null;
        validityOwner = null;
    }
}
