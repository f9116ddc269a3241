using System.ComponentModel.DataAnnotations;

namespace Renbetra.Catalog.Domain.Entities
{
    public sealed record SearchMetadataEntitiesRequest
    {
        /// <summary>
        /// The default "*" matches every entity when no query text is given.
        /// </summary>
        [StringLength(1024)]
        public string Query { get; init; } = "*";


        /// <summary>
        /// Page is capped at 100, so a caller can reach at most 100 * PerPage hits; with the
        /// default of 20 that is 2000.
        /// </summary>
        [Range(1, 100)]
        public int Page { get; init; } = 1;


        /// <summary>
        /// Zero is allowed, which can return facets and counts without any hits.
        /// </summary>
        [Range(0, 100)]
        public int PerPage { get; init; } = 20;


        /// <summary>
        /// An empty list applies no shape filter, and the same holds for FacetBy.
        /// </summary>
        public List<string> ShapeUris { get; init; } = new();


        public List<string> FacetBy { get; init; } = new();


        [StringLength(255)]
        public string? SortBy { get; init; }


        /// <summary>
        /// The default "any" means no time-window filter is applied, and ModifiedWithin works the
        /// same way.
        /// </summary>
        public string CreatedWithin { get; init; } = "any";


        public string ModifiedWithin { get; init; } = "any";


        public bool ExcludeVirtualDataFrames { get; init; }


        /// <summary>
        /// Restricts results to catalog-level metadata entities only (entities that have
        /// a DataFrameCollectiveEntity navigation row joined to this entity). Default
        /// false so callers that don't opt in preserve existing search behavior,
        /// including DataFrames.Members of any type. UI surfaces
        /// (catalog listing, schema-driven dashboard, dashboard cards) should set this
        /// to true so column EntityProperties — which also receive IndexingDate on
        /// every save via DataFrameMessageProcessor — don't pollute the result list.
        /// </summary>
        public bool CatalogLevelOnly { get; init; }


        /// <summary>
        /// When non-empty, restricts results to entities whose Id is in this set.
        /// Combined with other filters. Used by bot extraction passes
        /// that already know which entity IDs they care about (e.g. classify, annotate)
        /// and need to fetch just those candidates rather than the global catalog.
        /// Empty list means "no ID restriction"; populated list means
        /// "only entities in this set".
        /// </summary>
        public List<string> EntityIds { get; init; } = new();


        /// <summary>
        /// When set, restricts results to entities whose DataFrames list
        /// contains this DataFrame ID. Indexed as a filterable string collection,
        /// so the filter is an O(log N) lookup against the collective MDR index.
        /// Used by bot extraction passes (classify, annotate) to batch
        /// works across the children of a dataset.
        /// </summary>
        public Guid? DataFrameId { get; init; }


        public MeasureGroup? MeasureGroup { get; init; }
    }


    /// <summary>
    /// Found is the number of matches and OutOf is the size of the searched set, so paging should
    /// be computed from Found.
    /// </summary>
    public sealed record SearchMetadataEntitiesResponse
    {
        public required List<SearchMetadataEntityHit> Hits { get; init; } = new();

        public required List<SearchMetadataEntityFacet> Facets { get; init; } = new();

        public int Found { get; init; }

        public int OutOf { get; init; }

        /// <summary>
        /// Echoes the page that was actually served.
        /// </summary>
        public int Page { get; init; }

        public int SearchTimeMs { get; init; }
    }
}
