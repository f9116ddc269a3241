namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// The curation state a study keeps beside its metadata: the finding
/// checks this study has switched off, the findings the user has
/// deliberately accepted, and the study's own dictionary additions. A
/// fresh study has none of them.
/// </summary>
public sealed class CurationFileState
{
    /// <summary>
    /// The format version of the file.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// The checks this study has switched off.
    /// </summary>
    public List<int> DisabledChecks { get; set; } = [];

    /// <summary>The deliberately accepted findings, each with its note.</summary>
    public List<CurationDismissal> Dismissals { get; set; } = [];

    /// <summary>The study's own additions to the spell-check dictionary.</summary>
    public List<string> ProjectDictionary { get; set; } = [];

    /// <summary>Gets a value indicating whether this holds nothing worth persisting.</summary>
    public bool IsEmpty => DisabledChecks.Count == 0 && Dismissals.Count == 0 && ProjectDictionary.Count == 0;
}

/// <summary>One deliberately accepted finding, keyed by its identity.</summary>
public sealed class CurationDismissal
{
    /// <summary>The finding's stable identity.</summary>
    public required string FindingId { get; set; }

    /// <summary>The user's note, or none.</summary>
    public string? Note { get; set; }

    /// <summary>When the finding was accepted.</summary>
    public DateTimeOffset DismissedAt { get; set; }
}
