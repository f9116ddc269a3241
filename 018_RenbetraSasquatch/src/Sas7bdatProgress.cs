/*
 * Holds one progress snapshot: phase, pass, and processed against total pages, rows and bytes.
 */
namespace Renbetra.Sasquatch;

public readonly record struct Sas7bdatProgress(
    Sas7bdatProgressPhase Phase,
    int PassNumber,
    int PassCount,
    long PagesProcessed,
    long TotalPages,
    long RowsProcessed,
    long TotalRows,
    long BytesProcessed,
    long TotalBytes);
