/*
 * Positional immutable record carrying the ids, job key and processing snapshot of an accepted
 * replacement.
 */
namespace Renbetra.Catalog.Domain;

public sealed record FixityReplacementAccepted(
    Guid RecordId,
    Guid LogicalFileId,
    Guid PhysicalFileId,
    OrgJobKey Job,
    FileProcessingSnapshot Processing);
