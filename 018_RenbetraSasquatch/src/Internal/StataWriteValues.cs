/*
 * Turns one column of an Arrow record batch into Stata cell values: string rows come out as byte
 * slices and numeric rows as little-endian bit patterns sized to the destination span. The
 * constructor binds the column plan to its primary array and optional missing-value companion, and
 * rejects type or length mismatches before any row is written. For each row, Numeric chooses
 * between a companion missing code, system missing, a prepared mapping, raw Stata bits or a
 * converted number. Each of these cases ends in WriteBits. Encode and RequireInteger refuse any
 * narrowing that would lose information or produce a bit pattern Stata reads as missing.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Apache.Arrow;
using Apache.Arrow.Types;
using Array = Apache.Arrow.Array;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// One instance serves one column of one batch and keeps no per-row state, so rows can be read in
/// any order.
/// </summary>
internal sealed class StataWriteValues
{
    private readonly StataWriteColumnPlan _column;
    private readonly Array _primary;
    /// <summary>
    /// Null when the plan's CompanionIndex is negative. A present companion row means the cell is a
    /// missing code rather than a value.
    /// </summary>
    private readonly Array? _companion;
    private readonly StataInputMode _mode;
    /// <summary>
    /// The primary array's type, cached so that the per-row dispatch in Number, Temporal and the
    /// raw path need not read the array's data type again.
    /// </summary>
    private readonly ArrowTypeId _type;

    internal StataWriteValues(StataWriteColumnPlan column, RecordBatch batch, StataInputMode mode)
    {
        _column = column;
        _mode = mode;
        _primary = (Array)batch.Column(column.PrimaryIndex);
        _companion = column.CompanionIndex >= 0 ? (Array)batch.Column(column.CompanionIndex) : null;
        _type = _primary.Data.DataType.TypeId;

        // Stream batches are immutable record-level units. Reject an invalid type
        // before the first byte or missingness header is committed to Stata.
        if (!SameType(column.Field.DataType, _primary.Data.DataType))
        {
            throw new ArgumentException(
                $"Batch array type for '{column.Field.Name}' differs from the declared schema.");
        }
        // Without a conversion, the companion's bits are read as the source storage, so its Arrow
        // type must be the native type for that storage.
        if (_companion is not null && column.Conversion is null &&
            _companion.Data.DataType.TypeId != StataDataset.NativeType(column.SourceStorage, false).TypeId)
        {
            throw new ArgumentException("Batch companion type differs from its original Stata storage type.");
        }

        // The null-conditional comparison is false when there is no companion, so only a present
        // companion is length-checked.
        if (_primary.Length < batch.Length || _companion?.Length < batch.Length)
            throw new ArgumentException("Batch arrays are shorter than the record count.");
    }

    /// <summary>
    /// Looks only at the primary array, so a row whose companion carries a missing code still
    /// reports null here.
    /// </summary>
    internal bool IsNull(int row) => _primary.IsNull(row);

    /// <summary>
    /// Returns the row's bytes without copying. A null row yields an empty slice, which cannot be
    /// told apart from an empty string.
    /// </summary>
    internal ReadOnlyMemory<byte> Bytes(int row)
    {
        if (_primary.IsNull(row))
            return ReadOnlyMemory<byte>.Empty;

        BinaryArray array = (BinaryArray)_primary;
        ReadOnlySpan<int> offsets = array.ValueOffsets;
        int start = offsets[row];
        int end = array.ValueOffsets[row + 1];
        // Offsets come from the batch, so they are bounds-checked against the value buffer before
        // slicing; for example, offsets 4 and 9 give the five bytes at positions 4 through 8.
        if (start < 0 || end < start || end > array.ValueBuffer.Length)
            throw new ArgumentException("Arrow string offsets are malformed.");
        return array.ValueBuffer.Memory.Slice(start, end - start);
    }

    /// <summary>
    /// Writes one numeric cell. The destination's length must be the output storage width of 1, 2,
    /// 4 or 8 bytes, as WriteBits enforces.
    /// </summary>
    internal void Numeric(int row, Span<byte> destination)
    {
        bool primaryNull = _primary.IsNull(row);
        bool companionPresent = _companion is not null && !_companion.IsNull(row);

        ulong encoded;
        if (companionPresent)
        {
            // A missing row must have a null primary and a companion code; having both a value and
            // a code is contradictory.
            if (!primaryNull)
                throw new ArgumentException($"'{_column.Field.Name}' has simultaneous primary and missing values at row {row}.");
            WriterMissingColumnPlan? conversion = _column.Conversion;
            // When there is no conversion, or the conversion keeps codes separate, the companion's
            // bits are translated directly from the source storage and release.
            if (conversion is not null && !conversion.KeepSeparate)
            {
                if (!conversion.TryMap(_companion!, row, out MissingValueCode mapped))
                    throw new ArgumentException("A missing companion contains a code absent from the prepared mapping.");
                encoded = MappedMissing(mapped);
            }
            else
            {
                encoded = Missing(NativeBits(_companion!, row), _column.SourceStorage, _column.SourceRelease);
            }
        }
        else if (primaryNull)
        {
            // A plain null becomes system missing, after the conversion, if there is one, has had
            // the chance to reject that.
            _column.Conversion?.ValidateSystemMissing();
            encoded = StataMissingValue.SystemBits(118, _column.Storage);
        }
        else
        {
            WriterMissingColumnPlan? conversion = _column.Conversion;
            MissingValueCode mapped;
            // A present primary value may itself be a code in the conversion's mapping.
            // SPSS-sourced values are read as doubles before lookup, and others are looked up by
            // the array's own type.
            if (conversion is not null && conversion.ReadsPrimaryCodes && !conversion.KeepSeparate && (
                    DataFrameDescription.IsSpss(conversion.Binding.SourceFormat)
                        ? conversion.TryMap(MissingValueCode.FromFloat64(WriterMissingCodeReader.Number(_primary, row)), out mapped)
                        : conversion.TryMap(_primary, row, out mapped)))
            {
                encoded = MappedMissing(mapped);
            }
            else if (_mode == StataInputMode.Raw)
            {
                // Raw mode treats the Arrow value as Stata bits under the source release. Ordinary
                // values are copied when the storage matches or re-encoded through Encode
                // otherwise, and missing codes go through Missing.
                ulong bits = NativeBits(_primary, row);
                StataStorageType sourceStorage = NativeStorage(_type);
                StataMissingValue missing = StataMissingValue.Classify(
                    _column.SourceRelease, sourceStorage, bits);
                encoded = missing.Kind == StataMissingKind.None
                    ? sourceStorage == _column.Storage ? bits
                    : Encode(StataBinary.Number(bits, sourceStorage))
                    : Missing(bits, sourceStorage, _column.SourceRelease);
            }
            else
            {
                // Dates, timestamps and leap-second structs are converted through the column's
                // temporal encoder and then stored like any other number.
                if (_type is ArrowTypeId.Date32 or ArrowTypeId.Timestamp or ArrowTypeId.Struct)
                {
                    encoded = Encode(Temporal(row));
                }
                else
                {
                    double value = Number(row);
                    // Only types that map to a Stata storage can take the bit-preserving path
                    // below. Other types leave sourceStorage null and go to Encode.
                    StataStorageType? sourceStorage = _type is ArrowTypeId.Int8 or ArrowTypeId.Int16 or ArrowTypeId.Int32 or ArrowTypeId.Float or ArrowTypeId.Double
                        ? NativeStorage(_type) : null;
                    if (sourceStorage == _column.Storage)
                    {
                        // Integer storages still pass through Encode for its range check; for
                        // example, an Int8 value of 101 is rejected for byte storage.
                        if (sourceStorage is StataStorageType.Byte or StataStorageType.Int or StataStorageType.Long)
                        {
                            WriteBits(destination, Encode(value));
                            return;
                        }
                        if (sourceStorage == StataStorageType.Float && StataNumericRangeScan.BelowFiniteMinimum(value))
                            throw new InvalidDataException($"Ordinary value in '{_column.Field.Name}' is below the Stata Float32 range.");
                        // Float and double keep their exact source bits, which also preserves NaN
                        // payloads and negative zero, but the result must not land on a missing
                        // code.
                        encoded = NativeBits(_primary, row);
                        if (StataMissingValue.Classify(118, _column.Storage, encoded).Kind != StataMissingKind.None)
                            throw new InvalidDataException($"Ordinary value in '{_column.Field.Name}' collides with a Stata missing code.");
                    }
                    else if (sourceStorage == StataStorageType.Float && _column.Storage == StataStorageType.Double && double.IsNaN(value))
                    {
                        ulong floatBits = NativeBits(_primary, row);
                        // Widening a float NaN keeps its sign at bit 63, sets the double exponent
                        // to all ones and moves the 23 float payload bits to the top of the double
                        // mantissa, instead of relying on a numeric conversion.
                        encoded = ((floatBits & 0x80000000UL) << 32) | 0x7FF0000000000000UL | ((floatBits & 0x7FFFFFUL) << 29);
                    }
                    else
                    {
                        encoded = Encode(value);
                    }
                }
            }
        }

        WriteBits(destination, encoded);
    }

    /// <summary>
    /// Turns a code from the prepared mapping into output bits. The code's kind decides which
    /// storage its bits are read in, and they are classified under release 118.
    /// </summary>
    private ulong MappedMissing(MissingValueCode value)
    {
        StataStorageType storage = value.Kind switch
        {
            MissingValueCodeKind.Int8 => StataStorageType.Byte,
            MissingValueCodeKind.Int16 => StataStorageType.Int,
            MissingValueCodeKind.Int32 => StataStorageType.Long,
            MissingValueCodeKind.Float32 => StataStorageType.Float,
            MissingValueCodeKind.Float64 => StataStorageType.Double,
            _ => throw new ArgumentException("Prepared Stata missing codes must use native numeric storage."),
        };
        return Missing(value.Bits, storage, 118);
    }

    /// <summary>
    /// Re-expresses a missing code from the source storage and release in the output storage.
    /// System missing maps to the output system value, a tagged missing adds its letter offset, and
    /// a noncanonical code survives only when neither its storage nor its interpretation changes.
    /// </summary>
    private ulong Missing(ulong original, StataStorageType source, int release)
    {
        StataMissingValue missing = StataMissingValue.Classify(release, source, original);
        ulong system = StataMissingValue.SystemBits(118, _column.Storage);
        return missing.Kind switch
        {
            StataMissingKind.System => system,
            StataMissingKind.Tagged => system + (ulong)(missing.Tag!.Value - 'a' + 1) * _column.Storage switch
            {
                StataStorageType.Float => 1UL << 11,
                StataStorageType.Double => 1UL << 40,
                _ => 1UL,
            },
            StataMissingKind.Noncanonical when source == _column.Storage &&
                StataMissingValue.Classify(118, source, original).Kind == StataMissingKind.Noncanonical => original,
            StataMissingKind.Noncanonical => throw new NotSupportedException("Noncanonical missing codes cannot change storage or release interpretation without losing their original bits."),
            _ => throw new ArgumentException("A missing companion contains an ordinary numeric value."),
        };
    }

    /// <summary>
    /// Narrows an ordinary number to the output storage, throwing if the value would change or
    /// would read back as a Stata missing code.
    /// </summary>
    private ulong Encode(double value)
    {
        ulong bits;
        switch (_column.Storage)
        {
            case StataStorageType.Byte:
                // The bounds are inclusive, so byte storage accepts -127 through 100 and rejects
                // 101 or -128.
                RequireInteger(value, -127, 100);
                // Casting through the signed type first gives two's-complement bits; for example,
                // -1 becomes 0xFF.
                bits = unchecked((byte)(sbyte)value);
                break;
            case StataStorageType.Int:
                RequireInteger(value, -32767, 32740);
                bits = unchecked((ushort)(short)value);
                break;
            case StataStorageType.Long:
                RequireInteger(value, -2147483647, 2147483620);
                bits = unchecked((uint)(int)value);
                break;
            case StataStorageType.Float:
                float narrowed = (float)value;
                // NaN never equals itself, so a NaN is compared by bit pattern after the narrowed
                // float is widened back. Finite values must survive the round trip exactly; for
                // example, 0.1 fails while 0.5 passes.
                if (double.IsNaN(value)
                    ? BitConverter.DoubleToInt64Bits(narrowed) != BitConverter.DoubleToInt64Bits(value)
                    : narrowed != value)
                    throw new InvalidDataException("Numeric narrowing to Stata float is inexact.");
                bits = unchecked((uint)BitConverter.SingleToInt32Bits(narrowed));
                if (StataNumericRangeScan.BelowFiniteMinimum(value))
                    throw new InvalidDataException("Ordinary numeric value is below the Stata Float32 range.");
                break;
            case StataStorageType.Double:
                bits = unchecked((ulong)BitConverter.DoubleToInt64Bits(value));
                break;
            default:
                throw new InvalidOperationException("Expected numeric output storage.");
        }
        // A final check for every storage: a value that passed the range checks must still not
        // match a reserved missing pattern.
        if (StataMissingValue.Classify(118, _column.Storage, bits).Kind != StataMissingKind.None)
            throw new InvalidDataException("An ordinary numeric value collides with reserved Stata missing storage.");
        return bits;
    }

    /// <summary>
    /// Reads any supported primary type as a double, with Boolean becoming 1 or 0 and 64-bit
    /// integers required to convert exactly. The null-forgiving reads depend on Numeric having
    /// dealt with null rows first.
    /// </summary>
    private double Number(int row) => _type switch
    {
        ArrowTypeId.Boolean => ((BooleanArray)_primary).GetValue(row) == true ? 1 : 0,
        ArrowTypeId.Int8 => ((Int8Array)_primary).GetValue(row)!.Value,
        ArrowTypeId.UInt8 => ((UInt8Array)_primary).GetValue(row)!.Value,
        ArrowTypeId.Int16 => ((Int16Array)_primary).GetValue(row)!.Value,
        ArrowTypeId.UInt16 => ((UInt16Array)_primary).GetValue(row)!.Value,
        ArrowTypeId.Int32 => ((Int32Array)_primary).GetValue(row)!.Value,
        ArrowTypeId.UInt32 => ((UInt32Array)_primary).GetValue(row)!.Value,
        ArrowTypeId.Float => ((FloatArray)_primary).GetValue(row)!.Value,
        ArrowTypeId.Double => ((DoubleArray)_primary).GetValue(row)!.Value,
        ArrowTypeId.Int64 => ExactToDouble(((Int64Array)_primary).GetValue(row)!.Value),
        ArrowTypeId.UInt64 => ExactToDouble(((UInt64Array)_primary).GetValue(row)!.Value),
        _ => throw new NotSupportedException($"Unsupported numeric Arrow input {_type}."),
    };

    /// <summary>
    /// Compares in 128-bit integers because the rounded double can equal 2^63, which a long cannot
    /// hold; for example, 2^53 + 1 rounds to 2^53 and is rejected.
    /// </summary>
    private static double ExactToDouble(long value)
    {
        double result = value;
        if ((Int128)result != (Int128)value)
            throw new InvalidDataException("Int64 value cannot be represented exactly in Stata double storage.");
        return result;
    }

    private static double ExactToDouble(ulong value)
    {
        double result = value;
        if ((UInt128)result != (UInt128)value)
            throw new InvalidDataException("UInt64 value cannot be represented exactly in Stata double storage.");
        return result;
    }

    private double Temporal(int row)
    {
        return _type switch
        {
            ArrowTypeId.Date32 => _column.Temporal.Encode(((Date32Array)_primary).GetValue(row)!.Value, false),
            ArrowTypeId.Struct => LeapTemporal(row),
            _ => TimestampTemporal(row),
        };
    }

    /// <summary>
    /// The struct's first child holds the timestamp and its second a flag that is passed to the
    /// encoder. Both must be present whenever the struct row itself is present.
    /// </summary>
    private double LeapTemporal(int row)
    {
        StructArray container = (StructArray)_primary;
        TimestampArray timestamps = (TimestampArray)container.Fields[0];
        BooleanArray flags = (BooleanArray)container.Fields[1];
        if (timestamps.IsNull(row) || flags.IsNull(row))
            throw new ArgumentException("A present leap-second struct must have two present children.");
        return _column.Temporal.Encode(timestamps.GetValue(row)!.Value, flags.GetValue(row)!.Value);
    }

    private double TimestampTemporal(int row)
    {
        TimestampArray array = (TimestampArray)_primary;
        TimestampType type = (TimestampType)array.Data.DataType;
        if (!string.IsNullOrEmpty(type.Timezone))
            throw new ArgumentException("%tc requires a timezone-free timestamp.");
        long value = array.GetValue(row)!.Value;
        // Every unit is scaled to microseconds, and checked multiplication throws on overflow.
        // Nanoseconds are accepted only in whole microseconds; for example, 2000 ns becomes 2 µs
        // but 1500 ns is rejected.
        long microseconds = type.Unit switch
        {
            Apache.Arrow.Types.TimeUnit.Second => checked(value * 1_000_000),
            Apache.Arrow.Types.TimeUnit.Millisecond => checked(value * 1000),
            Apache.Arrow.Types.TimeUnit.Microsecond => value,
            Apache.Arrow.Types.TimeUnit.Nanosecond when value % 1000 == 0 => value / 1000,
            _ => throw new InvalidDataException("Sub-microsecond timestamp precision cannot be written losslessly."),
        };
        return _column.Temporal.Encode(microseconds, false);
    }

    /// <summary>
    /// Returns the value's bits zero-extended to 64; for example, Int16 -2 gives 0xFFFE, which fits
    /// the width later passed to WriteBits.
    /// </summary>
    private static ulong NativeBits(Array array, int row) => array.Data.DataType.TypeId switch
    {
        ArrowTypeId.Int8 => unchecked((byte)((Int8Array)array).GetValue(row)!.Value),
        ArrowTypeId.Int16 => unchecked((ushort)((Int16Array)array).GetValue(row)!.Value),
        ArrowTypeId.Int32 => unchecked((uint)((Int32Array)array).GetValue(row)!.Value),
        ArrowTypeId.Float => unchecked((uint)BitConverter.SingleToInt32Bits(((FloatArray)array).GetValue(row)!.Value)),
        ArrowTypeId.Double => unchecked((ulong)BitConverter.DoubleToInt64Bits(((DoubleArray)array).GetValue(row)!.Value)),
        _ => throw new ArgumentException("Raw Stata code input must use native Stata numeric Arrow types."),
    };

    private static StataStorageType NativeStorage(ArrowTypeId type) => type switch
    {
        ArrowTypeId.Int8 => StataStorageType.Byte,
        ArrowTypeId.Int16 => StataStorageType.Int,
        ArrowTypeId.Int32 => StataStorageType.Long,
        ArrowTypeId.Float => StataStorageType.Float,
        ArrowTypeId.Double => StataStorageType.Double,
        _ => throw new ArgumentException("Raw Stata code input must use native numeric storage."),
    };

    /// <summary>
    /// Timestamps must also agree on unit and timezone, and structs count as the same type only
    /// when both have the leap-second layout.
    /// </summary>
    internal static bool SameType(Apache.Arrow.Types.IArrowType left, Apache.Arrow.Types.IArrowType right) =>
        left.TypeId == right.TypeId && (left.TypeId != ArrowTypeId.Timestamp
            || left is Apache.Arrow.Types.TimestampType lt && right is Apache.Arrow.Types.TimestampType rt
                && lt.Unit == rt.Unit && lt.Timezone == rt.Timezone)
            && (left.TypeId != ArrowTypeId.Struct || StataWriteColumnPlan.IsLeapType(left) && StataWriteColumnPlan.IsLeapType(right));

    /// <summary>
    /// Writes only the low bytes that fit the destination width, in little-endian order.
    /// </summary>
    internal static void WriteBits(Span<byte> destination, ulong bits)
    {
        switch (destination.Length)
        {
            case 1: destination[0] = (byte)bits; break;
            case 2: BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)bits); break;
            case 4: BinaryPrimitives.WriteUInt32LittleEndian(destination, (uint)bits); break;
            case 8: BinaryPrimitives.WriteUInt64LittleEndian(destination, bits); break;
            default: throw new InvalidOperationException("Invalid numeric output width.");
        }
    }

    /// <summary>
    /// Rejects NaN, infinities, fractions and values outside the inclusive bounds, and also
    /// negative zero; for example, -0.0 fails because its sign bit makes its raw bits negative.
    /// </summary>
    private static void RequireInteger(double value, long minimum, long maximum)
    {
        if (!double.IsFinite(value) || value < minimum || value > maximum ||
            Math.Truncate(value) != value || value == 0 && BitConverter.DoubleToInt64Bits(value) < 0)
            throw new InvalidDataException("Numeric narrowing to Stata integer storage is out of range or inexact.");
    }
}
