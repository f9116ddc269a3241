/*
 * Builds the summary shown for a data dictionary export from the frame context, the chosen format
 * and the optional PDF settings, without writing any file. Describe counts the variables and value
 * label sets, picks the languages and target files, and reports the statistics and logo state.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.DataDictionary;

public static class DataDictionarySummary
{
    public static ExportSummary Describe(
        DataFrameContext context,
        DataDictionaryFormat format,
        string targetFileName,
        PdfExportOptions? document,
        bool statisticsAvailable,
        bool statisticsPending)
    {
        // Columns flagged as missing values are left out of the variable count.
        var variables = context.Columns.Count(column => !column.GetIsFlaggedMissingValues(context.MetadataContext));
        // When the frame reports no languages, a single "en" entry is used, so the list is never
        // empty.
        var languages = context.Frame.GetLanguages(context.MetadataContext) is { Count: > 0 } tags
            ? tags : (IReadOnlyList<string>)["en"];
        var isTabular = format is DataDictionaryFormat.Csv or DataDictionaryFormat.Excel;
        // CSV output is described by the files a CSV tabular export would write; every other
        // format writes just the given file name.
        var targets = format == DataDictionaryFormat.Csv
            ? ExportDataDictionaryAsTabular.TargetFiles(targetFileName, TabularFormat.Csv)
            : [targetFileName];
        // Statistics flags are reported only for CSV or Excel, whatever the caller passes. The
        // logo counts only when its path is non-empty and the file exists when this runs.
        return new(
            variables,
            context.ValueLabels.Count,
            languages,
            isTabular && statisticsAvailable,
            isTabular && statisticsPending,
            document?.Style,
            document?.PaperSize,
            document?.OrganizationName,
            document?.LogoPath is { Length: > 0 } logo && File.Exists(logo),
            targets);
    }
}
