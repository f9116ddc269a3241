/*
 * Converts between DateTime and a 12-byte timestamp: an 8-byte count of nanoseconds since midnight
 * followed by a 4-byte Julian day number, both in BitConverter's platform byte order. The DateTime
 * constructor converts to UTC and computes the day number. Both Write methods and GetBytes emit
 * the same layout the byte constructors read. The implicit conversion reverses the day
 * calculation.
 */
namespace Renbetra.Data;

public class NanoTime
{
    public const int BinarySize = sizeof(int) + sizeof(long);
    private readonly int _julianDay;
    private readonly long _timeOfDayNanos;

    public NanoTime(byte[] data, int offset)
    {
        _timeOfDayNanos = BitConverter.ToInt64(data, offset);
        _julianDay = BitConverter.ToInt32(data, offset + 8);
    }

    public NanoTime(Span<byte> span)
    {
        // The slice after byte 8 gives the four bytes of the Julian day.
        _timeOfDayNanos = BitConverter.ToInt64(span[..8]);
        _julianDay = BitConverter.ToInt32(span[8..]);
    }

    public NanoTime(DateTime dt)
    {
        dt = dt.ToUniversalTime();
        var month = dt.Month;
        var day = dt.Day;
        var year = dt.Year;
        // January and February count as months 13 and 14 of the previous year, so leap days fall
        // at the end of the counted year.
        if (month < 3)
        {
            month += 12;
            year--;
        }

        // For 2000-03-01: 1 + (459 - 457) / 5 + 730000 + 500 - 20 + 5 + 1721119 = 2451605.
        _julianDay = day + (153 * month - 457) / 5
                     + 365 * year + year / 4
                     - year / 100 + year / 400
                     + 1721119;
        // A tick is 100 ns, so the time of day converts to nanoseconds exactly.
        _timeOfDayNanos = dt.TimeOfDay.Ticks * 100;
    }

    public void Write(BinaryWriter writer)
    {
        writer.Write(_timeOfDayNanos);
        writer.Write(_julianDay);
    }

    public void Write(Stream s)
    {
        var day = BitConverter.GetBytes(_timeOfDayNanos);
        var julian = BitConverter.GetBytes(_julianDay);
        s.Write(day, 0, day.Length);
        s.Write(julian, 0, julian.Length);
    }

    public byte[] GetBytes()
    {
        var day = BitConverter.GetBytes(_timeOfDayNanos);
        var julian = BitConverter.GetBytes(_julianDay);
        var result = new byte[day.Length + julian.Length];
        day.CopyTo(result, 0);
        julian.CopyTo(result, day.Length);
        return result;
    }

    public static implicit operator DateTime(NanoTime nanoTime)
    {
        // Turns the Julian day back into a calendar date with integer arithmetic: 2451605 gives
        // quotient 69, j 0, i 0, q 1, day 1, month 3 and year 2000.
        long j = nanoTime._julianDay + 68569;
        long quotient = (4 * j) / 146097;

        j -= (146097 * quotient + 3) / 4;
        long i = (4000 * (j + 1)) / 1461001;
        j = j - (1461 * i) / 4 + 31;
        long q = (80 * j) / 2447;
        int day = (int)(j - (2447 * q) / 80);
        j = q / 11;
        int month = (int)(q + 2 - 12 * j);
        int year = (int)(100 * (quotient - 49) + i + j);
        // Years below 1 are raised to 1 so the DateTime constructor accepts the year.
        year = Math.Max(year, 1);

        // Integer division drops any nanoseconds below one tick; a value of a day or more rolls
        // into later days through AddTicks.
        long numTicks = nanoTime._timeOfDayNanos / 100;//ticks: 100 ns
        return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc).AddTicks(numTicks);
    }


}
