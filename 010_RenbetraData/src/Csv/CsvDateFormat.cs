/*
 * Holds one exact date or time layout and parses text with the invariant culture, rejecting years
 * below 1000 unless this is a time-only layout.
 */
using System.Globalization;

namespace Renbetra.Data.Csv;

public readonly record struct CsvDateFormat(
    string Format,
    CsvTemporalKind Kind,
    int Priority,
    CsvDateOrder Order,
    bool RequiresNameHint,
    DateTimeStyles Styles)
{
    public bool TryParse(ReadOnlySpan<char> value, out DateTime result)
    {
        if (!DateTime.TryParseExact(value, Format, CultureInfo.InvariantCulture, Styles, out result)) return false;
        // Layouts with "yy" but no "yyyy" keep low years.
        return Kind == CsvTemporalKind.Time || result.Year >= 1000 ||
               Format.Contains("yy", StringComparison.Ordinal) && !Format.Contains("yyyy", StringComparison.Ordinal);
    }
}
