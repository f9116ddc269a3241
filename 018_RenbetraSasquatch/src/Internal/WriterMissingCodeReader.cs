/*
 * Turns one Arrow cell into a typed missing-value code or a binary64 number. Read maps each
 * supported Arrow type onto a MissingValueCode. Number converts date, timestamp and duration cells
 * to seconds, measuring dates and timestamps from SpssWriteValues.EpochMicroseconds, and sends
 * other cells through Read. Every conversion throws rather than lose precision.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Array = Apache.Arrow.Array;

namespace Renbetra.Sasquatch.Internal;

internal static class WriterMissingCodeReader
{
    internal static MissingValueCode Read(IArrowArray array, int row) =>
        Read((Array)array, row);

    internal static MissingValueCode Read(Array array, int row) => array.Data.DataType.TypeId switch
    {
        ArrowTypeId.Boolean => MissingValueCode.FromBoolean(((BooleanArray)array).GetValue(row)!.Value),
        ArrowTypeId.Int8 => MissingValueCode.FromInt8(((Int8Array)array).Values[row]),
        ArrowTypeId.UInt8 => MissingValueCode.FromUInt8(((UInt8Array)array).Values[row]),
        ArrowTypeId.Int16 => MissingValueCode.FromInt16(((Int16Array)array).Values[row]),
        ArrowTypeId.UInt16 => MissingValueCode.FromUInt16(((UInt16Array)array).Values[row]),
        ArrowTypeId.Int32 => MissingValueCode.FromInt32(((Int32Array)array).Values[row]),
        ArrowTypeId.UInt32 => MissingValueCode.FromUInt32(((UInt32Array)array).Values[row]),
        ArrowTypeId.Int64 => MissingValueCode.FromInt64(((Int64Array)array).Values[row]),
        ArrowTypeId.UInt64 => MissingValueCode.FromUInt64(((UInt64Array)array).Values[row]),
        ArrowTypeId.Float => MissingValueCode.FromFloat32(((FloatArray)array).Values[row]),
        ArrowTypeId.Double => MissingValueCode.FromFloat64(((DoubleArray)array).Values[row]),
        ArrowTypeId.String => new MissingValueCode(
            MissingValueCodeKind.String,
            0,
            ((StringArray)array).GetBytes(row).ToArray()),
        ArrowTypeId.Binary => MissingValueCode.FromBytes(((BinaryArray)array).GetBytes(row)),
        _ => throw new NotSupportedException(
            $"Missing codes of Arrow type {array.Data.DataType.Name} are unsupported."),
    };

    internal static double Number(IArrowArray array, int row) =>
        Number((Array)array, row);

    internal static double Number(Array array, int row)
    {
        ArrowTypeId type = array.Data.DataType.TypeId;
        if (type is ArrowTypeId.Date32 or ArrowTypeId.Timestamp or ArrowTypeId.Duration)
        {
            long ticks;
            if (type == ArrowTypeId.Date32)
            {
                // Date32 counts days, so one day is 86,400,000,000 microseconds; checked
                // arithmetic throws on overflow.
                ticks = checked(((Date32Array)array).Values[row] * 86_400_000_000L);
            }
            else
            {
                long raw = type == ArrowTypeId.Timestamp
                    ? ((TimestampArray)array).Values[row]
                    : ((DurationArray)array).Values[row];
                TimeUnit unit = type == ArrowTypeId.Timestamp
                    ? ((TimestampType)array.Data.DataType).Unit
                    : ((DurationType)array.Data.DataType).Unit;
                ticks = unit switch
                {
                    TimeUnit.Second => checked(raw * 1_000_000L),
                    TimeUnit.Millisecond => checked(raw * 1_000L),
                    TimeUnit.Microsecond => raw,
                    TimeUnit.Nanosecond when raw % 1000 == 0 => raw / 1000,
                    _ => throw new ArgumentException(
                        "SPSS input must preserve microsecond precision.")
                };
            }
            long reference = type == ArrowTypeId.Duration
                ? 0L
                : SpssWriteValues.EpochMicroseconds;
            // Decimal division keeps the seconds exact until the single rounding to double.
            decimal seconds = ((decimal)ticks - reference) / 1_000_000m;
            double binary = (double)seconds;
            double microseconds = Math.Round(binary * 1_000_000d, MidpointRounding.ToEven);
            // The double is scaled back to microseconds, rounded half to even, and must fit a long
            // and, after adding the reference in Int128, equal the original ticks. A 1,500,000 µs
            // duration gives 1.5 seconds and passes.
            if (microseconds is < -9.223372036854775808E18
                or >= 9.223372036854775808E18
                || (Int128)(long)microseconds + reference != ticks)
            {
                throw new ArgumentException(
                    "SPSS binary64 seconds cannot preserve this temporal precision.");
            }
            return binary;
        }
        return Number(Read(array, row));
    }

    internal static double Number(MissingValueCode code)
    {
        switch (code.Kind)
        {
            case MissingValueCodeKind.Float32:
                // Float32 bits are the low 32 bits of Bits.
                return BitConverter.UInt32BitsToSingle((uint)code.Bits);
            case MissingValueCodeKind.Float64:
                return BitConverter.UInt64BitsToDouble(code.Bits);
            case MissingValueCodeKind.Int8:
            case MissingValueCodeKind.Int16:
            case MissingValueCodeKind.Int32:
            case MissingValueCodeKind.Int64:
            {
                // Bits is reinterpreted as a signed long. The 2^63 bound catches long.MaxValue,
                // which rounds up to 2^63 as a double. The round-trip check catches inexact
                // values, e.g. 9,007,199,254,740,993 becomes 9,007,199,254,740,992 and throws.
                long value = (long)code.Bits;
                double result = value;
                if (result >= 9.2233720368547758e18 || (long)result != value)
                    throw new ArgumentException("Integer is not exactly representable in binary64.");
                return result;
            }
            case MissingValueCodeKind.Boolean:
            case MissingValueCodeKind.UInt8:
            case MissingValueCodeKind.UInt16:
            case MissingValueCodeKind.UInt32:
            case MissingValueCodeKind.UInt64:
            {
                // The 2^64 bound catches ulong.MaxValue, which rounds up to 2^64; the round-trip
                // check catches other inexact values.
                double result = code.Bits;
                if (result >= 1.8446744073709551616e19 || (ulong)result != code.Bits)
                    throw new ArgumentException("Unsigned integer is not exactly representable in binary64.");
                return result;
            }
            default:
                // Any other kind, including the String kind built by Read, is rejected.
                throw new ArgumentException("A character missing reason is not a number.");
        }
    }
}
