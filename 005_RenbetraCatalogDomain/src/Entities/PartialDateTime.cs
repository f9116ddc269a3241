using System;
using System.Text.RegularExpressions;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// A date and/or time value.
/// </summary>
/// <remarks>
/// Based on https://www.w3.org/TR/NOTE-datetime
/// </remarks>
public record PartialDateTime
{
    /// <summary>
    /// Parses ISO 8601 string, supporting YYYY, YYYY-MM, and YYYY-MM-DD
    /// </summary>
    /// <param name="datePart">8601 string</param>
    /// <returns>A PartialDateTime object with the date parts of the string.</returns>
    public static PartialDateTime FromString(string datePart)
    {
        // The pattern is anchored at both ends, so trailing text or a two-digit year fails instead
        // of matching part of the input.
        var match = DateParserRegex.Match(datePart);

        if (!match.Success)
        {
            // Only the date forms are named in the message, but the pattern also accepts a time,
            // seconds, fractions and a zone.
            throw new FormatException($"The date part '{datePart}' is not in a valid YYYY, YYYY-MM, or YYYY-MM-DD format.");
        }
        // The regex only lets digits through, so these parses cannot fail; range checks such as
        // month 13 or day 31 in February are not made.
        var year = int.Parse(match.Groups["year"].Value);
        int? month = match.Groups["month"].Success
            ? int.Parse(match.Groups["month"].Value)
            : null;
        int? day = match.Groups["day"].Success
            ? int.Parse(match.Groups["day"].Value)
            : null;
        int? hour = match.Groups["hour"].Success
            ? int.Parse(match.Groups["hour"].Value)
            : null;
        int? minute = match.Groups["minute"].Success
            ? int.Parse(match.Groups["minute"].Value)
            : null;
        int? second = match.Groups["second"].Success
            ? int.Parse(match.Groups["second"].Value)
            : null;
        // Fractional seconds stay as text so leading and trailing digits survive a round trip,
        // e.g. "050" does not turn into 5.
        var fractionalSeconds = match.Groups["fs"].Success
            ? match.Groups["fs"].Value
            : null;
        var timeZone = match.Groups["timezone"].Success
            ? match.Groups["timezone"].Value
            : null;

        // Granularity is the finest part present: "2024-05" gives Month and "2024-05-01T10:00"
        // gives DateTime.
        var dateGranularity = hour.HasValue
            ? Granularity.DateTime
            : day.HasValue
                ? Granularity.Day
                : month.HasValue
                    ? Granularity.Month
                    : Granularity.Year;

        return new PartialDateTime
        {
            Year = year,
            Month = month,
            Day = day,
            Hour = hour,
            Minute = minute,
            Second = second,
            FractionalSeconds = fractionalSeconds,
            TimeZone = timeZone,
            DateGranularity = dateGranularity
        };
    }

    /// <summary>
    /// ISO 8601 parser.
    /// </summary>
    private static readonly Regex DateParserRegex = new Regex(
            @"^(?<year>\d{4})(?:-(?<month>\d{2}))?(?:-(?<day>\d{2}))?" +
            @"(?:[T ](?<hour>\d{2}):(?<minute>\d{2})(?::(?<second>\d{2})(?:[.,](?<fs>\d+))?)?" +
            @"(?<timezone>Z|[+-]\d{2}:\d{2})?)?$",
            RegexOptions.Compiled);

