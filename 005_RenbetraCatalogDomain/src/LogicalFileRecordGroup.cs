namespace Renbetra.Catalog.Domain;

/// <summary>
/// A group of logical files that share a common parent record.
/// </summary>
public sealed record LogicalFileRecordGroup
{
	/// <summary>
	/// The catalog record these files belong to.
	/// </summary>
	public required Guid CatalogRecordId { get; init; }

	/// <summary>
	/// When sampled, the number of files that matched one of the requested file extensions.
	/// </summary>
	public int MatchingFileCount { get; init; }

	/// <summary>
	/// When sampled, the total number of files that belong to this catalog record.
	/// </summary>
	public int TotalFileCount { get; init; }

	/// <summary>
	/// All members in this group.
	/// </summary>
	public required List<LogicalFileDto> Files { get; init; } = [];
}
