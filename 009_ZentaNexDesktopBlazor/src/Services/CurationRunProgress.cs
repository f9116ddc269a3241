using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// One event from the live log of a curation run. <see cref="Offset"/> is how far into the
/// run it falls.
/// </summary>
public sealed record CurationRunActivity(
    TimeSpan Offset,
    CurationRunActivityKind Kind,
    string CheckName,
    string Text,
    TimeSpan? Duration = null,
    CurationCheckSeverity? Severity = null,
    int FindingCount = 0);

/// <summary>One of the most recent findings, with its severity.</summary>
public sealed record CurationRecentFinding(CurationFinding Finding, CurationCheckSeverity Severity);
