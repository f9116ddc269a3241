namespace Renbetra.Catalog.Domain;

/// <summary>
/// Request for searching logical files with organization-level filtering,
/// faceting, and record-based grouping.
/// </summary>
public sealed record SearchLogicalFilesRequest
{
	/// <summary>
	/// Defaults to "*", which reads as a match-all query, so a request that sets no text returns
	/// every file that passes the other filters.
	/// </summary>
	public string Query { get; init; } = "*";

	/// <summary>
	/// Zero-based count of files to skip before the page starts, so with PerPage 50, an Offset of
	/// 100 returns the third page.
	/// </summary>
	public int Offset { get; init; }

	/// <summary>
	/// Page size in files. The default of 50 applies only when the caller sets nothing; no bound is
	/// enforced on this record, so zero or negative values reach whatever consumes the request.
	/// </summary>
	public int PerPage { get; init; } = 50;

	/// <summary>
	/// Null leaves the ordering unset here; the accepted sort names are not constrained by this
	/// record.
	/// </summary>
	public string? SortBy { get; init; }

	/// <summary>
	/// Filter to files belonging to a specific data or metadata entity.
	/// </summary>
	public Guid? ParentEntityId { get; init; }

	/// <summary>
	/// Filter to files that are or are not referenced by any parent entity.
	/// </summary>
	public bool? IsAttached { get; init; }

	/// <summary>
	/// Filter to files that are or are not virtual data frames.
	/// </summary>
	public bool? IsVirtualDataFrame { get; init; }

	/// <summary>
	/// Filter to files that do or do not have an active data frame.
	/// </summary>
	public bool? HasDataFrame { get; init; }

	/// <summary>
	/// Filter to files that are or are not generated output.
	/// </summary>
	public bool? IsGeneratedOutput { get; init; }

	/// <summary>
	/// Filter to a single file extension (e.g., ".csv").
	/// </summary>
	public string? FileExtension { get; init; }

	/// <summary>
	/// Filter to files that have any of these extensions. Overrides <see cref="FileExtension"/> when non-empty.
	/// </summary>
	public List<string> FileExtensions { get; init; } = [];

	/// <summary>
	/// Filter to files owned by any of these catalog records. Overrides <see cref="ParentEntityId"/> when non-empty.
	/// Used for system/group views where the set of child entity IDs is determined by an OData filter.
	/// </summary>
	public List<Guid> ParentEntityIds { get; init; } = [];

	/// <summary>
	/// When true, the response includes files in Solr that don't match the ListingAvailability filter.
	/// The response HTTP status is set to 206 to indicate partial content.
	/// </summary>
	public bool IncludeUnassociated { get; init; }

	/// <summary>
	/// Filter to files created within a time period. Values: "any", "last_hour", "last_day", "last_week", "last_month", "last_year".
	/// </summary>
	public string CreatedWithin { get; init; } = "any";

	/// <summary>
	/// Include a metadata_entity_facets facet containing parent entity counts for the current page's files.
	/// </summary>
	public bool IncludeFacets { get; init; }

	/// <summary>
	/// Filter by identifier field (case-insensitive substring match).
	/// </summary>
	public string? FileName { get; init; }

	/// <summary>
	/// When true, only return files not attached to any parent entity.
	/// </summary>
	public bool? WithoutParentEntity { get; init; }

	/// <summary>
	/// When present, only include files that belong to a collection schema with one of these URNs.
	/// </summary>
	public List<string> RecordShapeUris { get; init; } = [];

	/// <summary>
	/// When true, group results by parent record. Each record gets a BestFile and additional members.
	/// </summary>
	public bool GroupByRecord { get; init; }

	/// <summary>
	/// Maximum number of group files to return per parent record (best file + samples).
	/// Non-failed sibling files are preserved even when they exceed the sample limit.
	/// </summary>
	public int GroupLimit { get; init; } = 3;
}
