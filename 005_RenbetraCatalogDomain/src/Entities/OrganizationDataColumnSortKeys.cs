namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Sort keys valid on the organization-wide data-column search.
/// </summary>
public static class OrganizationDataColumnSortKeys
{
    /// <summary>Relevance against the query (the default).</summary>
    public const string Relevance = "relevance";

    /// <summary>
    /// Reuses the dataset-level key so that both search endpoints accept the same string.
    /// </summary>
    public const string Name = DataColumnSortKeys.Name;

    public const string MostMissing = DataColumnSortKeys.MostMissing;
}
