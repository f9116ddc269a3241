namespace Renbetra.Catalog.Domain;

/// <summary>
/// Geographic role of a column, derived from its validation rule.
/// </summary>
public enum GeographicRole
{
    /// <summary>
    /// Derived from a column's validation rule, never set directly.
    /// </summary>
    Latitude,
    Longitude,
    Feature
}