    /// <summary>
    /// Creates a new PartialDateTime instance with the specified year.
    /// </summary>
    /// <param name="year">The year component of the date and time.</param>
    public PartialDateTime(int year)
    {
        Year = year;

        DateGranularity = Granularity.Year;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="PartialDateTime"/> class with the specified year.
    /// </summary>
    /// <param name="year">The year component of the partial date.</param>
    /// <param name="month">The month component of the partial date.</param>
    public PartialDateTime(int year, int month)
    {
        Year = year;

        Month = month;

        DateGranularity = Granularity.Month;
    }

    public PartialDateTime(DateOnly date)
    {
        Year = date.Year;

        Month = date.Month;

        Day = date.Day;

        DateGranularity = Granularity.Day;
    }

    public PartialDateTime(DateTime dateTime)
    {
        Year = dateTime.Year;

        Month = dateTime.Month;

        Day = dateTime.Day;

        Hour = dateTime.Hour;

        Minute = dateTime.Minute;

        Second = dateTime.Second;

        // Only the sub-second remainder is kept, as seven digits with trailing zeros cut:
        // 1,500,000 ticks gives "15".
        var ticks = dateTime.Ticks % TimeSpan.TicksPerSecond;
        if (ticks > 0)
        {
            FractionalSeconds = ticks.ToString("D7").TrimEnd('0');
        }

        // Unspecified kind leaves TimeZone null, so the output has no zone suffix and is read as
        // local time by consumers.
        if (dateTime.Kind == DateTimeKind.Utc)
        {
            TimeZone = "Z";
        }
        else if (dateTime.Kind == DateTimeKind.Local)
        {
            // The offset is taken for this instant, so daylight saving time is used where it
            // applies.
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(dateTime);

            // The hh format drops the sign, so it is added here; a -05:00 offset gives "-05:00".
            var sign = offset < TimeSpan.Zero ? "-" : "+";

            TimeZone = $"{sign}{offset:hh\\:mm}";
        }
          
        DateGranularity = Granularity.DateTime;
    }

    /// <summary>
    /// Gets or initializes the year of the partial date.
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Gets or initializes the month of the partial date.
    /// </summary>
    /// <remarks>
    /// This property can be null if the month is not specified in the partial date.
    /// </remarks>
    public int? Month { get; set; } = null;

    /// <summary>
    /// Gets or initializes the day of the month.
    /// </summary>
    public int? Day { get; set; } = null;

    /// <summary>
    /// Gets the hour component of the partial date and time, or <c>null</c> if not specified.
    /// </summary>
    public int? Hour { get; set; } = null;

    /// <summary>
    /// Gets or initializes the minute component of the partial date time.
    /// </summary>
    public int? Minute { get; set; } = null;

    /// <summary>
    /// Gets or initializes the second component of the time value.
    /// </summary>
    public int? Second { get; set; } = null;

    /// <summary>
    /// Gets or initializes the fractional seconds for the date and time value, if specified.
    /// </summary>
    public string? FractionalSeconds { get; set; } = null;

    /// <summary>
    /// Gets or sets the time zone associated with the date and time.
    /// </summary>
    public string? TimeZone { get; set; } = null;

    /// <summary>
    /// Gets or sets the granularity level for the date component of a partial date and time.
    /// </summary>
    /// <value>The granularity level that indicates how much detail is stored in the date portion.</value>
    public Granularity DateGranularity { get; set; } = Granularity.Partial;

    /// <summary>
    /// Parameterless constructor for object initializers and deserialization; granularity stays
    /// Partial until set.
    /// </summary>
    public PartialDateTime() { }

    /// <summary>
    /// Converts the current object to its ISO 8601 string representation.
    /// </summary>
    public override string ToString()
    {
        // D4 pads small years to four digits, e.g. 999 gives "0999", which matches the parser's
        // four-digit year.
        var result = $"{Year:D4}";

        if (Month.HasValue)
        {
            result += $"-{Month.Value:D2}";
        }

        if (Day.HasValue)
        {
            result += $"-{Day.Value:D2}";
        }

        // Add time if available
        if (Hour.HasValue && Minute.HasValue)
        {
            // A time is written only when both hour and minute are set; an hour without a minute
            // is dropped.
            result += $"T{Hour.Value:D2}:{Minute.Value:D2}";

            if (Second.HasValue)
            {
                // Fractions are written only after seconds, as the parser requires.
                result += $":{Second.Value:D2}";

                if (!string.IsNullOrEmpty(FractionalSeconds))
                {
                    result += "." + FractionalSeconds;
                }
            }

            // The zone is written only with a time, so a zone on a date-only value is lost in the
            // string.
            if (!string.IsNullOrEmpty(TimeZone))
            {
                result += TimeZone;
            }
        }

        return result;
    }
}

public enum Granularity
{
    /// <summary>
    /// Partial is the default, meaning no granularity has been set yet.
    /// </summary>
    Partial,
    Year,
    Month,
    Day,
    DateTime
}
