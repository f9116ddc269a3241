/*
 * Immutable description of one logical file in a catalog record, including its latest physical
 * file and any pending deletion state; the id, organization, catalog record, file name and
 * physical file count must all be set at initialization.
 */
namespace Renbetra.Catalog.Domain;

public sealed record LogicalFileDto
{
    public required Guid Id { get; init; }

    public required Guid OrganizationId { get; init; }

    public required Guid CatalogRecordId { get; init; }

    public required string FileName { get; init; }

    public Guid? ParentEntityId { get; init; }

    public bool IsVirtualDataFrame { get; init; }

    public bool? IsAttached { get; init; }

    public bool HasDataFrame { get; init; }

    public bool IsGeneratedOutput { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public string? Name { get; init; }

    public string? Label { get; init; }

    public string? Description { get; init; }

    public string? Identifier { get; init; }

    /// <summary>
    /// Both lists default to empty rather than null when the initializer leaves them out.
    /// </summary>
    public List<string> ExtraTexts { get; init; } = [];

    public List<string> Keywords { get; init; } = [];

    public string? FileExtension { get; init; }

    public long? FileSize { get; init; }

    /// <summary>
    /// Required count, set separately from LatestPhysicalFile, which may still be null.
    /// </summary>
    public required int PhysicalFileCount { get; init; }

    public PhysicalFileDto? LatestPhysicalFile { get; init; }

    public Guid? PendingDeletionOperationId { get; init; }

    public CatalogDeletionStatus? PendingDeletionStatus { get; init; }
}
