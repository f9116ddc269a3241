/*
 * Change to one export job for an entity in a given format; both file ids are optional and may be
 * null.
 */
namespace Renbetra.Catalog.Domain;

public sealed class GeneratedFileChange
{
    public long Revision { get; init; }

    public required Guid JobId { get; init; }

    public required Guid EntityId { get; init; }

    public required string FormatKey { get; init; }

    /// <summary>
    /// Not required, so if unset it holds the enum's zero value.
    /// </summary>
    public EntityExportStatus Status { get; init; }

    public Guid? LogicalFileId { get; init; }

    public Guid? PhysicalFileId { get; init; }
}
