using System.Collections.Generic;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Organization-wide data-column search response.
/// </summary>
public sealed record SearchOrganizationDataColumnsResponse
{
    /// <summary>
    /// Holds the hits for the requested page only, while Found counts every match.
    /// </summary>
    public required List<DataColumnSummary> Hits { get; init; } = new();

    public int Found { get; init; }

    public int Page { get; init; } = 1;

    public int PerPage { get; init; }

    /// <summary>
    /// Counts records separately from Found, because several hits can share one record.
    /// </summary>
    public int RecordCount { get; init; }

    /// <summary>
    /// Maps each group name to its match count, so a filter chip can show a count before it is
    /// chosen.
    /// </summary>
    public required Dictionary<string, int> GroupCounts { get; init; } = new();

    /// <summary>
    /// Deduplicated record summaries keyed by CatalogRecord Id. Serialized as an
    /// object keyed by the invariant-culture string form of each Guid.
    /// </summary>
    public Dictionary<System.Guid, SearchRecordSummary>? Records { get; init; }

    /// <summary>
    /// Deduplicated Data Frame summaries keyed by DataFrame Id. Serialized as an
    /// object keyed by the invariant-culture string form of each Guid.
    /// </summary>
    public Dictionary<System.Guid, SearchDataFrameSummary>? DataFrames { get; init; }
}
