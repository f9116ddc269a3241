namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Deduplicated organization search-scope counts.
/// </summary>
public sealed record SearchScopeCountsResponse
{
    /// <summary>
    /// These counts are deduplicated, so a record matched through several columns counts once.
    /// </summary>
    public int Records { get; init; }

    public int Files { get; init; }

    public int Variables { get; init; }
}
