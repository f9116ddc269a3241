using Renbetra.Data.Metadata;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// Finds and saves metadata profiles.
/// </summary>
public interface IMetadataProfileStore
{
    /// <summary>The saved profile with this slug, or <see langword="null"/> when there is none.</summary>
    Task<DcTap?> FindAsync(string slug, CancellationToken cancellationToken);

    /// <summary>
    /// Passing the original slug lets a rename be told apart from a new profile; a taken slug is
    /// returned as a result rather than thrown.
    /// </summary>
    Task<MetadataProfileSaveResult> SaveAsync(string? originalSlug, DcTap profile, CancellationToken cancellationToken);

    /// <summary>
    /// Describes why a save could not be written, or returns <paramref name="fallback"/>.
    /// </summary>
    string DescribeError(Exception exception, string fallback);
}

/// <summary>
/// SlugTaken means nothing was written.
/// </summary>
public enum MetadataProfileSaveResult { Saved, SlugTaken }
