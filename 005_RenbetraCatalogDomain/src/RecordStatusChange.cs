/*
 * Change of a record's status, with flags for a pending status request and a schedule; Revision
 * defaults to 0.
 */
namespace Renbetra.Catalog.Domain;

public sealed class RecordStatusChange
{
    public long Revision { get; init; }

    public required Guid StatusId { get; init; }

    public required string StatusSlug { get; init; }

    public required string StatusLabel { get; init; }

    public bool HasPendingRequest { get; init; }

    public bool HasSchedule { get; init; }
}
