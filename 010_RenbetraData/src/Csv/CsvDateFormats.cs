using System.Globalization;

namespace Renbetra.Data.Csv;

/// <summary>
/// The date, date-time and time layouts delimited text is read with. A higher priority wins when
/// several layouts accept every value; month-first outranks day-first, so an ambiguous column is
/// read month/day.
/// </summary>
public static class CsvDateFormats
{
    private const DateTimeStyles Plain = DateTimeStyles.AllowWhiteSpaces;
    private const DateTimeStyles TimeOnly = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault;

    public static IReadOnlyList<CsvDateFormat> Candidates { get; } =
    [
        new("yyyy-MM-dd", CsvTemporalKind.Date, 100, CsvDateOrder.None, false, Plain),
        new("yyyy/MM/dd", CsvTemporalKind.Date, 95, CsvDateOrder.None, false, Plain),
        new("yyyy.MM.dd", CsvTemporalKind.Date, 94, CsvDateOrder.None, false, Plain),
        new("dd-MMM-yyyy", CsvTemporalKind.Date, 90, CsvDateOrder.None, false, Plain),
        new("ddMMMyyyy", CsvTemporalKind.Date, 89, CsvDateOrder.None, false, Plain),
        new("d MMM yyyy", CsvTemporalKind.Date, 88, CsvDateOrder.None, false, Plain),
        new("MMM d, yyyy", CsvTemporalKind.Date, 87, CsvDateOrder.None, false, Plain),
        new("MMMM d, yyyy", CsvTemporalKind.Date, 86, CsvDateOrder.None, false, Plain),
        new("dd.MM.yyyy", CsvTemporalKind.Date, 80, CsvDateOrder.DayFirst, false, Plain),
        new("d.M.yyyy", CsvTemporalKind.Date, 79, CsvDateOrder.DayFirst, false, Plain),
        new("MM/dd/yyyy", CsvTemporalKind.Date, 70, CsvDateOrder.MonthFirst, false, Plain),
        new("M/d/yyyy", CsvTemporalKind.Date, 69, CsvDateOrder.MonthFirst, false, Plain),
        new("dd/MM/yyyy", CsvTemporalKind.Date, 60, CsvDateOrder.DayFirst, false, Plain),
        new("d/M/yyyy", CsvTemporalKind.Date, 59, CsvDateOrder.DayFirst, false, Plain),
        new("MM-dd-yyyy", CsvTemporalKind.Date, 58, CsvDateOrder.MonthFirst, false, Plain),
        new("dd-MM-yyyy", CsvTemporalKind.Date, 57, CsvDateOrder.DayFirst, false, Plain),
        new("M/d/yy", CsvTemporalKind.Date, 40, CsvDateOrder.MonthFirst, false, Plain),
        new("d/M/yy", CsvTemporalKind.Date, 39, CsvDateOrder.DayFirst, false, Plain),
        // Bare digit runs read as dates only in a column whose name says it holds dates.
        new("yyyyMMdd", CsvTemporalKind.Date, 30, CsvDateOrder.None, true, Plain),
        new("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CsvTemporalKind.DateTime, 100, CsvDateOrder.None, false,
            Plain | DateTimeStyles.AdjustToUniversal),
        new("yyyy-MM-dd HH:mm:ss.FFFFFFF", CsvTemporalKind.DateTime, 99, CsvDateOrder.None, false, Plain),
        new("yyyy-MM-ddTHH:mm", CsvTemporalKind.DateTime, 98, CsvDateOrder.None, false, Plain),
        new("yyyy-MM-dd HH:mm", CsvTemporalKind.DateTime, 97, CsvDateOrder.None, false, Plain),
        new("yyyy/MM/dd HH:mm:ss", CsvTemporalKind.DateTime, 95, CsvDateOrder.None, false, Plain),
        new("ddMMMyyyy:HH:mm:ss", CsvTemporalKind.DateTime, 89, CsvDateOrder.None, false, Plain),
        new("dd.MM.yyyy HH:mm:ss", CsvTemporalKind.DateTime, 80, CsvDateOrder.DayFirst, false, Plain),
        new("dd.MM.yyyy HH:mm", CsvTemporalKind.DateTime, 79, CsvDateOrder.DayFirst, false, Plain),
        new("M/d/yyyy H:mm:ss", CsvTemporalKind.DateTime, 70, CsvDateOrder.MonthFirst, false, Plain),
        new("M/d/yyyy H:mm", CsvTemporalKind.DateTime, 69, CsvDateOrder.MonthFirst, false, Plain),
        new("M/d/yyyy h:mm:ss tt", CsvTemporalKind.DateTime, 68, CsvDateOrder.MonthFirst, false, Plain),
        new("M/d/yyyy h:mm tt", CsvTemporalKind.DateTime, 67, CsvDateOrder.MonthFirst, false, Plain),
        new("d/M/yyyy H:mm:ss", CsvTemporalKind.DateTime, 60, CsvDateOrder.DayFirst, false, Plain),
        new("d/M/yyyy H:mm", CsvTemporalKind.DateTime, 59, CsvDateOrder.DayFirst, false, Plain),
        new("HH:mm:ss.FFFFFFF", CsvTemporalKind.Time, 100, CsvDateOrder.None, false, TimeOnly),
        new("H:mm", CsvTemporalKind.Time, 90, CsvDateOrder.None, false, TimeOnly),
        new("h:mm:ss tt", CsvTemporalKind.Time, 80, CsvDateOrder.None, false, TimeOnly),
        new("h:mm tt", CsvTemporalKind.Time, 79, CsvDateOrder.None, false, TimeOnly),
    ];

    /// <summary>The candidate with this layout, or null for an unknown or absent layout.</summary>
    public static CsvDateFormat? Find(string? format)
    {
        if (format is null) return null;
        foreach (CsvDateFormat candidate in Candidates)
        {
            if (string.Equals(candidate.Format, format, StringComparison.Ordinal)) return candidate;
        }
        return null;
    }
}

/// <summary>
/// The date layouts that have accepted every value seen so far. Layouts that need a date-like
/// column name take part only when includePublicDatasetFormats is set.
/// </summary>
public sealed class CsvDateCandidateSet
{
    private readonly bool[] alive;
    private bool seen;

    public CsvDateCandidateSet(bool includePublicDatasetFormats)
    {
        alive = new bool[CsvDateFormats.Candidates.Count];
        for (int index = 0; index < alive.Length; index++)
        {
            alive[index] = includePublicDatasetFormats || !CsvDateFormats.Candidates[index].RequiresNameHint;
        }
    }

    /// <summary>Whether a value has been seen and some layout accepts every value.</summary>
    public bool Any => seen && alive.Contains(true);

    /// <summary>The layouts accepting every value, in candidate order; empty before any value.</summary>
    public IReadOnlyList<CsvDateFormat> Survivors =>
        seen ? [.. CsvDateFormats.Candidates.Where((_, index) => alive[index])] : [];

    /// <summary>
    /// Whether both a day-first and a month-first layout still accept every value, so the values
    /// never told the two orders apart.
    /// </summary>
    public bool DayMonthAmbiguous =>
        Survivors.Any(format => format.Order == CsvDateOrder.DayFirst) &&
        Survivors.Any(format => format.Order == CsvDateOrder.MonthFirst);

    public void Update(ReadOnlySpan<char> value)
    {
        seen = true;
        for (int index = 0; index < alive.Length; index++)
        {
            if (alive[index] && !CsvDateFormats.Candidates[index].TryParse(value, out _))
            {
                alive[index] = false;
            }
        }
    }
}
