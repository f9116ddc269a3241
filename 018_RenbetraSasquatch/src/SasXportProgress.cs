namespace Renbetra.Sasquatch;

/// <summary>
/// A snapshot of an XPORT operation, reported periodically while the operation runs so a
/// host can show the user that a (possibly very large) file is making progress rather than stalled.
/// </summary>
public readonly record struct SasXportProgress(
    SasXportProgressPhase Phase,
    int PassNumber,
    int PassCount,
    int MemberIndex,
    int MemberCount,
    long RecordsProcessed,
    long TotalRecords,
    long RowsProcessed,
    long TotalRows,
    long BytesProcessed,
    long TotalBytes);
