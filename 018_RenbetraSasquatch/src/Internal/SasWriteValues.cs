/*
 * Converts one Arrow row value at a time into SAS storage bytes. The constructor resolves the
 * value array, the optional missing-reason companion array, the Arrow type and the time unit from
 * a record batch. Write then either fills a blank-padded character field or writes an 8-byte
 * little-endian double. Missing values are encoded from the companion, from the column's
 * conversion mapping, or as the system missing pattern. Any value that would lose precision or
 * clash with reserved missing bits raises ArgumentException.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal readonly struct SasWriteValues
{
    /// <summary>
    /// Bit pattern for "."; MissingBits derives "._" and ".A"–".Z" from it by steps of 1 &lt;&lt;
    /// 40.
    /// </summary>
    internal const ulong SystemMissingBits = 0xfffffe0000000000UL;
    /// <summary>
    /// Origin subtracted from non-duration microsecond values in Temporal before scaling.
    /// </summary>
    private const long EpochMicroseconds = -315619200000000L;
    private readonly SasWritePlan _plan;
    private readonly SasWriteColumn _column;
    private readonly Apache.Arrow.Array _primary, _companion;
    private readonly ArrowTypeId _type;
    private readonly TimeUnit _unit;
    internal SasWriteValues(SasWritePlan plan, SasWriteColumn column, RecordBatch batch)
    {
        _plan = plan; _column = column;
        _primary = (Apache.Arrow.Array)batch.Column(column.PrimaryIndex);
        // A negative CompanionIndex means the column has no companion array.
        _companion = column.CompanionIndex < 0 ? null : (Apache.Arrow.Array)batch.Column(column.CompanionIndex);
        _type = column.Field.DataType.TypeId;
        // Types without a unit default to microseconds; Date32 is scaled to microseconds in Number
        // itself.
        _unit = column.Field.DataType is TimestampType t ? t.Unit : column.Field.DataType is DurationType d ? d.Unit : TimeUnit.Microsecond;
    }
    /// <summary>
    /// Character columns go through Character; numeric columns are checked in a fixed order:
    /// companion tag, then null primary, then mapped primary code, then the plain number.
    /// </summary>
    internal void Write(int row, Span<byte> destination, Span<char> characters, Span<byte> encoded)
    {
        if (_column.IsCharacter)
        {
            var text = Character(row, characters, encoded);
            if (text.Length > _column.Width) throw new ArgumentException($"Character value exceeds the SAS width of '{_column.Name}'.");
            // Blank-filling first leaves a shorter value left-aligned with trailing spaces; a null
            // value becomes an all-blank field.
            destination.Fill((byte)' '); text.CopyTo(destination);
            if (_primary.IsNull(row)) _column.NullStrings++;
            return;
        }
        bool primaryNull = _primary.IsNull(row);
        if (_companion is not null && !_companion.IsNull(row))
        {
            // A row may carry a value or a missing reason, not both.
            if (!primaryNull) throw new ArgumentException($"'{_column.Name}' contains simultaneous primary and missing-companion values.");
            if (_column.Conversion != null)
            {
                if (!_column.Conversion.TryMap(_companion, row, out var missing)) throw new ArgumentException("An unseen companion code is absent from the prepared SAS conversion mapping.");
                BinaryPrimitives.WriteUInt64LittleEndian(destination, MissingBits(missing.Bytes.Span));
            }
            else BinaryPrimitives.WriteUInt64LittleEndian(destination, MissingBits(Bytes((StringArray)_companion, row)));
            return;
        }
        if (primaryNull)
        {
            _column.Conversion?.ValidateSystemMissing();
            BinaryPrimitives.WriteUInt64LittleEndian(destination, SystemMissingBits); return;
        }
        // For SPSS sources the primary is read as a float64 code; other sources map the primary
        // array entry directly.
        if (_column.Conversion is { ReadsPrimaryCodes: true, KeepSeparate: false } conversion && (DataFrameDescription.IsSpss(conversion.Binding.SourceFormat) ? conversion.TryMap(MissingValueCode.FromFloat64(WriterMissingCodeReader.Number(_primary, row)), out var spssMissing) : conversion.TryMap(_primary, row, out spssMissing)))
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination, MissingBits(spssMissing.Bytes.Span)); return;
        }
        double value = Number(row);
        BinaryPrimitives.WriteUInt64LittleEndian(destination, BitConverter.DoubleToUInt64Bits(value));
        // The bits are written before the check, so with NativeMissingCodes a NaN whose payload
        // decodes as SAS missing passes through unchanged.
        if (double.IsNaN(value) && !_plan.Options.NativeMissingCodes && SasNumericDecoder.Decode(destination, SasByteOrder.LittleEndian).IsMissing) throw new ArgumentException("A non-null numeric value contains reserved SAS missing bits; use null, a companion, or NativeMissingCodes.");
    }
    /// <summary>
    /// Returns a view over either the Arrow buffer or the caller's encoded buffer, so the result is
    /// only valid while those buffers are.
    /// </summary>
    internal ReadOnlySpan<byte> Character(int row, Span<char> characters, Span<byte> encoded)
    {
        if (_companion is not null && !_companion.IsNull(row)) throw new ArgumentException("SAS character storage cannot represent a non-null missing-reason companion; preserve it as a separate column.");
        if (_primary.IsNull(row)) { _column.Conversion?.ValidateSystemMissing(); return default; }
        var value = Bytes((BinaryArray)_primary, row);
        if (_type == ArrowTypeId.String)
        {
            int count = SasWritePlan.Utf8.GetCharCount(value);
            if (count > 32767) throw new ArgumentException("SAS character values exceed 32,767 characters.");
            // For a non-UTF-8 target code page the text is decoded into characters and re-encoded
            // into encoded; the byte count is checked against encoded.Length first.
            if (_plan.Encoding.CodePage != 65001) { SasWritePlan.Utf8.GetChars(value, characters); int bytes = _plan.Encoding.GetByteCount(characters.Slice(0, count)); if (bytes > encoded.Length) throw new ArgumentException("Encoded SAS character value exceeds 32,767 bytes."); _plan.Encoding.GetBytes(characters.Slice(0, count), encoded); value = encoded.Slice(0, bytes); }
        }
        if (value.Length > 32767) throw new ArgumentException("SAS character values exceed 32,767 encoded bytes.");
        return value;
    }
    private static ReadOnlySpan<byte> Bytes(BinaryArray array, int row)
    {
        // Offsets row and row + 1 bound the value; they are validated before slicing ValueBuffer.
        var offsets = array.ValueOffsets; int start = offsets[row], end = array.ValueOffsets[row + 1];
        if (start < 0 || end < start || end > array.ValueBuffer.Length) throw new ArgumentException("Malformed Arrow character offsets.");
        return array.ValueBuffer.Span.Slice(start, end - start);
    }
    internal static ulong MissingBits(ReadOnlySpan<byte> tag)
    {
        if (tag.SequenceEqual("."u8)) return SystemMissingBits;
        if (tag.Length == 2 && tag[0] == (byte)'.')
        {
            byte value = tag[1];
            if (value == (byte)'_') return SystemMissingBits + (1UL << 40);
            // Worked example: ".C" gives 3 << 40 below SystemMissingBits, 0xfffffb0000000000; "._"
            // gives 0xffffff0000000000.
            if (value is >= (byte)'A' and <= (byte)'Z') return SystemMissingBits - ((ulong)(value - (byte)'A' + 1) << 40);
        }
        throw new ArgumentException("Native SAS missing companions accept only '.', '._', and '.A' through '.Z'.");
    }
    private double Number(int row) => _type switch
    {
        ArrowTypeId.Boolean => (bool)((BooleanArray)_primary).GetValue(row)! ? 1 : 0,
        ArrowTypeId.Int8 => ((Int8Array)_primary).Values[row],
        ArrowTypeId.Int16 => ((Int16Array)_primary).Values[row],
        ArrowTypeId.Int32 => ((Int32Array)_primary).Values[row],
        ArrowTypeId.UInt8 => ((UInt8Array)_primary).Values[row],
        ArrowTypeId.UInt16 => ((UInt16Array)_primary).Values[row],
        ArrowTypeId.UInt32 => ((UInt32Array)_primary).Values[row],
        ArrowTypeId.Int64 => ExactIntegral(((Int64Array)_primary).Values[row]),
        ArrowTypeId.UInt64 => ExactIntegral(((UInt64Array)_primary).Values[row]),
        ArrowTypeId.Float => ((FloatArray)_primary).Values[row],
        ArrowTypeId.Double => ((DoubleArray)_primary).Values[row],
        ArrowTypeId.Date32 => Temporal(checked(((Date32Array)_primary).Values[row] * 86_400_000_000L), false),
        ArrowTypeId.Timestamp => Temporal(Microseconds(((TimestampArray)_primary).Values[row]), false),
        ArrowTypeId.Duration => Temporal(Microseconds(((DurationArray)_primary).Values[row]), true),
        _ => throw new NotSupportedException($"Unsupported SAS numeric input {_type}.")
    };
    /// <summary>
    /// Nanoseconds are accepted only when divisible by 1000: 2000 ns becomes 2 µs, 1500 ns throws;
    /// scaling up is checked for overflow.
    /// </summary>
    private long Microseconds(long value) => _unit switch { TimeUnit.Second => checked(value * 1000000L), TimeUnit.Millisecond => checked(value * 1000L), TimeUnit.Microsecond => value, TimeUnit.Nanosecond when value % 1000L == 0 => value / 1000L, _ => throw new ArgumentException("SAS temporal input must preserve microsecond precision.") };
    private double Temporal(long microseconds, bool duration)
    {
        // Decimal arithmetic avoids double rounding before the single final conversion. Dates are
        // divided by microseconds per day, other values by microseconds per second. Example: a
        // 1500 ms duration becomes 1,500,000 µs and then 1.5.
        bool date = _column.Semantic == SasNumericTypeDeterminationMethod.SasDateFormat; decimal origin = duration ? 0 : EpochMicroseconds; double result = (double)(((decimal)microseconds - origin) / (date ? 86_400_000_000m : 1_000_000m));
        // The result must convert back to exactly the input microseconds, or the value is
        // rejected.
        if (!(duration ? SasValueConversion.TryToMicroseconds(result, out var roundTrip) : SasValueConversion.TryToTimestampMicroseconds(result, date, out roundTrip)) || roundTrip != microseconds) throw new ArgumentException("SAS binary64 storage cannot preserve the temporal input precision.");
        return result;
    }
    /// <summary>
    /// long.MaxValue rounds up to 2^63, which the cast back cannot hold, hence the bound. 2^53 + 1
    /// rounds to 2^53, fails the round trip and throws.
    /// </summary>
    private static double ExactIntegral(long value) { double result = value; bool exact = result < 9223372036854775808.0 && (long)result == value; return exact ? result : throw new ArgumentException("Int64 cannot be represented exactly in SAS binary64 storage."); }
    private static double ExactIntegral(ulong value) { double result = value; bool exact = result < 18446744073709551616.0 && (ulong)result == value; return exact ? result : throw new ArgumentException("UInt64 cannot be represented exactly in SAS binary64 storage."); }
}
