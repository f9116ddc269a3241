using Renbetra.Data.CommandContracts.Curation;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// One piece of running text extracted from a metadata item: a variable label,
/// value label, summary, or narrative field.
/// </summary>
public sealed record CurationTextField(
    CurationFieldRef Field,
    string IdToken,
    string Location,
    string Text,
    string? Language,
    CurationNavigationTarget NavigationTarget);
