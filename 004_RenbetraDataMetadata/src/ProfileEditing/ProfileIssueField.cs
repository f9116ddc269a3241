namespace Renbetra.Data.Metadata.ProfileEditing;

/// <summary>
/// Field or area where a profile issue was detected.
/// </summary>
public enum ProfileIssueField
{
    /// <summary>
    /// Matches the name given in the software library for uniqueness purposes.
    /// </summary>
    Slug,

    /// <summary>
    /// The display name/label of the profile or shape.
    /// </summary>
    ProfileLabel,

    /// <summary>
    /// Identifier of a profile property.
    /// </summary>
    PropertyId,

    /// <summary>
    /// Label/display name of a profile property.
    /// </summary>
    PropertyLabel,

    /// <summary>
    /// Backing vocabulary terms used by this property.
    /// </summary>
    PicklistValues
}
