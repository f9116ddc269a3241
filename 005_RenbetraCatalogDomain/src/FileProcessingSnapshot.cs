namespace Renbetra.Catalog.Domain;

/// <summary>
/// A consistent view of everything a consumer renders about one processing job.
/// </summary>
/// <remarks>
/// <para>
/// The status API, the ETag and the server-sent event all carry the same
/// snapshot, which is what lets the three consumers stay mutually consistent:
/// a page advanced by events and a freshly loaded page render the same thing
/// for the same revision.
/// </para>
/// <para>
/// A job that remains queued is populated too, so upload progress for a file
/// that has not been picked up yet is not lost.
/// </para>
/// <para>
/// Every property has a default, so a value built before a field existed still
/// maps cleanly through the codecs and the wire.
/// </para>
/// </remarks>
public sealed record FileProcessingSnapshot
{
    /// <summary>
    /// The job this snapshot describes. It is never retired, so an event
    /// recorded against a job that later finished still finds its row to
    /// update.
    /// </summary>
    public Guid JobId { get; init; }

    /// <summary>
    /// The job's last committed cursor position. Unlike
    /// <see cref="Progress"/>'s sequence number, which resets to 1 on every
    /// generation, <b>the revision never moves backwards</b>, so it is a safe
    /// ETag or cache key: a response served off an older generation's
    /// now-superseded cursor position carries a correspondingly older
    /// revision, and is recognisably stale. Not a dedup key for incoming
    /// events on its own -- cross a generation boundary and a report can
    /// carry a smaller revision than one already applied (see
    /// <see cref="Progress"/>).
    /// </summary>
    public long Revision { get; init; }

    /// <summary>
    /// The organization that owns the job, so an event can reach that
    /// organization's subscribers alone.
    /// </summary>
    public Guid OrganizationId { get; init; }

    /// <summary>
    /// The job's <see cref="FileProcessingStatus"/>, as an integer.
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// <c>true</c> while the file is queued behind <see cref="DependsOnJobId"/>
    /// and only becomes claimable once that job completes. Shown as a distinct
    /// state, though storage keeps it as plain <c>Queued</c>.
    /// </summary>
    public bool WaitingToResume { get; init; }

    /// <summary>
    /// <c>true</c> while a worker's liveness lease on the job is unexpired --
    /// ticking forward moment by moment, not incrementing once per discrete
    /// event. A live worker stamps this through a dedicated indexed write,
    /// separate from the event below, and again on every commit. It stays
    /// <c>true</c> across a run stretch in which nothing else meaningful
    /// happens, so a job that is merely slow is never mistaken for a dead one.
    /// </summary>
    public bool IsLive { get; init; }

    /// <summary>
    /// The expiry of the job's liveness lease, when one is held; <c>null</c>
    /// while the job is queued and no worker owns it. Carried so a consumer
    /// can tell how close the lease is to expiring without asking a second
    /// time.
    /// </summary>
    public DateTime? LeaseExpiresAt { get; init; }

    /// <summary>
    /// What the file is doing and how far along it is.
    /// </summary>
    public FileProcessingProgress? Progress { get; init; }
}
