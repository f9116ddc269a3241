using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// A finding the curator has chosen to leave as it is, with a note and the time it was dismissed.
/// </summary>
public sealed record CurationDismissedFinding(CurationFinding Finding, string Note, DateTimeOffset DismissedAt);
