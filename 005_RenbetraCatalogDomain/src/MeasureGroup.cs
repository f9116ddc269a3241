namespace Renbetra.Catalog.Domain;

/// <summary>
/// Filter group by data type.
/// </summary>
public enum MeasureGroup
{
    /// <summary>
    /// Coarse filter buckets used by the organization column search.
    /// </summary>
    Numeric,
    Categorical,
    Date,
    Text,
}
