using System.Diagnostics.CodeAnalysis;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// Output of <c>LogicalFileVersionsQuery</c>: one page of version history for a single
/// LogicalFile, plus the file-level fields the page header needs.
/// <para>
/// <see cref="Found"/>, <see cref="Offset"/> and <see cref="PerPage"/> describe the paging
/// of <see cref="Versions"/>. <see cref="CurrentPhysicalFileId"/> points at the current
/// physical file of the LogicalFile, if any.
/// </para>
/// </summary>
public sealed record LogicalFileVersionsPage
{
    public required Guid LogicalFileId { get; init; }
    public required string FileName { get; init; }
    public bool IsGeneratedOutput { get; init; }
    /// <summary>
    /// This is null when the LogicalFile has no current physical file, so the page header has to
    /// handle that case.
    /// </summary>
    public Guid? CurrentPhysicalFileId { get; init; }
    /// <summary>
    /// Versions holds only this page's rows, so its count can be smaller than Found; PerPage is the
    /// page size that was asked for, not a count of what came back.
    /// </summary>
    public required List<FileVersionDto> Versions { get; init; }
    /// <summary>
    /// Found counts every version of the LogicalFile, across all pages, and should not be confused
    /// with Versions.Count.
    /// </summary>
    public required int Found { get; init; }
    public required int Offset { get; init; }
    public required int PerPage { get; init; }
}

/// <summary>
/// One row of the Version History tab. <see cref="PhysicalFileId"/> identifies the physical
/// file of this version; <see cref="VersionNumber"/> is the sequence number within the LogicalFile.
/// <see cref="UploadedFileName"/> is the name of the uploaded file that produced this row.
/// <para>
/// <see cref="IsDeleting"/> marks a row that is being removed by an active operation;
/// <see cref="DeletionOperationId"/> is the ID of that operation, or <c>null</c> when
/// <see cref="IsDeleting"/> is <c>false</c>.
/// </para>
/// </summary>
public sealed record FileVersionDto
{
    public required Guid PhysicalFileId { get; init; }
    /// <summary>
    /// VersionNumber is nullable, so code that sorts or shows versions cannot assume every row has
    /// a sequence number.
    /// </summary>
    public int? VersionNumber { get; init; }
    public required string UploadedFileName { get; init; }
    public required long Size { get; init; }
    public required DateTime CreatedAt { get; init; }
    public Guid? UploadedBy { get; init; }
    public Guid? SourcePhysicalFileId { get; init; }
    public required FileVersionState State { get; init; }
    /// <summary>
    /// FailureReason and ReadyAt are nullable. Only the producer of the row decides which State
    /// values fill them.
    /// </summary>
    public string? FailureReason { get; init; }
    public DateTime? ReadyAt { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsDeleting { get; init; }
    public Guid? DeletionOperationId { get; init; }
    /// <summary>
    /// DataFrames starts as an empty list rather than null, so callers can loop over it without a
    /// null check.
    /// </summary>
    public List<FileVersionDataFrameDto> DataFrames { get; init; } = new();
}

/// <summary>
/// One data frame that belongs to a given <c>FileVersionDto</c>. Links the data frame
/// (via <see cref="DataFrameEntityId"/>) to the owning LogicalFile and physical file
/// (<see cref="LogicalFileId"/>, <see cref="PhysicalFileId"/>).
/// <see cref="RecordCount"/> and <see cref="VariableCount"/> are optional size metrics.
/// </summary>
public sealed record FileVersionDataFrameDto
{
    public required Guid DataFrameEntityId { get; init; }
    public required Guid LogicalFileId { get; init; }
    public required Guid PhysicalFileId { get; init; }
    public long? RecordCount { get; init; }
    public int? VariableCount { get; init; }
}

/// <summary>
/// Detail for a single file version: the physical and logical file identifiers, the content
/// revision and hashes, the format metadata (<see cref="FormatName"/>, <see cref="FormatVersion"/>,
/// <see cref="MimeType"/>, <see cref="PronomId"/>) and the fixity status
/// (<see cref="LastFixityCheck"/>, <see cref="LastVerifiedOkAt"/>).
/// </summary>
public sealed record FileVersionDetailDto
{
    public required Guid PhysicalFileId { get; init; }
    public required Guid LogicalFileId { get; init; }
    public long ContentRevision { get; init; }
    /// <summary>
    /// Hashes starts as an empty dictionary, so a version with no recorded hashes gives no entries
    /// instead of null.
    /// </summary>
    public Dictionary<string, string> Hashes { get; init; } = new();
    public string? FormatName { get; init; }
    public string? FormatVersion { get; init; }
    public string? MimeType { get; init; }
    public string? PronomId { get; init; }
    public FileVersionFixityDto? LastFixityCheck { get; init; }
    public DateTime? LastVerifiedOkAt { get; init; }
}
