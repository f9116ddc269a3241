namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// The state of the dataset file currently being opened, so the UI can show that the app is still working on
/// it rather than that it has frozen.
/// </summary>
public sealed class FileOpeningStatus
{
    /// <summary>The name of the file being opened.</summary>
    public required string FileName { get; init; }

    /// <summary>The size of the file in bytes, if it could be read.</summary>
    public long? FileSizeBytes { get; init; }

    /// <summary>What is happening now.</summary>
    public FileOpeningPhase Phase { get; set; }

    /// <summary>Extra detail about the current phase, if any.</summary>
    public string? Detail { get; set; }

    /// <summary>Bytes copied so far, while the connection is being prepared.</summary>
    public long Completed { get; set; }

    /// <summary>Bytes to copy in all, while the connection is being prepared.</summary>
    public long Total { get; set; }
}
