using Renbetra.Catalog.Domain;
using Renbetra.Data;

namespace ZentaNex.Blazor.Helpers;

/// <summary>The words and chip classes the CSV import dialog shows for a profiled column.</summary>
public static class CsvColumnDisplay
{
    /// <summary>The name of an "Import as" choice.</summary>
    public static string KindLabel(CsvColumnKind kind) => kind switch
    {
        CsvColumnKind.Auto => "Detected type",
        CsvColumnKind.Text => "Text",
        CsvColumnKind.Integer => "Whole number",
        CsvColumnKind.Number => "Number",
        CsvColumnKind.Date => "Date",
        CsvColumnKind.Boolean => "Yes/no",
        CsvColumnKind.Categorical => "Categorical",
        CsvColumnKind.Identifier => "Identifier",
        _ => kind.ToString()
    };

    /// <summary>The chip class of the detected kind (the palette the dataset tables use).</summary>
    public static string ChipClass(CsvColumnProfile column) => column.DetectedKind switch
    {
        CsvColumnKind.Integer or CsvColumnKind.Number or CsvColumnKind.Boolean => "k-num",
        CsvColumnKind.Categorical => "k-cat",
        CsvColumnKind.Date => "k-date",
        _ => "k-text"
    };

    /// <summary>The detected kind, as the chip reads.</summary>
    public static string ChipText(CsvColumnProfile column) =>
        column.DetectedIdentifier && column.DetectedKind != CsvColumnKind.Identifier
            ? KindLabel(column.DetectedKind) + " identifier"
            : KindLabel(column.DetectedKind);

    /// <summary>The format the detection found, beside the chip.</summary>
    public static string ChipDetail(CsvColumnProfile column) => column.FormatDescription;

    /// <summary>The number of distinct values; a capped count reads "N+", an uncounted one a dash.</summary>
    public static string Distinct(CsvColumnProfile column) => column.DistinctCount switch
    {
        null => "–",
        int count when column.DistinctCapped => count.ToString("N0") + "+",
        int count => count.ToString("N0")
    };

    /// <summary>The line under a column's name: the changed kind, else the values that will not
    /// parse, else the column's first note.</summary>
    public static string RowNote(CsvColumnProfile column, CsvColumnKind chosen)
    {
        if (chosen != CsvColumnKind.Auto && chosen != column.DetectedKind)
        {
            var preview = column.Options.FirstOrDefault(option => option.Kind == chosen);
            var lost = preview?.UnparsableCount ?? 0;
            return "Importing as " + KindLabel(chosen).ToLowerInvariant()
                + (lost > 0 ? $"; {lost:N0} become missing" : string.Empty);
        }
        if (column.ParseFailureCount > 0)
        {
            return $"{column.ParseFailureCount:N0} values do not parse";
        }
        return column.Notes.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>What an "Import as" option does to this column.</summary>
    public static string OptionBlurb(CsvKindPreview option, CsvColumnProfile column) =>
        option.Warnings.Count > 0 ? option.Summary + " " + string.Join(" ", option.Warnings) : option.Summary;

    /// <summary>The storage a column is written with, in plain words.</summary>
    public static string StorageLabel(DataType dataType) => dataType switch
    {
        DataType.String => "Text",
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64
            or DataType.UInt8 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 => "Whole number",
        DataType.Double or DataType.Float or DataType.Half or DataType.Decimal => "Number",
        DataType.DateOnly => "Date",
        DataType.DateTime or DataType.DateTime64 or DataType.DateTime96 => "Date and time",
        DataType.TimeSpan or DataType.TimeSpan64 => "Duration",
        DataType.Boolean => "Yes/no",
        DataType.Uuid => "Identifier",
        DataType.ByteArray => "Binary",
        _ => "Unknown"
    };

    /// <summary>How many columns of each detected kind a CSV holds, e.g. "3 numbers, 2 text".</summary>
    public static string KindSummary(CsvSourceProfile profile) =>
        string.Join(", ", profile.Columns
            .GroupBy(column => column.DetectedKind)
            .OrderByDescending(group => group.Count())
            .Select(group => $"{group.Count():N0} {KindLabel(group.Key).ToLowerInvariant()}"));
}
