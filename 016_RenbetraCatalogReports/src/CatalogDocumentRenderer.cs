using System.Collections.Concurrent;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Catalog.Reports.DocumentGeneration;
using Renbetra.Catalog.Reports.Themes;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.Catalog.Reports;

/// <summary>
/// Writes the data dictionary of a data frame to <see cref="MetadataExportOptions.TargetFileName"/>,
/// typeset in the options' style and compiled by Typst as PDF or HTML.
/// </summary>
public static class CatalogDocumentRenderer
{
    public static Task GeneratePdfAsync(DataFrameContext context, PdfExportOptions options,
        CancellationToken cancellationToken, ConcurrentDictionary<string, SummaryStatistics>? columnStatistics = null) =>
        GenerateAsync(context, options, false, cancellationToken, columnStatistics);

    public static Task GenerateHtmlAsync(DataFrameContext context, PdfExportOptions options,
        CancellationToken cancellationToken, ConcurrentDictionary<string, SummaryStatistics>? columnStatistics = null) =>
        GenerateAsync(context, options, true, cancellationToken, columnStatistics);

    private static Task GenerateAsync(DataFrameContext context, PdfExportOptions options, bool isHtml,
        CancellationToken cancellationToken, ConcurrentDictionary<string, SummaryStatistics>? columnStatistics)
    {
        // Statistics the caller computed are keyed by column name; without them each column's own
        // stored summary is used.
        var source = DataDictionaryRenderer.Build(context, DocumentTheme.For(options.Style), options,
            columnStatistics ?? new ConcurrentDictionary<string, SummaryStatistics>());
        return TypstRunner.RunTypstAsync(source, cancellationToken, options.TargetFileName, isHtml,
            TypstRunner.BundledFontPath);
    }
}
