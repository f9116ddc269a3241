namespace Renbetra.Sasquatch;

/// <summary>
/// A diagnostic that is relevant to a sas7bcat catalog.
/// </summary>
/// <param name="Code">A stable diagnostic code. This is not a human-readable message.</param>
/// <param name="Message">A message for human inspection. This may include the <paramref name="Code"/>.</param>
/// <param name="Offset">An optional byte offset.</param>
/// <param name="PageNumber">An optional zero-based logical catalog page number.</param>
/// <param name="BlockPosition">An optional zero-based page position at which the diagnostic occurred.</param>
public sealed record Sas7bcatDiagnostic(
    string Code,
    string Message,
    long? Offset = null,
    long? PageNumber = null,
    int? BlockPosition = null);

/// <summary>A source-level description of a complete sas7bcat catalog.</summary>
public sealed class Sas7bcatDescription
{
    /// <summary>
    /// Name is stored as given and may be null even though the parameter is non-nullable; only the
    /// file and the lists are checked.
    /// </summary>
    internal Sas7bcatDescription(
        string name,
        Sas7bcatFileMetadata file,
        IReadOnlyList<Sas7bcatIndexEntryDescription> indexEntries,
        IReadOnlyList<Sas7bcatFormatDescription> formats,
        IReadOnlyList<Sas7bcatDiagnostic>? diagnostics = null)
    {
        Name = name;
        File = file ?? throw new ArgumentNullException(nameof(file));
        // Each list is copied, so later changes to the caller's list never show through this
        // description.
        IndexEntries = CatalogModelCollections.Copy(indexEntries, nameof(indexEntries));
        Formats = CatalogModelCollections.Copy(formats, nameof(formats));
        // A null diagnostics list becomes an empty list, so Diagnostics is never null.
        Diagnostics = diagnostics is null ? [] : CatalogModelCollections.Copy(diagnostics, nameof(diagnostics));
    }

    /// <summary>Gets the catalog name reported by the reader, or <see langword="null"/>.</summary>
    public string? Name { get; }

    /// <summary>Gets the catalog file metadata.</summary>
    public Sas7bcatFileMetadata File { get; }

    /// <summary>Gets the source index entries in catalog order.</summary>
    public IReadOnlyList<Sas7bcatIndexEntryDescription> IndexEntries { get; }

    /// <summary>Gets format candidates in catalog order.</summary>
    public IReadOnlyList<Sas7bcatFormatDescription> Formats { get; }

    /// <summary>Gets catalog diagnostics.</summary>
    public IReadOnlyList<Sas7bcatDiagnostic> Diagnostics { get; }
}

internal static class CatalogModelCollections
{
    /// <summary>
    /// Makes an array snapshot of the source and wraps it read-only; a null list throws
    /// ArgumentNullException and a null item throws ArgumentException, both naming the caller's
    /// parameter.
    /// </summary>
    public static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> source, string parameterName)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(source, parameterName);
        // An empty source gives an empty read-only list rather than null.
        var result = new T[source.Count];
        for (int index = 0; index < result.Length; index++)
        {
            result[index] = source[index] is { } value
                ? value
                : throw new ArgumentException("A metadata collection item cannot be null.", parameterName);
        }
        // AsReadOnly wraps the private array, so no caller holds a reference that could mutate the
        // result.
        return result.AsReadOnly();
    }
}
