/*
 * Declares fourteen change kinds, numbered from 0 in declaration order, so inserting or reordering
 * members shifts any stored numeric value.
 */
namespace Renbetra.Catalog.Domain;

public enum CatalogRecordChangeKind
{
    EntityCreated,
    EntityPropertyUpserted,
    EntityPropertiesRemoved,
    PhysicalFileCreated,
    LogicalFileAttachmentAdded,
    LogicalFileAttachmentRemoved,
    FileProcessingStatusChanged,
    RecordStatusChanged,
    CurationStateChanged,
    CatalogContentDeleting,
    CatalogContentDeleted,
    CatalogDeletionQueued,
    LogicalFileCurrentVersionChanged,
    GeneratedFileChanged
}
