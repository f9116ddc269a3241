using System.Globalization;

namespace Renbetra.Sasquatch;

/// <summary>
/// A Stata business calendar (.stbcal): the business days of a date range, numbered from the
/// center date (ordinal 0). Formats %tb<i>name</i> count business days through it.
/// </summary>
public sealed class StataBusinessCalendar
{
    private readonly DateOnly[] _days;
    private readonly int _center;

    private StataBusinessCalendar(string name, DateOnly[] days, int center)
    {
        Name = name;
        _days = days;
        _center = center;
    }

    /// <summary>Gets the calendar name, as used after %tb.</summary>
    public string Name { get; }

    /// <summary>Gets the business day of an ordinal.</summary>
    public DateOnly GetDate(int ordinal)
    {
        long index = (long)ordinal + _center;
        if (index < 0 || index >= _days.Length)
            throw new ArgumentOutOfRangeException(nameof(ordinal), "The ordinal lies outside the business calendar's range.");
        return _days[index];
    }

    /// <summary>Gets the ordinal of a business day; a date the calendar omits is refused.</summary>
    public int GetOrdinal(DateOnly date)
    {
        int index = Array.BinarySearch(_days, date);
        if (index < 0) throw new InvalidDataException($"{date:yyyy-MM-dd} is not a business day of calendar '{Name}'.");
        return index - _center;
    }

    /// <summary>
    /// Parses .stbcal text: version, purpose, dateformat ymd|mdy|dmy, range, centerdate,
    /// omit dayofweek (...), omit date (a * year repeats yearly), omit dowinmonth ±n dow [of month] [and ±k],
    /// and include date. Lines starting with * or // are comments.
    /// </summary>
    public static StataBusinessCalendar Parse(string name, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(text);
        string order = "dmy";
        DateOnly? first = null, last = null, center = null;
        var omittedDays = new HashSet<DayOfWeek>();
        var omitted = new List<Func<DateOnly, bool>>();
        var included = new List<Func<DateOnly, bool>>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line[..comment].Trim();
            if (line.Length == 0 || line[0] == '*') continue;
            string[] words = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "version": case "purpose": break;
                case "dateformat": order = words[1].ToLowerInvariant(); break;
                case "range": first = Date(words[1], order); last = Date(words[2], order); break;
                case "centerdate": center = Date(words[1], order); break;
                case "omit" or "include":
                    var rules = words[0].Equals("omit", StringComparison.OrdinalIgnoreCase) ? omitted : included;
                    string rest = string.Join(' ', words.Skip(2)).Trim('(', ')', ' ');
                    switch (words[1].ToLowerInvariant())
                    {
                        case "dayofweek":
                            foreach (string day in rest.Split([' ', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
                                omittedDays.Add(Weekday(day));
                            break;
                        case "date": rules.Add(DateRule(rest, order)); break;
                        case "dowinmonth": rules.Add(DowInMonthRule(words.Skip(2).ToArray())); break;
                        default: throw new InvalidDataException($"Unsupported business-calendar rule '{line}'.");
                    }
                    break;
                default: throw new InvalidDataException($"Unsupported business-calendar line '{line}'.");
            }
        }
        if (first is null || last is null || last < first) throw new InvalidDataException("A business calendar requires a valid range.");
        var days = new List<DateOnly>();
        for (var day = first.Value; day <= last.Value; day = day.AddDays(1))
        {
            bool omit = omittedDays.Contains(day.DayOfWeek) || omitted.Any(rule => rule(day));
            if (!omit || included.Any(rule => rule(day))) days.Add(day);
        }
        var result = days.ToArray();
        int centerIndex = Array.BinarySearch(result, center ?? first.Value);
        if (centerIndex < 0) throw new InvalidDataException("The business calendar's center date must be a business day.");
        return new StataBusinessCalendar(name, result, centerIndex);
    }

    private static DayOfWeek Weekday(string text) => text.ToLowerInvariant()[..2] switch
    {
        "su" => DayOfWeek.Sunday, "mo" => DayOfWeek.Monday, "tu" => DayOfWeek.Tuesday, "we" => DayOfWeek.Wednesday,
        "th" => DayOfWeek.Thursday, "fr" => DayOfWeek.Friday, "sa" => DayOfWeek.Saturday,
        _ => throw new InvalidDataException($"Unknown day of week '{text}'."),
    };

    private static Func<DateOnly, bool> DateRule(string text, string order)
    {
        // "25dec*" omits the day every year; a full date omits it once.
        if (text.EndsWith('*'))
        {
            var day = Date(text[..^1] + "2000", order);
            return date => date.Month == day.Month && date.Day == day.Day;
        }
        var exact = Date(text, order);
        return date => date == exact;
    }

    private static Func<DateOnly, bool> DowInMonthRule(string[] words)
    {
        // omit dowinmonth +4 Th of Nov and +1: the fourth Thursday of November and the day after.
        int nth = int.Parse(words[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        DayOfWeek weekday = Weekday(words[1]);
        int? month = null, shift = null;
        for (int i = 2; i + 1 < words.Length; i += 2)
        {
            if (words[i].Equals("of", StringComparison.OrdinalIgnoreCase))
                month = DateTime.ParseExact(words[i + 1][..3], "MMM", CultureInfo.InvariantCulture).Month;
            else if (words[i].Equals("and", StringComparison.OrdinalIgnoreCase))
                shift = int.Parse(words[i + 1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
        bool Matches(DateOnly date)
        {
            if (date.DayOfWeek != weekday || (month is { } m && date.Month != m)) return false;
            int days = DateTime.DaysInMonth(date.Year, date.Month);
            return nth > 0 ? (date.Day - 1) / 7 + 1 == nth : (days - date.Day) / 7 + 1 == -nth;
        }
        return date => Matches(date) || (shift is { } k && Matches(date.AddDays(-k)));
    }

    private static DateOnly Date(string text, string order)
    {
        // Stata writes dates such as 01jan2000 (dmy), jan012000 (mdy) or 2000jan01 (ymd).
        string format = order switch { "ymd" => "yyyyMMMdd", "mdy" => "MMMddyyyy", _ => "ddMMMyyyy" };
        string normalized = text.Length > 0 && char.IsDigit(text[0]) && order == "dmy" && !char.IsDigit(text[1]) ? "0" + text : text;
        return DateOnly.ParseExact(normalized, format, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
    }
}
