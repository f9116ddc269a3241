/*
 * Records one logical file attached to another with an AttachmentType; all members except Revision
 * are required.
 */
namespace Renbetra.Catalog.Domain;

public sealed class LogicalFileAttachmentChange
{
    public long Revision { get; init; }

    public required Guid LogicalFileId { get; init; }

    public required Guid AttachedLogicalFileId { get; init; }

    public required CatalogRecordAttachmentType AttachmentType { get; init; }
}
