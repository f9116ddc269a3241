using System.Globalization;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>Number and date formatting shared by renderers.</summary>
internal static class RenderFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Formats a whole-number count with thousands separators.</summary>
    public static string Count(long value) => value.ToString("N0", Inv);

    /// <summary>Formats a scale value with thousands separators. Scale values
    /// are frequently whole even when stored as floating point ("1.0"), which
    /// reads as a code rather than a statistic.</summary>
    public static string Number(double value)
    {
        // Whole values below 1e15 go through long, where every integer is exact; for example 1.0
        // becomes "1" and 12345.0 becomes "12,345". Larger values keep the fractional format.
        if (Math.Abs(value % 1) < 1e-9 && Math.Abs(value) < 1e15)
        {
            return ((long)Math.Round(value)).ToString("N0", Inv);
        }

        // At most two decimals, trailing zeros dropped and no grouping: 2.5 gives "2.5", 1234.567
        // gives "1234.57".
        return value.ToString("0.##", Inv);
    }

    /// <summary>Formats a <see cref="decimal"/> with thousands separators.</summary>
    public static string Number(decimal value) => Number((double)value);

    /// <summary>Formats a computed statistic to the configured number of
    /// decimal places.</summary>
    public static string Stat(double value, int decimals)
    {
        if (decimals <= 0)
        {
            // Zero or negative decimals round first, so 2.6 becomes "3" with grouping applied.
            return Number(Math.Round(value));
        }

        // For decimals 3, the pattern is "0.###", so 1.5 gives "1.5" and 1.23456 gives "1.235".
        return value.ToString("0." + new string('#', decimals), Inv);
    }

    /// <summary>Formats the "generated" date stamp in the long form for the
    /// current UI culture, without the day-of-week (this is a datestamp, not
    /// part of the document's own content).</summary>
    public static string GeneratedOn(DateTime when)
    {
        var culture = CultureInfo.CurrentUICulture;
        // The weekday token is removed together with its comma and spacing in whichever order the
        // culture places it, so no stray separator is left.
        var pattern = culture.DateTimeFormat.LongDatePattern
            .Replace("dddd, ", "").Replace(", dddd", "").Replace("dddd ", "")
            .Replace("dddd", "").Trim();
        return when.ToString(pattern, culture);
    }

    public static string Truncate(string value, int max)
    {
        if (value.Length <= max)
        {
            return value;
        }

        // Cutting between a surrogate pair would leave half a character, so the cut moves back
        // one; max must be at least 1 when the string is longer.
        var cut = char.IsHighSurrogate(value[max - 1]) ? max - 1 : max;
        return value[..cut];
    }
}
