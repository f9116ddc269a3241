namespace Renbetra.Catalog.Domain;

/// <summary>
/// Represents the processing status of a file version.
/// </summary>
public enum FileProcessingStatus
{
    /// <summary>
    /// No processing information available or not applicable.
    /// </summary>
    None = 0,

    /// <summary>
    /// Processing is currently in progress.
    /// </summary>
    InProgress = 1,

    /// <summary>
    /// Processing completed successfully.
    /// </summary>
    Completed = 2,

    /// <summary>
    /// Processing failed with errors.
    /// </summary>
    Failed = 3,

    /// <summary>
    /// Processing is queued and waiting to be processed.
    /// </summary>
    Queued = 4
}
