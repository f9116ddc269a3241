// Out of the build: CurationFix.cs holds the CurationFix base that the callers use.
namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// A suggested change that resolves a finding. Carries no authority: the
/// user interface puts a queued fix before the user, who may edit its
/// replacement text before anything is applied.
/// </summary>
public abstract record CurationFix
{
    /// <summary>Gets the finding the fix resolves.</summary>
    public required string FindingId { get; init; }
}

