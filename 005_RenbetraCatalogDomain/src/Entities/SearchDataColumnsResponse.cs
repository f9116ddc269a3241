using System.Collections.Generic;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// A response for a search operation.
/// </summary>
public sealed record SearchDataColumnsResponse
{
    /// <summary>
    /// The list of search results.
    /// </summary>
    public required List<DataColumnSummary> Hits { get; init; } = [];

    /// <summary>
    /// The total number of items found in the search.
    /// </summary>
    public int Found { get; init; }

    /// <summary>
    /// Counts by column group type.
    /// </summary>
    public required Dictionary<string, int> GroupCounts { get; init; } = [];
}
