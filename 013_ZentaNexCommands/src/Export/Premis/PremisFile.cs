using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Commands.Export.Premis;

/// One dissemination file inventoried on disk; the model builder turns these into PREMIS objects.
public sealed record PremisFile
{
    public required string RelativePath { get; init; }

    public required PremisFileRole Role { get; init; }

    public required PremisFormat Format { get; init; }

    public long? Size { get; init; }

    /// <summary>
    /// Hex digests are optional; each present one can become a fixity entry, and a file with
    /// neither carries no fixity.
    /// </summary>
    public string? Sha256 { get; init; }

    public string? Sha512 { get; init; }

    /// Container part for data files of multi-part lead products; null for main.
    public PackagePart? Part { get; init; }

    /// File write time when known (container entry mtime, sidecar `When`, or owning event).
    public DateTimeOffset? Written { get; init; }

    /// <summary>
    /// Only meaningful for data files; null when the row count was not taken.
    /// </summary>
    public long? RowCount { get; init; }
}
