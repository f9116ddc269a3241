namespace Renbetra.Data.Metadata.ProfileEditing;

/// <summary>
/// Indicates which part of a picklist term matched a search query.
/// </summary>
public enum ProfileTermMatch
{
    /// <summary>Matched the visible label or a designated label-language rendering.</summary>
    Label,

    /// <summary>Matched the stable URI, CURIE, code, or identifier.</summary>
    Identifier,

    /// <summary>Matched the metadata description or definition.</summary>
    Description
}
