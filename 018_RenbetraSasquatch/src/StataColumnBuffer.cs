/*
 * Collects one output column's values for a batch in the Arrow builder that matches the target
 * type, then turns them into an Arrow array. The constructor picks the builder from the type id,
 * and every append method and Build switch on that same id, so only the builders set up there are
 * used. Numeric values arrive as raw bits, dates and times as counts with a leap flag, and text
 * and binary as byte spans. Null rows go through AppendNull, and Build assembles the final array
 * from the builders.
 */
using System;
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class StataColumnBuffer
{
    private readonly IArrowType _type;
    private readonly Int8Array.Builder _byte;
    private readonly Int16Array.Builder _int;
    private readonly Int32Array.Builder _long;
    private readonly FloatArray.Builder _float;
    private readonly DoubleArray.Builder _double;
    private readonly Int64Array.Builder _time;
    private readonly BooleanArray.Builder _leap;
    private readonly ArrowBuffer.BitmapBuilder _validity;
    private readonly StringArray.Builder _text;
    private readonly BinaryArray.Builder _binary;

    /// <summary>
    /// capacity is the expected row count, and width sizes the initial byte reservation for text
    /// and binary. Date32 shares the Int32 builder and is rewrapped in Build. Struct gets three
    /// builders: timestamp values, a leap flag and a separate validity bitmap for the struct
    /// itself.
    /// </summary>
    internal StataColumnBuffer(IArrowType type, int capacity, int width)
    {
        _type = type;
        switch (type.TypeId)
        {
            case ArrowTypeId.Int8: _byte = new Int8Array.Builder().Reserve(capacity); break;
            case ArrowTypeId.Int16: _int = new Int16Array.Builder().Reserve(capacity); break;
            case ArrowTypeId.Int32:
            case ArrowTypeId.Date32: _long = new Int32Array.Builder().Reserve(capacity); break;
            case ArrowTypeId.Float: _float = new FloatArray.Builder().Reserve(capacity); break;
            case ArrowTypeId.Double: _double = new DoubleArray.Builder().Reserve(capacity); break;
            case ArrowTypeId.Timestamp: _time = new Int64Array.Builder().Reserve(capacity); break;
            case ArrowTypeId.Struct:
                _time = new Int64Array.Builder().Reserve(capacity);
                _leap = new BooleanArray.Builder().Reserve(capacity);
                _validity = new ArrowBuffer.BitmapBuilder(64).Reserve(capacity);
                break;
            case ArrowTypeId.String: _text = new TextBuilder(capacity, width); break;
            case ArrowTypeId.Binary: _binary = new BytesBuilder(capacity, width); break;
            default: throw new NotSupportedException($"Unsupported Stata Arrow output {type.Name}.");
        }
    }

    /// <summary>
    /// bits carries the value's storage bits in its low end, and the casts keep the low 8, 16 or 32
    /// bits. Float reinterprets the low 32 bits as an IEEE single, and Double reinterprets all 64;
    /// for example, bits 0x3FF0000000000000 append 1.0. Date32, Timestamp and Struct columns are
    /// rejected here.
    /// </summary>
    internal void AppendBits(ulong bits)
    {
        switch (_type.TypeId)
        {
            case ArrowTypeId.Int8: _byte.Append((sbyte)bits); break;
            case ArrowTypeId.Int16: _int.Append((short)bits); break;
            case ArrowTypeId.Int32: _long.Append((int)bits); break;
            case ArrowTypeId.Float: _float.Append(BitConverter.Int32BitsToSingle((int)bits)); break;
            case ArrowTypeId.Double: _double.Append(BitConverter.Int64BitsToDouble((long)bits)); break;
            default: throw new InvalidOperationException("Raw Stata bits require native numeric output.");
        }
    }

    /// <summary>
    /// For Date32 the value must fit an int, or checked throws OverflowException. The leap and
    /// validity builders exist only for Struct, so the null-conditional calls skip them for a plain
    /// Timestamp.
    /// </summary>
    internal void AppendTemporal(long value, bool leap)
    {
        if (_type.TypeId == ArrowTypeId.Date32)
            _long.Append(checked((int)value));
        else
        {
            _time.Append(value);
            _leap?.Append(leap);
            _validity?.Append(true);
        }
    }

    /// <summary>
    /// The bytes are appended unchanged to whichever of the text or binary builders was created.
    /// </summary>
    internal void AppendBytes(ReadOnlySpan<byte> bytes)
    {
        if (_text != null) _text.Append(bytes);
        else _binary.Append(bytes);
    }

    internal void AppendNull()
    {
        switch (_type.TypeId)
        {
            case ArrowTypeId.Int8: _byte.AppendNull(); break;
            case ArrowTypeId.Int16: _int.AppendNull(); break;
            case ArrowTypeId.Int32:
            case ArrowTypeId.Date32: _long.AppendNull(); break;
            case ArrowTypeId.Float: _float.AppendNull(); break;
            case ArrowTypeId.Double: _double.AppendNull(); break;
            case ArrowTypeId.Timestamp: _time.AppendNull(); break;
            // A null struct row still appends a zero time and a false flag, so both child arrays
            // stay as long as the struct. Only the validity bit marks the row null.
            case ArrowTypeId.Struct: _time.Append(0); _leap.Append(false); _validity.Append(false); break;
            case ArrowTypeId.String: _text.AppendNull(); break;
            case ArrowTypeId.Binary: _binary.AppendNull(); break;
        }
    }

    /// <summary>
    /// Date32, Timestamp and Struct need extra wrapping, while the other types return their
    /// builder's array directly.
    /// </summary>
    internal IArrowArray Build(MemoryAllocator allocator) =>
        _type.TypeId switch
        {
            ArrowTypeId.Int8 => _byte.Build(allocator),
            ArrowTypeId.Int16 => _int.Build(allocator),
            ArrowTypeId.Int32 => _long.Build(allocator),
            ArrowTypeId.Float => _float.Build(allocator),
            ArrowTypeId.Double => _double.Build(allocator),
            ArrowTypeId.String => _text.Build(allocator),
            ArrowTypeId.Binary => _binary.Build(allocator),
            ArrowTypeId.Date32 => BuildDate32(allocator),
            ArrowTypeId.Timestamp => BuildTimestamp(allocator, (TimestampType)_type),
            ArrowTypeId.Struct => BuildSemantic(allocator),
            _ => throw new InvalidOperationException("Unsupported Stata Arrow builder.")
        };

    /// <summary>
    /// The Int32 result's value and null buffers are reused through Retain for a Date32Array with
    /// offset 0. The temporary Int32Array is disposed when the method returns.
    /// </summary>
    private Date32Array BuildDate32(MemoryAllocator allocator)
    {
        using var values = _long.Build(allocator);
        return new(values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0);
    }

    private TimestampArray BuildTimestamp(MemoryAllocator allocator, TimestampType type)
    {
        using var values = _time.Build(allocator);
        return new(type, values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0);
    }

    /// <summary>
    /// The timestamp child is built with StataTemporal.UtcType, not the struct's own type, followed
    /// by the leap child and the struct validity bitmap. The struct's null count is the number of
    /// unset validity bits. If any step throws, the parts already built are disposed before the
    /// exception is rethrown.
    /// </summary>
    private StructArray BuildSemantic(MemoryAllocator allocator)
    {
        IArrowArray? time = null;
        IArrowArray? leap = null;
        var validity = default(ArrowBuffer);

        try
        {
            time = BuildTimestamp(allocator, StataTemporal.UtcType);
            leap = _leap.Build(allocator);
            validity = _validity.Build(allocator);

            return new(_type, time.Length, new[] { time, leap }, validity, _validity.UnsetBitCount);
        }
        catch
        {
            time?.Dispose();
            leap?.Dispose();
            validity.Dispose();
            throw;
        }
    }

    private sealed class TextBuilder : StringArray.Builder
    {
        internal TextBuilder(int capacity, int width)
        {
            Reserve(capacity);
            // Byte space is reserved for capacity rows of at least 8 bytes each, capped at 1 MiB.
            // The product is computed in long so it cannot overflow before the cap applies. For
            // example, 1,000 rows of width 20 reserve 20,000 bytes, while 100,000 rows of width
            // 244 hit the 1,048,576 cap.
            ValueBuffer.Reserve((int)Math.Min(1024L * 1024, (long)capacity * Math.Max(8, width)));
        }
    }

    private sealed class BytesBuilder : BinaryArray.Builder
    {
        internal BytesBuilder(int capacity, int width)
        {
            Reserve(capacity);
            // Uses the same reservation rule as TextBuilder.
            ValueBuffer.Reserve((int)Math.Min(1024L * 1024, (long)capacity * Math.Max(8, width)));
        }
    }
}
