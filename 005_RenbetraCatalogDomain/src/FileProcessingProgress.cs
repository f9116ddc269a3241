namespace Renbetra.Catalog.Domain;

/// <summary>
/// A point-in-time progress report for the latest attempt of a job.
/// </summary>
/// <remarks>
/// <para>
/// Every count is nullable because no reliable total is knowable ahead of time:
/// a SAV file can be upgraded to multiple frames at once, a fixed-width store
/// declares its column count, and an archive yields its entries only once it
/// has been listed. Consumers show a determinate percentage only when both the
/// processed and total counts are known, and otherwise show the stage and
/// elapsed time alone.
/// </para>
/// <para>
/// A new attempt's report replaces the previous attempt's wholesale, so the
/// counts of one attempt never mix with the counts of another.
/// </para>
/// </remarks>
public sealed record FileProcessingProgress
{
    // ---- Snapshot ----

    /// <summary>
    /// An attempt number. It increases by exactly one each time a reclaimed job
    /// is claimed back for work on the same file.
    /// </summary>
    public int Generation { get; init; }

    /// <summary>
    /// A consumer's dedup key. It increases monotonically and accompanies every
    /// report of this snapshot, so a streaming consumer can drop an event it has
    /// already shown. Two different snapshots always carry different sequence
    /// numbers, so a number from an earlier attempt never masks a later one.
    /// </summary>
    public long Sequence { get; init; }

    // ---- Progress ----

    public FileProcessingStage Stage { get; init; }

    // -- Columns of the current frame --

    public int? FrameIndex { get; init; }
    /// <summary>
    /// The count of columns of the current frame fully processed so far, null while no frame is
    /// under way. Together with TotalColumns it gives a determinate percentage only when both are
    /// known; with 3 of 12 columns done, a consumer shows 25 percent. Because FrameIndex names the
    /// frame these columns belong to, a move to the next frame restarts the count rather than
    /// adding to it, so this value can fall between two reports of the same attempt.
    /// </summary>
    public int? ProcessedColumns { get; init; }

    /// <summary>
    /// The column total of the current frame, known from its metadata when
    /// processing of the frame begins. <c>null</c> while unknown.
    /// </summary>
    public int? TotalColumns { get; init; }

    // -- Whole-archive entities --

    /// <summary>
    /// Entities fully sent to Parquet. Counted per column for a columnar
    /// target; counted per row, across all record types, for a row-oriented
    /// one such as Fixed-Width.
    /// </summary>
    public int? ProcessedEntities { get; init; }

    /// <summary>
    /// The entity total, known once the upload has been listed up front.
    /// <c>null</c> while the listing is still streaming.
    /// </summary>
    public int? TotalEntities { get; init; }

    // -- Upload --

    /// <summary>
    /// Bytes sent to storage for the file. Unlike the other counts this one
    /// only ever grows, and it is the single signal that keeps a slow upload of
    /// a large file demonstrably alive: bytes flow to storage from the very
    /// first chunk, so the byte count advances long before any column is
    /// finished.
    /// </summary>
    public long? UploadedBytes { get; init; }

    /// <summary>
    /// The file's declared size, known as soon as the upload begins.
    /// </summary>
    public long? TotalUploadBytes { get; init; }

    /// <summary>
    /// When the report was produced.
    /// </summary>
    public DateTime UpdatedAt { get; init; }
}
