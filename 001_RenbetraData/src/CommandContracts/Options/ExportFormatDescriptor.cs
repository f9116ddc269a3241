namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// One export format <i>as it exists in configuration</i>: its key, kind, display name,
/// the levels it writes at, the inputs it accepts, an optional required profile and how
/// it treats a dataset series.
/// </summary>
public sealed record ExportFormatDescriptor(
    string Key,
    ExportFormatKind Kind,
    string DisplayName,
    ExportLevels Levels,
    ExportInputs Inputs,
    string? RequiredProfileSlug = null,
    ExportSeriesMode SeriesMode = ExportSeriesMode.AsAWhole);
