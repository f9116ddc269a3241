using System.Linq;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// One progress report from packaging: where it is, and what it is working on.
/// </summary>
public sealed record PackageProgress(
    int FilesDone,
    int FilesTotal,
    string Label,
    string RelativePath,
    long Completed,
    long Total,
    bool FileDone = false);

/// <summary>
/// What packaging writes: everything on disk and where it is.
/// </summary>
/// <param name="RootPath">The folder packaged.</param>
/// <param name="Files">Every file written.</param>
/// <param name="ZipFile">The archive, when built; otherwise <c>null</c>.</param>
/// <param name="LeftOut">Parts not included.</param>
public sealed record PackageResult(
    string RootPath,
    IReadOnlyList<DatasetExportFile> Files,
    DatasetExportFile? ZipFile,
    IReadOnlyList<PackagePart> LeftOut)
{
    /// <summary>
    /// Sums only the entries in Files, so the archive's length counts only if Files also lists it.
    /// The sum is recomputed on each read and is zero when nothing was written.
    /// </summary>
    public long TotalBytes => Files.Sum(f => f.Length);
}
