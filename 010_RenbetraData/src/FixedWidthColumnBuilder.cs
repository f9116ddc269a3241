/*
 * Builds any fixed-size Arrow column for an unmanaged element type by writing values straight into
 * a pooled byte buffer viewed as T, with a validity bitmap alongside. The caller's build delegate
 * receives the sliced values buffer, validity buffer, length and null count and chooses the Arrow
 * array type, which is how the temporal builders reuse it. Validity handling follows defaultNull
 * in the same way as the boolean builder, and Build passes buffer ownership to the owners list.
 * SetBit is the bitmap helper shared with the boolean builder.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using Apache.Arrow;

namespace Renbetra.Data;

internal sealed class FixedWidthColumnBuilder<T> : SequentialColumnBuilder<T>
    where T : unmanaged
{
    private readonly int capacity;
    private readonly bool defaultNull;
    private readonly Func<ArrowBuffer, ArrowBuffer, int, int, IArrowArray> build;
    private IMemoryOwner<byte>? valuesOwner;
    private IMemoryOwner<byte>? validityOwner;
    private int nullCount;

    internal FixedWidthColumnBuilder(int capacity, bool defaultNull,
        Func<ArrowBuffer, ArrowBuffer, int, int, IArrowArray> build)
    {
        this.capacity = capacity;
        this.defaultNull = defaultNull;
        this.build = build;
        this.valuesOwner =
            ArrowImportDiagnostics.Allocate(checked(capacity * Marshal.SizeOf<T>()));
        this.validityOwner = ArrowImportDiagnostics.Allocate((capacity + 7) / 8);
        Span<byte> validity = validityOwner.Memory.Span;
        if (defaultNull)
        {
            validity.Clear();
        }
        else
        {
            validity.Fill(0xff);
        }
    }

    internal override long EstimatedByteCount =>
        checked((long)Written * Marshal.SizeOf<T>() + ((Written + 7) / 8));

    internal override void Set(int rowIndex, T value)
    {
        RequireNext(rowIndex);
        // The whole buffer is viewed as T, so a rowIndex at or beyond capacity throws from the
        // span's bounds check.
        MemoryMarshal.Cast<byte, T>(valuesOwner!.Memory.Span)[rowIndex] = value;
        if (defaultNull)
        {
            SetBit(validityOwner!.Memory.Span, rowIndex, true);
        }
    }

    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        ++nullCount;
        if (!defaultNull)
        {
            SetBit(validityOwner!.Memory.Span, rowIndex, false);
        }
    }

    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        IMemoryOwner<byte> values = valuesOwner ??
            throw new ObjectDisposedException(GetType().Name);
        IMemoryOwner<byte> validity = validityOwner ??
            throw new ObjectDisposedException(GetType().Name);
        valuesOwner = null;
        validityOwner = null;
        owners.Add(values);
        owners.Add(validity);
        // Values are sliced to exactly rowCount elements, e.g. 3 rows of long give 24 bytes.
        int valueBytes = checked(rowCount * Marshal.SizeOf<T>());
        return build(new ArrowBuffer(values.Memory[..valueBytes]),
            new ArrowBuffer(validity.Memory[..((rowCount + 7) / 8)]), rowCount, nullCount);
    }

    public override void Dispose()
    {
        valuesOwner?.Dispose();
        validityOwner?.Dispose();
        valuesOwner = null;
        validityOwner = null;
    }

    /// <summary>
    /// Bits are least-significant first within each byte, as Arrow bitmaps require: index 10 lands
    /// in byte 1 with mask 0x04.
    /// </summary>
    internal static void SetBit(Span<byte> bitmap, int index, bool value)
    {
        int byteIndex = index >> 3;
        byte mask = (byte)(1 << (index & 7));
        if (value)
        {
            bitmap[byteIndex] |= mask;
        }
        else
        {
            // The complement is taken in int, so the cast back to byte is unchecked to keep only
            // the low eight bits.
            bitmap[byteIndex] &= unchecked((byte)~mask);
        }
    }
}
