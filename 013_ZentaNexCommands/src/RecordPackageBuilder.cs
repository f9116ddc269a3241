using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands;

/// <summary>
/// One data file inside a record package: the file's SDTL <c>Stem</c>, its resolved
/// <see cref="DataFrameContext"/> (for the preview / summary document), and a streaming
/// fetch of its decoded table as CSV.
/// </summary>
public sealed class PackageDataFile
{
    /// <summary>SDTL stem; the record-document section heading and file-name stem.</summary>
    public required string Stem { get; init; }

    /// <summary>The resolved dataframe entity (path, format, variables, size).</summary>
    public required Renbetra.Data.Metadata.Model.DataFrameEntity Frame { get; init; }

    /// <summary>Resolved context; <see cref="DataFrameContext.DataSource"/> present for
    /// loadable tabular data, so the preview / summary / profile are computed.</summary>
    public required DataFrameContext Context { get; init; }

    /// <summary>
    /// Streams the decoded, header-with-labels CSV to a fresh temp file and returns its path
    /// (caller deletes).
    /// </summary>
    public required Func<string, CancellationToken, Task<string>> FetchAsync { get; init; }
}

/// <summary>One non-data original kept in the package (SPSS/Stata syntax, codebook, R script, etc.).</summary>
public sealed class PackageOriginalFile
{
    /// <summary>Package-relative name to store the copy as (already unique; stem + original extension).</summary>
    public required string Name { get; init; }

    /// <summary>The original's SHA-256 as carried by its <c>FileAttachment</c>, for the optional <c>#sha256=</c> fragment.
    /// Null when the original is not a managed file (URL attachment).</summary>
    public string Sha256 { get; init; }

    /// <summary>True when the original is a data input (SDTL References <c>DataFile</c>), not a tracking/attached
    /// extra. Drives the manifest's <c>kind: data</c>: a <c>data</c>-kind original gets no content entry and is
    /// recorded with its SDTL <c>References</c> under a data file (e.g. a <c>.rda</c> become a <c>.csv</c>),
    /// rather than being copied alongside the converted tables as if it were one.</summary>
    public bool IsDataSource { get; init; }

    /// <summary>Writes the original's bytes into the archive stream.</summary>
    public required Func<Stream, CancellationToken, Task> CopyToAsync { get; init; }
}

/// <summary>
/// Inputs for building a record package:
/// the rendered record, its data frames with their decoded CSVs, the non-data originals, and
/// the metadata needed to write the manifest and the derived DOCX/PDF renderings.
/// </summary>
public sealed class RecordPackageRequest
{
    /// <summary>Package base name (the user's name, or <c>&lt;record label&gt;_package</c>); the zip is this + <c>.zip</c>.</summary>
    public required string PackageName { get; init; }

    /// <summary>The full record (its dataframes carry files + variables) - the renderer input.</summary>
    public required DataFrameContext Record { get; init; }

    /// <summary>The record's data frames, each with its metadata context ordered first-use-first (sandbox
    /// areas alphabetical after), so the first file is the canonical preview and the order matches the renderers.</summary>
    public IReadOnlyList<PackageDataFile> DataFiles { get; init; } = Array.Empty<PackageDataFile>();

    /// <summary>Originals kept from the record's tracking/attachment rows (stems of <see cref="DataFiles"/> dropped).</summary>
    public IReadOnlyList<PackageOriginalFile> OriginalFiles { get; init; } = Array.Empty<PackageOriginalFile>();

    /// <summary>The shape switches (fold, languages, omit-original, sha fragment...).</summary>
    public required PackageOptions Options { get; init; }

    /// <summary>Document defaults for the derived PDF/DOCX.</summary>
    public required PdfExportOptions DocumentDefaults { get; init; }

    /// <summary>Primary language for the documentation (<c>en</c>/<c>fr</c>).</summary>
    public string Language { get; init; } = "en";
}

/// <summary>Outcome of a package build: the single output zip and what it was assembled from.</summary>
public sealed record RecordPackageResult(string ZipPath, long Length, int FileCount, IReadOnlyList<string> Notes);
