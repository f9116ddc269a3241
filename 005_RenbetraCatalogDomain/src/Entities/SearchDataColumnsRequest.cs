using System;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Set the search parameters for a data column search.
/// </summary>
public sealed record SearchDataColumnsRequest
{
    /// <summary>
    /// The ID of the DataFrame whose columns are searched.
    /// </summary>
    public required Guid DataFrameId { get; init; }

    /// <summary>
    /// A search query string
    /// </summary>
    public string Query { get; init; } = "*";

    /// <summary>
    /// Number of results to skip for paging
    /// </summary>
    public int Offset { get; init; }

    /// <summary>
    /// Number of results to include in a page.
    /// </summary>
    public int PerPage { get; init; } = 50;

    /// <summary>
    /// The field to sort the results by.
    /// </summary>
    public string? SortBy { get; init; }

    /// <summary>
    /// If set, restrict the results to columns of this measure group.
    /// </summary>
    public MeasureGroup? MeasureGroup { get; init; }

    /// <summary>
    /// If true, search only columns that are marked as flags.
    /// </summary>
    public bool FlagColumnsOnly { get; init; }
}
