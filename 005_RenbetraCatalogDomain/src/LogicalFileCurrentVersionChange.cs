/*
 * Change of a logical file's current physical file, with the prior one in PreviousPhysicalFileId;
 * either id may be null.
 */
namespace Renbetra.Catalog.Domain;

public sealed class LogicalFileCurrentVersionChange
{
    public long Revision { get; init; }

    public required Guid LogicalFileId { get; init; }

    public Guid? PhysicalFileId { get; init; }

    public Guid? PreviousPhysicalFileId { get; init; }

    public required string FileName { get; init; }

    public bool IsReady { get; init; }
}
