using System.Globalization;
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Commands.Export;

/// <summary>Values as the exports write them: dates in ISO 8601, names, sizes.</summary>
public static class ExportFormatting
{
    private const string Xsd = "http://www.w3.org/2001/XMLSchema#";

    /// <summary>Null for a null, empty or blank value; the value otherwise.</summary>
    public static string? NullIfEmpty(this string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// The expression in ISO 8601: a date, or a range as start/end with an open side left empty;
    /// null when it holds no date.
    /// </summary>
    public static string? Iso(Iso8601TemporalExpression? expression)
    {
        if (expression is null || (expression.StartDate is null && expression.EndDate is null))
        {
            return null;
        }

        return expression.IsRange
            ? $"{expression.StartDate}/{expression.EndDate}"
            : expression.StartDate?.ToString();
    }

    /// <summary>The first date of the expression, or its only date.</summary>
    public static string? IsoStart(Iso8601TemporalExpression? expression) => expression?.StartDate?.ToString();

    /// <summary>The last date of a range; null for a single date or an open end.</summary>
    public static string? IsoEnd(Iso8601TemporalExpression? expression) =>
        expression is { IsRange: true } ? expression.EndDate?.ToString() : null;

    /// <summary>The first date of the expression without its time of day, as far as it is known (2024, 2024-03, 2024-03-15).</summary>
    public static string? DateOnly(Iso8601TemporalExpression? expression)
    {
        PartialDateTime? date = expression?.StartDate;
        if (date is null)
        {
            return null;
        }

        string result = date.Year.ToString("D4", CultureInfo.InvariantCulture);
        if (date.Month is { } month)
        {
            result += "-" + month.ToString("D2", CultureInfo.InvariantCulture);
            if (date.Day is { } day)
            {
                result += "-" + day.ToString("D2", CultureInfo.InvariantCulture);
            }
        }

        return result;
    }

    /// <summary>A person as "Family, Given" where both parts are known; the display name otherwise.</summary>
    public static string InvertedName(AgentRecord agent)
    {
        if (agent.IsPerson && !string.IsNullOrWhiteSpace(agent.FamilyName))
        {
            return string.IsNullOrWhiteSpace(agent.GivenName)
                ? agent.FamilyName!.Trim()
                : $"{agent.FamilyName!.Trim()}, {agent.GivenName!.Trim()}";
        }

        return agent.Name;
    }

    /// <summary>The size of a data file in records and variables, e.g. "1200 records, 14 variables".</summary>
    public static string SizeStatement(StructuralRecord structure)
    {
        string records = structure.RecordCount.ToString(CultureInfo.InvariantCulture);
        string variables = structure.Variables.Count.ToString(CultureInfo.InvariantCulture);
        return $"{records} {(structure.RecordCount == 1 ? "record" : "records")}, "
               + $"{variables} {(structure.Variables.Count == 1 ? "variable" : "variables")}";
    }

    /// <summary>
    /// The XML Schema type of an ISO 8601 date by its shape: gYear, gYearMonth, date, or dateTime
    /// when it carries a time.
    /// </summary>
    public static string XsdDateType(string isoDate)
    {
        string value = isoDate.Trim();
        if (value.Contains('T'))
        {
            return Xsd + "dateTime";
        }

        int dashes = value.TrimStart('-').Count(c => c == '-');
        return dashes switch
        {
            0 => Xsd + "gYear",
            1 => Xsd + "gYearMonth",
            _ => Xsd + "date",
        };
    }
}
