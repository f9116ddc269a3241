/*
 * Converts temporal values between a single microsecond key and the numeric forms used by SPSS,
 * SAS and Stata. Each conversion either round-trips exactly or throws. The two factory methods
 * decode a source number into the key, then re-encode it and compare bit for bit. The three To
 * methods reject leap seconds where the target cannot hold them, and they check that dates are
 * whole days.
 */
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// A canonical, source-neutral temporal value. Timestamps contain
/// microseconds since 1970-01-01T00:00:00 without a time zone. Dates are
/// stored as the microseconds of their midnight.
/// </summary>
public readonly record struct TemporalMetadataValue(long Microseconds, bool IsDuration = false, bool IsDate = false, bool IsLeapSecond = false)
{
    private const long MicrosecondsPerDay = 86_400_000_000;

    public static TemporalMetadataValue FromSpss(double seconds, bool duration = false)
    {
        long absolute = SasValueConversion.ToMicroseconds(seconds);
        // Non-durations are shifted by SpssWriteValues.EpochMicroseconds, while durations are kept
        // as plain elapsed time. The checked addition throws OverflowException rather than
        // wrapping.
        TemporalMetadataValue result = new(checked(absolute + (duration ? 0 : SpssWriteValues.EpochMicroseconds)), duration);
        // The comparison is bitwise, so any loss from rounding to whole microseconds is rejected.
        // For example, 0.0 and -0.0 count as different keys.
        RequireExactSourceKey(seconds, result.ToSpss());
        return result;
    }

    public static TemporalMetadataValue FromStata(double value, string format, IReadOnlyDictionary<string, StataBusinessCalendar>? calendars = null, StataLeapSecondTable? leaps = null)
    {
        var resolved = StataTemporal.Resolve(format, calendars, leaps ?? StataLeapSecondTable.Bundled);
        resolved.ValidateAvailable();
        if (resolved.ArrowType is null) throw new ArgumentException("A Stata temporal format is required.", nameof(format));
        // The out discard drops a second flag that Decode reports and that this value does not
        // keep.
        long key = resolved.Decode(value, out bool leap, out _);
        RequireExactSourceKey(value, resolved.Encode(key, leap));
        bool isDate = resolved.ArrowType.TypeId == ArrowTypeId.Date32;
        // Date formats decode to a day count, which is scaled to the microseconds of that
        // midnight. For example, a key of 2 becomes 172_800_000_000.
        return new(isDate ? checked(key * MicrosecondsPerDay) : key, false, isDate, leap);
    }

    public double ToSpss()
    {
        RejectLeap();
        return SpssWriteValues.Temporal(Microseconds, !IsDuration);
    }

    public double ToSas(string? format = null)
    {
        RejectLeap();
        var determination = SasSemanticTypeResolver.Resolve(SasColumnStorageKind.Numeric, format, true, CharacterOutput.String).Method;
        // When cell is true, the SAS value is measured in days. Otherwise it is measured in
        // seconds.
        bool cell = determination == SasNumericTypeDeterminationMethod.SasDateFormat || (IsDate && determination == SasNumericTypeDeterminationMethod.Float64);
        decimal denominator = cell ? MicrosecondsPerDay : 1_000_000m;
        // Durations are only divided. Other values are first offset by the fixed constant, and
        // decimal arithmetic keeps the division exact before the cast to double.
        double value = (double)(((decimal)Microseconds - (IsDuration ? 0 : -315_619_200_000_000L)) / denominator);
        // The double is converted back to microseconds and must equal the original key. Any
        // precision lost in binary64 therefore throws.
        if (!(IsDuration ? SasValueConversion.TryToMicroseconds(value, out long resolution) : SasValueConversion.TryToTimestampMicroseconds(value, cell, out resolution)) || resolution != Microseconds) throw new ArgumentException("SAS binary64 storage cannot preserve the temporal metadata key.");
        return value;
    }

    public double ToStata(string? format = null, IReadOnlyDictionary<string, StataBusinessCalendar>? calendars = null, StataLeapSecondTable? leaps = null)
    {
        if (IsDuration) throw new NotSupportedException("Stata has no supported elapsed-duration writer mapping.");
        // Without an explicit format, the format is chosen from the flags: %td for dates, %tC for
        // leap seconds and %tc otherwise.
        var resolved = StataTemporal.Resolve(format ?? (IsDate ? "%td" : IsLeapSecond ? "%tC" : "%tc"), calendars, leaps ?? StataLeapSecondTable.Bundled);
        resolved.ValidateAvailable();
        bool date = resolved.ArrowType?.TypeId == ArrowTypeId.Date32;
        // A date format needs a whole-day key, so 90_000_000 microseconds fails with %td. A leap
        // second needs a format whose Kind is 'C'.
        if (resolved.ArrowType is null || (date && Microseconds % MicrosecondsPerDay != 0) || (IsLeapSecond && resolved.Kind != 'C')) throw new ArgumentException("The target format cannot preserve this temporal metadata key.", nameof(format));
        return resolved.Encode(date ? Microseconds / MicrosecondsPerDay : Microseconds, IsLeapSecond);
    }

    private static void RequireExactSourceKey(double original, double reconstructed)
    {
        if (BitConverter.DoubleToInt64Bits(original) != BitConverter.DoubleToInt64Bits(reconstructed))
            throw new ArgumentException("Microsecond precision cannot preserve the original temporal metadata key.");
    }
    private void RejectLeap()
    {
        if (IsLeapSecond) throw new NotSupportedException("The target cannot preserve a leap-second metadata key.");
    }
}
