using Renbetra.Data.Export;

namespace ZentaNex.Commands.Export.Premis;

/// <summary>
/// Everything the PREMIS builder needs beyond the inspected fixity: the two surfaces evidence probed, the package's
/// reproducibility metadata, and the source provenance envelope the caller-supplied fixity check collected.
/// </summary>
/// <remarks>
/// When a source was read, the inspected and source digests are one computation — that is what makes the source-bytes
/// event's outcome honest rather than asserted.
/// </remarks>
public sealed record PremisBuildContext
{
    /// <summary>Gets the DOI of the dataset the package captures, or <c>null</c> for an unaddressed boundary entity.</summary>
    public string? Doi { get; init; }

    /// <summary>Gets the dataset page URL, or <c>null</c> for an unaddressed boundary entity.</summary>
    public string? DatasetUrl { get; init; }

    /// <summary>Gets when the inspected digests were computed — the preservation-verification event's datetime — or <c>null</c> when no fixity pass ran.</summary>
    public DateTimeOffset? DigestsComputed { get; init; }

    /// <summary>Gets the source provenance envelope an operator-supplied fixity check collected, or <c>null</c> when the surrogate was inspected directly without one.</summary>
    public SourceEvidence? SourceEvidence { get; init; }

    /// <summary>Gets when the source was read — the source-bytes event's datetime — or <c>null</c> when none was inspected.</summary>
    public DateTimeOffset? SourceRead { get; init; }

    /// <summary>Gets the package name packaging events carry as its identifier candidate.</summary>
    public string? PackageName { get; init; }

    /// <summary>Gets the package shape, carried as an identifier candidate for traceability.</summary>
    public string? PackageShape { get; init; }

    /// <summary>Gets when the package was assembled, which packaging events carry as their start.</summary>
    public DateTimeOffset? PackageStarted { get; init; }

    /// <summary>Gets the source organization attribution.</summary>
    public string? SourceOrganization { get; init; }

    /// <summary>Gets the source file name, for objects and events that must characterize their own bytes.</summary>
    public string? SourceFileName { get; init; }

    /// <summary>Gets the computed source lowercase hex SHA-256 digest, for objects and events that must characterize their own bytes.</summary>
    public string? SourceSha256 { get; init; }
}
