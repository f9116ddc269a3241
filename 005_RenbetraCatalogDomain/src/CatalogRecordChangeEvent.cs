/*
 * Carries one change to a catalog record. Kind, OrganizationId, CatalogRecordId and ChangedAt must
 * be set at creation; every other member is nullable and left null unless the change fills it. No
 * member can be reassigned after construction, since all are init-only.
 */
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Catalog.Domain;

public sealed class CatalogRecordChangeEvent
{
    public CatalogDeletionStatusDto? Deletion { get; init; }

    public CurationChangeDescriptor? CurationChange { get; init; }

    public long? CurationRevision { get; init; }

    public required CatalogRecordChangeKind Kind { get; init; }

    public required Guid OrganizationId { get; init; }

    public required Guid CatalogRecordId { get; init; }

    public required DateTime ChangedAt { get; init; }

    public Guid? ChangedByUserId { get; init; }

    public Guid? EntityId { get; init; }

    public DateTime? EntityUpdatedAt { get; init; }

    public long? EntityVersion { get; init; }

    public EntityResponse? Entity { get; init; }

    public EntityProperty? Property { get; init; }

    /// <summary>
    /// The list itself stays mutable even though the property is init-only, so its contents can
    /// still change.
    /// </summary>
    public List<string>? RemovedPredicates { get; init; }

    public PhysicalFileDto? PhysicalFile { get; init; }

    public LogicalFileAttachmentChange? LogicalFileAttachment { get; init; }

    public FileProcessingStatusChange? FileProcessingStatus { get; init; }

    public RecordStatusChange? RecordStatus { get; init; }

    public LogicalFileCurrentVersionChange? CurrentVersion { get; init; }

    public GeneratedFileChange? GeneratedFile { get; init; }
}
