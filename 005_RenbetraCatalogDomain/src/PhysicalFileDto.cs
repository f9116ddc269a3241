using JetBrains.Annotations;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// The on-the-wire (and queued) shape of a <see cref="PhysicalFile"/> - every
/// stored property. Shared by the upload-completion notification and the
/// deletion-batch queue message, so the two serialize files identically.
/// </summary>
[PublicAPI]
public record PhysicalFileDto
{
    public required Guid Id { get; init; }

    /// <summary>The owning organization.</summary>
    public required Guid OrganizationId { get; init; }

    public required Guid CatalogRecordId { get; init; }

    public required Guid LogicalFileId { get; init; }

    public required string FileName { get; init; }

    public required long Size { get; init; }

    public required DateTime CreatedAt { get; init; }

    /// <summary>
    /// Optional, so a file stored without a content hash still serializes and is read back as null.
    /// </summary>
    public string? ContentMD5 { get; init; }

    /// <summary>
    /// Both deletion fields stay null until the file is queued for deletion or deleted, so a live
    /// file carries neither.
    /// </summary>
    public Guid? DeletionOperationId { get; init; }

    public DateTime? DeletedAt { get; init; }
}
