namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Sort keys valid on the data-column search endpoints (dataset and organization).
/// </summary>
public static class DataColumnSortKeys
{
    /// <summary>The default, and what an empty query forces.</summary>
    public const string FileOrder = "index_asc";

    /// <summary>
    /// Sorts by column name in ascending order.
    /// </summary>
    public const string Name = "name_asc";

    /// <summary>
    /// Sorts by missing-value count with the most missing first.
    /// </summary>
    public const string MostMissing = "missing_desc";
}
