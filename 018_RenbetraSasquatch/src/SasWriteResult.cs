/*
 * Result records for a SAS dataset write: row count, compression, page count and diagnostics, with
 * an optional missing-value conversion report and catalog write details.
 */
namespace Renbetra.Sasquatch;

public sealed record SasWriteDiagnostic(string Code, string Message, long Occurrences = 1);

public sealed record SasWriteResult(long RowCount, SasCompressionKind Compression, long PageCount,
                                    IReadOnlyList<SasWriteDiagnostic> Diagnostics)
{
    public MissingValueConversionReport? Conversion { get; init; }
    public Sas7bcatWriteResult? Catalog { get; init; }
    public string? CatalogPath { get; init; }
}
