namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// One data file's facts packaging needs: its name, its size on disk, and its rows and
/// variables when they are known (absent otherwise).
/// </summary>
public sealed record PackageDataFileFacts(
    string Name,
    long ParquetBytes,
    long? Rows,
    int? Variables);

/// <summary>
/// One line of the package contents, with its file count and size.
/// </summary>
public sealed record PackageContentLine(
    string Key,
    string Label,
    int FileCount,
    long Bytes,
    bool IsEstimate);
