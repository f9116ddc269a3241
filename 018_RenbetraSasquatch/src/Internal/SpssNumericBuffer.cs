/*
 * Collects up to a fixed number of numeric values and nulls in native buffers and turns them into
 * one Arrow array. The constructor presets the validity bitmap to all null or all valid, depending
 * on defaultNull, so each append only flips bits that differ from that default. Build turns the
 * values, and the bitmap only when a null was appended, into ArrowBuffers for the array type asked
 * for. Dispose disposes both native buffers and clears the fields.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SpssNumericBuffer<T, TTracker> : IDisposable
    where T : unmanaged
    where TTracker : struct, INativeAllocationTracker
{
    private NativeBuffer<T, TTracker>? _values;
    private NativeBuffer<byte, TTracker>? _validity;
    private readonly int _capacity;
    private readonly bool _defaultNull;
    private int _length;
    private int _nullCount;

    public SpssNumericBuffer(int capacity, bool defaultNull, TTracker tracker = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
        _defaultNull = defaultNull;
        try
        {
            _values = new(capacity, true, tracker);
            // The bitmap size rounds up to whole bytes: capacity 10 needs 2 bytes. When null is
            // not the default, every bit is set to valid up front.
            _validity = new(checked(capacity + 7) / 8, defaultNull, tracker);
            if (!defaultNull)
                _validity.Span.Fill(byte.MaxValue);
        }
        catch
        {
            // This frees whichever buffer was already allocated before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    public void Append(T value)
    {
        if (_length == _capacity)
            throw new InvalidOperationException("SPSS numeric batch capacity exceeded.");
        _values!.Span[_length] = value;
        // The bit is set only when the default is null, because with the all-valid default it is
        // already set.
        if (_defaultNull)
            _validity!.Span[_length >> 3] |= (byte)(1 << (_length & 7));
        _length++;
    }

    public void AppendNull()
    {
        if (_length == _capacity)
            throw new InvalidOperationException("SPSS numeric batch capacity exceeded.");
        // Likewise, the bit is cleared only when the default is valid.
        if (!_defaultNull)
            _validity!.Span[_length >> 3] &= (byte)~(1 << (_length & 7));
        _length++;
        _nullCount++;
    }

    public IArrowArray Build(IArrowType type)
    {
        ArrowBuffer values = default;
        ArrowBuffer validity = default;
        try
        {
            values = _values!.Build();
            // With no nulls, no bitmap is passed, and the default empty buffer means all rows are
            // valid.
            if (_nullCount == 0)
            {
                _validity!.Dispose();
            }
            else
            {
                Span<byte> mask = _validity!.Span;
                // Bits past the length are cleared, because the all-valid default set them. With
                // length 10, only bits 0–1 of byte 1 are kept, and all later bytes are zeroed.
                if ((_length & 7) != 0)
                    mask[_length >> 3] &= (byte)((1 << (_length & 7)) - 1);
                mask[((_length + 7) >> 3)..].Clear();
                validity = _validity.Build();
            }
            return type.TypeId switch
            {
                ArrowTypeId.Double => new DoubleArray(values, validity, _length, _nullCount, 0),
                ArrowTypeId.Int8 => new Int8Array(values, validity, _length, _nullCount, 0),
                ArrowTypeId.Int16 => new Int16Array(values, validity, _length, _nullCount, 0),
                ArrowTypeId.Int32 => new Int32Array(values, validity, _length, _nullCount, 0),
                ArrowTypeId.Int64 => new Int64Array(values, validity, _length, _nullCount, 0),
                ArrowTypeId.Timestamp => new TimestampArray((TimestampType)type, values, validity, _length, _nullCount, 0),
                ArrowTypeId.Duration => new DurationArray((DurationType)type, values, validity, _length, _nullCount, 0),
                _ => throw new NotSupportedException($"Unsupported SPSS numeric Arrow type {type.Name}.")
            };
        }
        catch
        {
            // Built buffers are released if the array cannot be made, for example for an
            // unsupported type.
            values.Dispose();
            validity.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _values?.Dispose();
        _validity?.Dispose();
        _values = null;
        _validity = null;
    }
}
