using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// Paginated search response for organization-level logical file queries.
/// </summary>
public sealed record SearchOrganizationLogicalFilesResponse
{
	/// <summary>
	/// Flat list of file DTOs for the current page.
	/// </summary>
	public required List<LogicalFileDto> Hits { get; init; } = [];

	/// <summary>
	/// Files grouped by parent record. Populated when GroupByRecord is true.
	/// </summary>
	public List<LogicalFileRecordGroup> Groups { get; init; } = [];

	/// <summary>
	/// Total number of matching files (Solr numFound).
	/// </summary>
	public int Found { get; init; }

	/// <summary>
	/// When grouped, the number of distinct records in this result set.
	/// </summary>
	public int RecordCount { get; init; }

	/// <summary>
	/// Echoes the request's Offset so a client can compute the next page as Offset plus PerPage,
	/// for example 50 plus 50 gives 100.
	/// </summary>
	public int Offset { get; init; }

	/// <summary>
	/// Echoes the request's page size. Hits may hold fewer entries than this on the last page, so
	/// compare Offset plus Hits.Count with Found to detect the end.
	/// </summary>
	public int PerPage { get; init; }

	/// <summary>
	/// Search-metadata-style facets. Includes metadata_entity_facets when IncludeFacets is true.
	/// </summary>
	public List<SearchMetadataEntityFacet> Facets { get; init; } = [];

	/// <summary>
	/// Record-level metadata from the metadata_entity index, keyed by entity ID.
	/// Contains Title, Identifier, SingleCell for each referenced parent record.
	/// </summary>
	public Dictionary<Guid, SearchRecordSummary> Records { get; init; } = [];

	/// <summary>
	/// Parent entity labels resolved from the catalog_records table for facets and group metadata.
	/// </summary>
	public Dictionary<Guid, string> ParentEntityLabels { get; init; } = [];
}
