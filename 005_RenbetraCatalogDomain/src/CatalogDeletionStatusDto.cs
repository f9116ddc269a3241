/*
 * Snapshot of one catalog record deletion: its scope and state, counts of resources found,
 * examined and purged, retry timing and failure text, and a relative StatusUrl built from
 * OrganizationId and Id.
 */
namespace Renbetra.Catalog.Domain;

/// <summary>
/// Parameters after FailureReason have defaults of 0, null or false, so positional construction can
/// leave them out.
/// </summary>
public sealed record CatalogDeletionStatusDto(
    Guid Id,
    Guid OrganizationId,
    Guid CatalogRecordId,
    CatalogDeletionScope Scope,
    CatalogDeletionStatus Status,
    DateTime DeletedAt,
    DateTime? PurgedAt,
    int DiscoveredResources,
    int PurgedResources,
    DateTime? NextAttemptAt,
    string? FailureReason,
    long Revision = 0,
    DateTime? StartedAt = null,
    Guid? BlockingOperationId = null,
    DateTime? CatalogRemovedAt = null,
    int ExaminedResources = 0,
    bool InventoryComplete = false)
{
    public string StatusUrl => $"org/{OrganizationId}/deletions/{Id}";
}
