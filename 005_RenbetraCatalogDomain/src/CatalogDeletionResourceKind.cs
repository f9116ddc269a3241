/*
 * Declares seventeen deletion resource kinds: ten item kinds, then seven "References" kinds.
 * Values run 0 to 16 in declaration order.
 */
namespace Renbetra.Catalog.Domain;

public enum CatalogDeletionResourceKind
{
    PhysicalFile,
    LogicalFile,
    MetadataEntity,
    DataFrame,
    Snapshot,
    GenerationRequest,
    Journal,
    CatalogRecord,
    ParquetCache,
    ExclusiveMetadataCandidate,
    RecordReferences,
    MetadataReferences,
    LogicalReferences,
    PhysicalReferences,
    JournalReferences,
    FrameReferences,
    GenerationReferences
}
