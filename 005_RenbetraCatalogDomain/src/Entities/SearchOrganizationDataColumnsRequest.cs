namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Organization-wide search over data columns for the user's active organization.
/// </summary>
public sealed record SearchOrganizationDataColumnsRequest
{
    /// <summary>
    /// Defaults to "*", which matches every column when no query text is given.
    /// </summary>
    public string Query { get; init; } = "*";

    public int Page { get; init; } = 1;

    /// <summary>
    /// Page size; the default of 50 applies when the caller sends none.
    /// </summary>
    public int PerPage { get; init; } = 50;

    public string? SortBy { get; init; }

    public MeasureGroup? MeasureGroup { get; init; }
}
