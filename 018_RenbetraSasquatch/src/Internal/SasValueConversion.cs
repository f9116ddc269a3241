/*
 * Converts SAS double values through checked integer casts, an exact-integer test, and the
 * conversion of SAS dates, datetimes and seconds to microsecond counts. The Try variants turn an
 * OverflowException into false with a result of 0.
 */
namespace Renbetra.Sasquatch.Internal;
internal static class SasValueConversion
{
    private const long SasEpochUnixSeconds = -315_619_200L;
    /// <summary>
    /// This is 2^63 as a double. Since long.MaxValue cannot be represented as a double and rounds
    /// to this value, the upper bound is exclusive, while -2^63 is exact and inclusive.
    /// </summary>
    private const double Int64UpperExclusive = 9_223_372_036_854_775_808.0;
    private const double Int64LowerInclusive = -9_223_372_036_854_775_808.0;

    public static sbyte ToInt8(this double value) => checked((sbyte)value);
    public static short ToInt16(this double value) => checked((short)value);
    public static int ToInt32(this double value) => checked((int)value);
    public static long ToInt64(this double value) => checked((long)value);
    /// <summary>
    /// Needs a finite whole number within [minimum, maximum] and within the Int64 range. The Int64
    /// check catches 2^63, which would pass a maximum of long.MaxValue once that maximum compares
    /// as a double. For example, 3.5 returns false.
    /// </summary>
    public static bool TryToExactInteger(double value, long minimum, long maximum, out long result)
    {
        if (!double.IsFinite(value)
            || value != Math.Truncate(value)
            || value < minimum
            || value > maximum
            || value < Int64LowerInclusive
            || value >= Int64UpperExclusive)
        {
            result = 0;
            return false;
        }

        result = ToInt64(value);
        return true;
    }

    /// <summary>
    /// Dates are counted in days and datetimes in seconds, and both become microseconds shifted by
    /// the epoch offset. A date of 1 gives 86,400,000,000 − 315,619,200,000,000 =
    /// −315,532,800,000,000.
    /// </summary>
    public static long ToTimestampMicroseconds(this double sasValue, bool isDate)
        => ToRoundedInt64(((isDate ? sasValue * 86_400.0 : sasValue) * 1_000_000.0) + (SasEpochUnixSeconds * 1_000_000.0));

    public static long ToMicroseconds(this double seconds) => ToRoundedInt64(seconds * 1_000_000.0);

    private static long ToRoundedInt64(double value)
    {
        if (!double.IsFinite(value) || value < Int64LowerInclusive || value >= Int64UpperExclusive)
        {
            throw new OverflowException();
        }

        // Rounds half to even, so 0.5 µs becomes 0 and 1.5 µs becomes 2.
        double rounded = Math.Round(value, MidpointRounding.ToEven);
        if (rounded < Int64LowerInclusive || rounded >= Int64UpperExclusive)
        {
            throw new OverflowException();
        }
        return checked((long)rounded);
    }

    public static bool TryToTimestampMicroseconds(double sasValue, bool isDate, out long result)
    {
        try
        {
            result = ToTimestampMicroseconds(sasValue, isDate);
            return true;
        }
        catch (OverflowException)
        {
            result = 0;
            return false;
        }
    }

    public static bool TryToMicroseconds(double seconds, out long result)
    {
        try
        {
            result = ToMicroseconds(seconds);
            return true;
        }
        catch (OverflowException)
        {
            result = 0;
            return false;
        }
    }
}
