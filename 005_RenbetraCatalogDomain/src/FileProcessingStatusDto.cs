namespace Renbetra.Catalog.Domain;

/// <summary>
/// A physical file's processing lifecycle status plus its live progress
/// snapshot -- the wire shape of the status API, the ETag and the SSE event
/// alike, so the three stay mutually consistent.
/// </summary>
public sealed record FileProcessingStatusDto
{
    // ---- ids ----

    public required Guid PhysicalFileId { get; init; }

    /// <summary>
    /// The logical file this physical file belongs to, carried alongside the physical id so a
    /// consumer can route a change to the right logical entry.
    /// </summary>
    public required Guid LogicalFileId { get; init; }

    /// <summary>
    /// The name shown to the user; required, so every row can be labelled even before any job
    /// exists.
    /// </summary>
    public required string FileName { get; init; }

    // ---- status ----

    public required FileProcessingStatus Status { get; init; }

    /// <summary>
    /// Only meaningful once the status is a failure; null otherwise, and also null when no reason
    /// was recorded.
    /// </summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// Live progress for the physical file's current job, or <c>null</c> when
    /// no job exists (or the job record was not readable).
    /// </summary>
    public FileProcessingSnapshot? Processing { get; init; }

    // ---- lifecycle ----

    /// <summary>
    /// The physical file's last committed job-progress cursor move -- the
    /// canonical per-file monotonic counter (never decreases). Doubles as the
    /// status ETag and the SSE <c>lastEventId</c>; see
    /// <see cref="FileProcessingStatusChange.Revision"/>.
    /// </summary>
    public long Revision { get; init; }

    /// <summary>
    /// <c>true</c> while the physical file's current job is still expected to
    /// run -- <see cref="FileProcessingStatus.Queued"/> right behind a
    /// still-pending conversion job -- so a transition from here to
    /// <c>Completed</c>/<c>Errored</c> is a real, future event worth waiting
    /// on. <see cref="Domain.WaitForFileProcessingTerminalCommand"/> reads
    /// this to tell apart a terminal row that is final from one <i>currently</i>
    /// terminal but still about to supersede itself, closing the gap in which
    /// a waiter otherwise reports success on a transient, pre-conversion
    /// terminal state.
    /// </summary>
    public bool ConversionExpected { get; init; }

    /// <summary>
    /// When the file entered the queue; the timing fields below are null until the matching
    /// transition happens.
    /// </summary>
    public DateTime QueuedAt { get; init; }

    /// <summary>
    /// Null while the file is still queued and no worker has started it.
    /// </summary>
    public DateTime? StartedAt { get; init; }

    /// <summary>
    /// Null until the file reaches a terminal status.
    /// </summary>
    public DateTime? CompletedAt { get; init; }

    /// <summary>
    /// Copies only the fields an event carries, leaving out the file name, the conversion flag and
    /// the timestamps. Revision is copied unchanged, so a change and the status row it came from
    /// share one ETag and lastEventId.
    /// </summary>
    public FileProcessingStatusChange ToChange() => new()
    {
        Revision = Revision,
        PhysicalFileId = PhysicalFileId,
        LogicalFileId = LogicalFileId,
        Status = Status,
        FailureReason = FailureReason,
        Processing = Processing
    };
}

/// <summary>
/// One page of <see cref="FileProcessingStatusDto"/> rows plus whether the
/// server returned fewer rows than asked for because it hit a result cap.
/// </summary>
public sealed record FileProcessingStatusPage
{
    /// <summary>
    /// An empty page is an empty list rather than null, so a caller can enumerate Items without a
    /// null check.
    /// </summary>
    public required List<FileProcessingStatusDto> Items { get; init; } = [];

    /// <summary>
    /// <c>true</c> when the server cut the result off at its own cap rather
    /// than running out of rows -- the caller should treat these
    /// <see cref="Items"/> as a window, not the full set.
    /// </summary>
    public bool Truncated { get; init; }
}
