namespace Renbetra.Sasquatch;

/// <summary>
/// Reports incremental SAS writer progress.
/// </summary>
/// <param name="Phase">The active writing phase.</param>
/// <param name="RowsCompleted">The number of rows completed.</param>
/// <param name="BytesWritten">The number of bytes written.</param>
/// <param name="IsComplete">Represents whether the operation is complete.</param>
public sealed record SasWriterProgress(SasWriterPhase Phase, long RowsCompleted, long BytesWritten, bool IsComplete);
