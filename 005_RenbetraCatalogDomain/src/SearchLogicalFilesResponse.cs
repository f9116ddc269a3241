/*
 * Carries one page of logical-file search results: the hits, a found count, paging offset and page
 * size, and facets.
 */
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Catalog.Domain;

public sealed record SearchLogicalFilesResponse
{
    public required List<LogicalFileDto> Hits { get; init; } = new();
    public int Found { get; init; }
    public int Offset { get; init; }
    public int PerPage { get; init; }
    public List<SearchMetadataEntityFacet> Facets { get; init; } = new();
}
