namespace Renbetra.Data.Metadata.ProfileEditing;

/// <summary>
/// Severity level for a profile validation issue.
/// </summary>
public enum ProfileIssueSeverity
{
    /// <summary>
    /// A warning that may need review but does not prevent use.
    /// </summary>
    Warning,

    /// <summary>
    /// A problem that prevents assignment, save, or deletion.
    /// </summary>
    Blocking
}
