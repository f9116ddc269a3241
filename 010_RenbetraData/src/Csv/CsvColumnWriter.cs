/*
 * Turns raw CSV field text into typed values and appends them to per-column Arrow writers. Create
 * picks a generic writer for the column's data type and plan, and pairs it with a static struct
 * parser. Append first passes the text through the missing-value policy; a null result is stored
 * as system-missing and any other text goes to AppendValue. AppendValue checks for weak sentinels,
 * then parses, then either stores missing or throws, depending on the plan. The date, time and
 * duration parsers all share TryParseTemporal, which tries formats in a fixed order of preference.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Csv;

internal abstract partial class CsvColumnWriter
{
    protected CsvColumnWriter(CsvColumnPlan plan, CsvMissingValuePolicy missing)
    {
        Plan = plan;
        Missing = missing;
    }

    protected CsvColumnPlan Plan { get; }
    protected CsvMissingValuePolicy Missing { get; }

    /// <summary>
    /// A null from Normalize is the only signal for missing here. Every non-null string reaches
    /// AppendValue, so the policy decides alone which raw texts count as absent.
    /// </summary>
    internal void Append(string raw)
    {
        var value = Missing.Normalize(raw);
        if (value is null)
            AppendMissing();
        else
            AppendValue(value);
    }

    protected abstract void AppendMissing();
    protected abstract void AppendValue(string value);

    /// <summary>
    /// Arm order matters: the Int32 arm with category codes must come before the plain Int32 arm,
    /// or category labels would be parsed as numbers. Only String passes false for weakIsMissing.
    /// Several storage types share one CLR type: TimeSpan and TimeSpan64 share TimeSpan, and all
    /// three DateTime widths share DateTime. Any type not listed throws NotSupportedException,
    /// naming the type and the column.
    /// </summary>
    internal static CsvColumnWriter Create(
        CsvColumnPlan plan,
        DataColumn column,
        ArrowRecordBatchBuilder builder,
        CsvMissingValuePolicy missing)
    {
        var source = plan.SourceIndex;
        return column.DataType switch
        {
            DataType.String => new Typed<string, StringParser>(plan, missing, builder.GetSourceWriter<string>(source), false),
            DataType.Int32 when plan.CategoryCodes is not null => new Typed<int, CategoryParser>(plan, missing, builder.GetSourceWriter<int>(source), true),
            DataType.Boolean => new Typed<bool, BooleanParser>(plan, missing, builder.GetSourceWriter<bool>(source), true),
            DataType.Int8 => new Typed<sbyte, Int8Parser>(plan, missing, builder.GetSourceWriter<sbyte>(source), true),
            DataType.Int16 => new Typed<short, Int16Parser>(plan, missing, builder.GetSourceWriter<short>(source), true),
            DataType.Int32 => new Typed<int, Int32Parser>(plan, missing, builder.GetSourceWriter<int>(source), true),
            DataType.Int64 => new Typed<long, Int64Parser>(plan, missing, builder.GetSourceWriter<long>(source), true),
            DataType.UInt8 => new Typed<byte, UInt8Parser>(plan, missing, builder.GetSourceWriter<byte>(source), true),
            DataType.UInt16 => new Typed<ushort, UInt16Parser>(plan, missing, builder.GetSourceWriter<ushort>(source), true),
            DataType.UInt32 => new Typed<uint, UInt32Parser>(plan, missing, builder.GetSourceWriter<uint>(source), true),
            DataType.UInt64 => new Typed<ulong, UInt64Parser>(plan, missing, builder.GetSourceWriter<ulong>(source), true),
            DataType.Decimal => new Typed<decimal, DecimalParser>(plan, missing, builder.GetSourceWriter<decimal>(source), true),
            DataType.Double => new Typed<double, DoubleParser>(plan, missing, builder.GetSourceWriter<double>(source), true),
            DataType.Float => new Typed<float, FloatParser>(plan, missing, builder.GetSourceWriter<float>(source), true),
            DataType.Half => new Typed<Half, HalfParser>(plan, missing, builder.GetSourceWriter<Half>(source), true),
            DataType.DateOnly => new Typed<DateOnly, DateOnlyParser>(plan, missing, builder.GetSourceWriter<DateOnly>(source), true),
            DataType.TimeSpan or DataType.TimeSpan64 => new Typed<TimeSpan, TimeSpanParser>(plan, missing, builder.GetSourceWriter<TimeSpan>(source), true),
            DataType.DateTime or DataType.DateTime64 or DataType.DateTime96 =>
                new Typed<DateTime, DateTimeParser>(plan, missing, builder.GetSourceWriter<DateTime>(source), true),
            DataType.Uuid => new Typed<Guid, GuidParser>(plan, missing, builder.GetSourceWriter<Guid>(source), true),
            _ => throw new NotSupportedException($"CSV import does not support {column.DataType} for column '{column.Name}'.")
        };
    }

    private sealed partial class Typed<T, TParser> : CsvColumnWriter
        where TParser : struct, ICsvValueParser<T>
    {
        private ArrowSourceWriter<T, T> _writer;
        /// <summary>
        /// True for every column Create builds except String, so a text column stores weak
        /// sentinels literally.
        /// </summary>
        private readonly bool _weakIsMissing;

        public Typed(CsvColumnPlan plan, CsvMissingValuePolicy missing, ArrowSourceWriter<T, T> writer, bool weakIsMissing)
            : base(plan, missing)
        {
            _writer = writer;
            _weakIsMissing = weakIsMissing;
        }

        protected override void AppendMissing() => _writer.AppendSystemMissing();

        protected override void AppendValue(string value)
        {
            // Weak sentinels are missing in typed columns; a text column keeps them as text.
            if (_weakIsMissing && Missing.IsWeakMissing(value))
            {
                _writer.AppendSystemMissing();
            }
            else if (TParser.TryParse(value, Plan, out T result))
            {
                _writer.Append(result);
            }
            else if (Plan.UnparsableBecomesMissing)
            {
                // Unparsable text is turned into missing only when the plan allows it. Otherwise
                // the exception below names the value, the column and the storage type.
                _writer.AppendSystemMissing();
            }
            else
            {
                throw new InvalidDataFileException(
                    $"The value '{value}' in column '{Plan.Name}' cannot be read as {Plan.StorageType}.");
            }
        }
    }

    /// <summary>
    /// Always succeeds and keeps the text unchanged; missing handling has already happened in
    /// Append.
    /// </summary>
    private readonly struct StringParser : ICsvValueParser<string>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out string result)
        {
            result = value;
            return true;
        }
    }

    private readonly struct CategoryParser : ICsvValueParser<int>
    {
        /// <summary>
        /// Looks up the exact field text in CategoryCodes, using whatever comparer that dictionary
        /// has. An unknown label fails and follows the unparsable path in AppendValue. The null
        /// check repeats the guard in Create.
        /// </summary>
        public static bool TryParse(string value, CsvColumnPlan plan, out int result)
        {
            if (plan.CategoryCodes is not null && plan.CategoryCodes.TryGetValue(value, out result))
                return true;
            result = 0;
            return false;
        }
    }

    private readonly struct BooleanParser : ICsvValueParser<bool>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out bool result)
        {
            // Lowercasing with the invariant culture lets "YES", "T" or "False" match. Other text
            // such as "2", "on" or " yes" with a leading space is not trimmed or mapped, so it
            // fails.
            switch (value.ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "1":
                case "t":
                case "y":
                    result = true;
                    return true;
                case "false":
                case "no":
                case "0":
                case "f":
                case "n":
                    result = false;
                    return true;
                default:
                    result = false;
                    return false;
            }
        }
    }

    private readonly struct Int8Parser : ICsvValueParser<sbyte>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out sbyte result)
        {
            // Parsing goes through Int64 and then checks the range, so "200" fails instead of
            // wrapping to -56 on the cast. The out value is 0 on failure.
            var ok = CsvNumberParser.TryParseInt64(value, plan.DecimalStyle, out var parsed) && parsed is >= sbyte.MinValue and <= sbyte.MaxValue;
            result = ok ? (sbyte)parsed : (sbyte)0;
            return ok;
        }
    }

    private readonly struct Int16Parser : ICsvValueParser<short>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out short result)
        {
            // Same scheme as Int8: "40000" parses as Int64 but fails the short range check.
            var ok = CsvNumberParser.TryParseInt64(value, plan.DecimalStyle, out var parsed) && parsed is >= short.MinValue and <= short.MaxValue;
            result = ok ? (short)parsed : (short)0;
            return ok;
        }
    }

    private readonly struct Int32Parser : ICsvValueParser<int>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out int result)
        {
            var ok = CsvNumberParser.TryParseInt64(value, plan.DecimalStyle, out var parsed) && parsed is >= int.MinValue and <= int.MaxValue;
            result = ok ? (int)parsed : 0;
            return ok;
        }
    }

    private readonly struct Int64Parser : ICsvValueParser<long>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out long result) =>
            CsvNumberParser.TryParseInt64(value, plan.DecimalStyle, out result);
    }

    private readonly struct UInt8Parser : ICsvValueParser<byte>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out byte result)
        {
            // "300" parses as UInt64 but is above 255, so it fails. Negative text is left to
            // TryParseUInt64.
            var ok = CsvNumberParser.TryParseUInt64(value, plan.DecimalStyle, out var parsed) && parsed <= byte.MaxValue;
            result = ok ? (byte)parsed : (byte)0;
            return ok;
        }
    }

    private readonly struct UInt16Parser : ICsvValueParser<ushort>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out ushort result)
        {
            var ok = CsvNumberParser.TryParseUInt64(value, plan.DecimalStyle, out var parsed) && parsed <= ushort.MaxValue;
            result = ok ? (ushort)parsed : (ushort)0;
            return ok;
        }
    }

    private readonly struct UInt32Parser : ICsvValueParser<uint>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out uint result)
        {
            // Values up to 4294967295 pass; "4294967296" fails the range check instead of wrapping
            // to 0.
            var ok = CsvNumberParser.TryParseUInt64(value, plan.DecimalStyle, out var parsed) && parsed <= uint.MaxValue;
            result = ok ? (uint)parsed : 0;
            return ok;
        }
    }

    private readonly struct UInt64Parser : ICsvValueParser<ulong>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out ulong result) =>
            CsvNumberParser.TryParseUInt64(value, plan.DecimalStyle, out result);
    }

    private readonly struct DecimalParser : ICsvValueParser<decimal>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out decimal result) =>
            CsvNumberParser.TryParseDecimal(value, plan.DecimalStyle, out result);
    }

    private readonly struct DoubleParser : ICsvValueParser<double>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out double result) =>
            CsvNumberParser.TryParseDouble(value, plan.DecimalStyle, out result);
    }

    private readonly struct FloatParser : ICsvValueParser<float>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out float result)
        {
            // No range check follows the double parse. A value beyond float range, such as "1e39",
            // becomes infinity through the cast and counts as success.
            var ok = CsvNumberParser.TryParseDouble(value, plan.DecimalStyle, out var parsed);
            result = ok ? (float)parsed : 0;
            return ok;
        }
    }

    private readonly struct HalfParser : ICsvValueParser<Half>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out Half result)
        {
            // Half's largest finite value is 65504, so "70000" parses and becomes positive
            // infinity instead of failing. Small fractions lose precision.
            var ok = CsvNumberParser.TryParseDouble(value, plan.DecimalStyle, out var parsed);
            result = ok ? (Half)parsed : default;
            return ok;
        }
    }

    private readonly struct DateOnlyParser : ICsvValueParser<DateOnly>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out DateOnly result)
        {
            // Reuses the full date-time search and keeps only the date part, dropping any time of
            // day in the text.
            var ok = TryParseTemporal(value, plan, out var parsed);
            result = ok ? DateOnly.FromDateTime(parsed) : default;
            return ok;
        }
    }

    private readonly struct DateTimeParser : ICsvValueParser<DateTime>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out DateTime result) =>
            TryParseTemporal(value, plan, out result);
    }

    private readonly struct TimeSpanParser : ICsvValueParser<TimeSpan>
    {
        public static bool TryParse(string value, CsvColumnPlan plan, out TimeSpan result)
        {
            // Text that matches a temporal format keeps only its TimeOfDay, so any date part is
            // lost. Other text falls back to invariant TimeSpan.TryParse, which accepts durations
            // such as "1.02:03:04" (1 day, 2 h, 3 min, 4 s).
            if (TryParseTemporal(value, plan, out var temporal))
            {
                result = temporal.TimeOfDay;
                return true;
            }
            return TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out result);
        }
    }

    private readonly struct GuidParser : ICsvValueParser<Guid>
    {
        /// <summary>
        /// The plan is ignored; Guid.TryParse accepts its standard layouts, such as hyphenated or
        /// braced.
        /// </summary>
        public static bool TryParse(string value, CsvColumnPlan plan, out Guid result) =>
            Guid.TryParse(value, out result);
    }

    /// <summary>
    /// Tries formats in order and the first success wins, so ambiguous day/month text resolves to
    /// the earliest matching format. The order is the plan's chosen format (Find may return null),
    /// then the evidence survivors, then every candidate. The TemporalKind filter applies only to
    /// the last loop. On failure the result is default.
    /// </summary>
    internal static bool TryParseTemporal(string value, CsvColumnPlan plan, out DateTime result)
    {
        var selected = CsvDateFormats.Find(plan.DateFormat);
        if (selected is not null && selected.Value.TryParse(value.AsSpan(), out result))
            return true;
        foreach (var candidate in plan.Evidence.DateSurvivors)
            if (candidate.TryParse(value.AsSpan(), out result))
                return true;

        foreach (var candidate in CsvDateFormats.Candidates)
        {
            if (plan.TemporalKind is not null && candidate.Kind != plan.TemporalKind.Value) continue;
            if (candidate.TryParse(value.AsSpan(), out result))
                return true;
        }
        result = default;
        return false;
    }

    /// <summary>
    /// A static abstract member lets Typed call TParser.TryParse with no instance; the struct
    /// constraint makes each parser a distinct generic argument.
    /// </summary>
    private interface ICsvValueParser<T>
    {
        static abstract bool TryParse(string value, CsvColumnPlan plan, out T result);
    }
}
