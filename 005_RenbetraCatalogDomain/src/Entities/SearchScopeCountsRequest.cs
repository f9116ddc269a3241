namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Search-scope counts for the active organization, sent as a Query String value.
/// </summary>
public sealed record SearchScopeCountsRequest
{
    /// <summary>
    /// Defaults to "*" so the counts cover the whole organization when no query is given.
    /// </summary>
    public string Query { get; init; } = "*";
}
