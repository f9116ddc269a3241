using JetBrains.Annotations;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// One change order in the organization job event stream - a minimal
/// notification that is not itself the record. A subscriber confirms the
/// change and reads the record it leads to, so the order stays small.
/// </summary>
[PublicAPI]
public sealed record OrgJobChange
{
    /// <summary>
    /// Identifies the organization whose change stream this order was
    /// published to.
    /// </summary>
    public required Guid OrganizationId { get; init; }

    /// <summary>The job the change is about.</summary>
    public required OrgJobKey Key { get; init; }

    /// <summary>What happened to the job.</summary>
    public required OrgJobChangeKind Kind { get; init; }

    /// <summary>
    /// The job's processing snapshot - left unset when the change carries no
    /// snapshot.
    /// </summary>
    public FileProcessingSnapshot? Processing { get; init; }

    /// <summary>
    /// Progress of a per-organization search reindex - left unset when the
    /// change carries no reindex progress.
    /// </summary>
    public SearchReindexProgress? SearchReindex { get; init; }
}

/// <summary>
/// One organization's progress through a search reindex: the entities
/// processed so far, the estimate of the total to process, when it last
/// advanced, and whether it has finished.
/// </summary>
[PublicAPI]
public sealed record SearchReindexProgress
{
    /// <summary>The identifier of the reindex job.</summary>
    public required Guid JobId { get; init; }

    /// <summary>The entities the reindex has processed so far.</summary>
    public long ProcessedEntities { get; init; }

    /// <summary>
    /// The estimate of the total entities the reindex processes. Not exact -
    /// it can trail or lead <see cref="ProcessedEntities"/>, so a consumer
    /// must not express it as a percentage without clamping.
    /// </summary>
    public long EstimatedTotalEntities { get; init; }

    /// <summary>When the progress last advanced.</summary>
    public DateTime UpdatedAt { get; init; }

    /// <summary>True when the reindex has finished reindexing the organization.</summary>
    public bool Completed { get; init; }
}
