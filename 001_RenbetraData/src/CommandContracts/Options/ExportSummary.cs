namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The data consequences of one export; the metadata panel states what the
/// output will include.
/// </summary>
public sealed record ExportSummary(
    int VariableCount,
    int ValueLabelSetCount,
    IReadOnlyList<string> Languages,
    bool IncludesStatistics,
    bool StatisticsPending,
    DocumentStyle? Style,
    PaperSize? PaperSize,
    string? OrganizationName,
    bool HasLogo,
    IReadOnlyList<string> Files);
