namespace Renbetra.Catalog.Domain.Entities
{
    /// <summary>
    /// A small, fast projection of a catalog record used by semantic search.
    /// Each projection can be turned into sentences suitable for an embedding model,
    /// which gives a small or medium language model enough to ground a question
    /// in actual catalog content.
    /// </summary>
    public sealed record SearchRecordSummary
    {
        /// <summary>The record identifier.</summary>
        public required Guid CatalogRecordId { get; init; }

        /// <summary>What the record is about, whether its Title or its Label.</summary>
        public required string Title { get; init; }

        /// <summary>The shape the record uses, such as "StudyView" or "DatasetView".</summary>
        public required string ShapeUri { get; init; }
    }

    /// <summary>
    /// A semantic representation of one data frame, used alongside the record summary
    /// when search needs to talk about what a record measures.
    /// </summary>
    public sealed record SearchDataFrameSummary
    {
        /// <summary>The frame identifier.</summary>
        public required Guid DataFrameId { get; init; }

        /// <summary>The record the frame describes.</summary>
        public required Guid CatalogRecordId { get; init; }

        /// <summary>What the frame is about.</summary>
        public required string Label { get; init; }
    }
}
