using Renbetra.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// The GeoJSON boundary files stored with the dataset file, each under a stable id. Stored as a metadata
/// value under <see cref="MetadataKey"/>, so a moved dataset keeps its boundaries.
/// </summary>
public sealed class GeoJsonFileStore
{
    /// <summary>The metadata key the GeoJSON boundary file collection is stored under.</summary>
    public const string MetadataKey = "datadoc-geojson";

    /// <summary>
    /// The largest GeoJSON file to add: 20 MB.
    /// </summary>
    public const int MaxFileBytes = 20 * 1024 * 1024;

    private readonly Dictionary<Guid, GeoJsonFileEntry> files = new();
    private string? loadedFrom;
    private int loadGeneration;
    private string? loadingFrom;

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    /// <summary>Whether the store has been loaded from the opened dataset file.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Whether existing stored GeoJSON boundaries were not successfully loaded. No new files may then be added.
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>
    /// Reads the GeoJSON file collection from the dataset file's metadata, if not already read from this file.
    /// </summary>
    public async Task EnsureLoadedAsync(string parquetFileName)
    {
        // A repeat call for the same file reuses what was read; a different file, or a store after
        // Reset, reads again.
        if (IsLoaded && loadedFrom == parquetFileName)
        {
            return;
        }

        // Cleared before reading so a failed load never leaves another file's entries in place.
        // A load of the same file while one is reading shares its generation, so both callers get
        // the entries; a load of another file, or Reset, makes the earlier load stale.
        if (loadingFrom != parquetFileName)
        {
            loadingFrom = parquetFileName;
            loadGeneration++;
        }
        var generation = loadGeneration;
        files.Clear();
        IsReadOnly = false;
        try
        {
            var json = await Task.Run(() => RenbetraParquetMetadata.ReadValueAsync(parquetFileName, MetadataKey));
            if (generation != loadGeneration)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<Guid, GeoJsonFileEntry>>(json, SerializerOptions)
                    ?? throw new JsonException("The GeoJSON boundary file collection is null.");
                // A null entry, or one with a null name or text, fails the load here rather than at first use.
                foreach (var (id, entry) in loaded)
                {
                    if (entry?.Name is null || entry.Text is null)
                    {
                        throw new JsonException("A GeoJSON boundary entry requires a name and text.");
                    }
                    // Entries are copied only after each has passed the check; a later bad entry
                    // makes the catch clear those already copied.
                    files[id] = entry;
                }
            }
        }
        catch (Exception ex)
        {
            if (generation != loadGeneration)
            {
                return;
            }
            // Fail closed on a malformed value.
            files.Clear();
            // Read-only stops Add, so a save cannot replace boundaries that failed to load with a
            // partial set.
            IsReadOnly = true;
            Serilog.Log.Warning(ex, "Could not read GeoJSON boundary files from {ParquetFileName}", parquetFileName);
        }

        // Recorded even after a failure, so the same file is not read again until Reset.
        loadedFrom = parquetFileName;
        IsLoaded = true;
    }

    /// <summary>Registers a GeoJSON text under a new stable id, returning the id.</summary>
    public Guid Add(string name, string text)
    {
        if (IsReadOnly)
        {
            throw new InvalidOperationException("The existing GeoJSON boundary files could not be read.");
        }
        // Version 7 ids are ordered by creation time, and a fresh id never replaces an existing
        // entry.
        var id = Guid.CreateVersion7();
        files[id] = new GeoJsonFileEntry { Name = name, Text = text };
        return id;
    }

    /// <summary>The full text of a stored file, or <c>null</c> if it is not present.</summary>
    public string? GetText(Guid id) => files.TryGetValue(id, out var entry) ? entry.Text : null;

    /// <summary>
    /// Removes files whose ids are not referenced, so unused files do not accumulate in the dataset's metadata.
    /// </summary>
    public void RemoveUnreferenced(IReadOnlySet<Guid> referencedIds)
    {
        // The keys are copied to a list first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var id in files.Keys.Where(id => !referencedIds.Contains(id)).ToList())
        {
            files.Remove(id);
        }
    }

    /// <summary>Serializes the collection for save, or <c>null</c> when there are no files.</summary>
    public string? SerializeOrNull() => SerializeOrNull(null);

    /// <summary>
    /// Serializes the collection for save, omitting files whose ids are not referenced, without changing the
    /// in-memory collection. Returns <c>null</c> when the result would be empty.
    /// </summary>
    /// <param name="referencedIds">Referenced ids; <c>null</c> to omit nothing.</param>
    internal string? SerializeOrNull(IReadOnlySet<Guid>? referencedIds)
    {
        var toWrite = referencedIds is null
            ? files
            : files.Where(entry => referencedIds.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => entry.Value);
        // An empty collection gives null rather than "{}".
        return toWrite.Count > 0 ? JsonSerializer.Serialize(toWrite, SerializerOptions) : null;
    }

    /// <summary>
    /// Clears all state, as <see cref="FileSettingsStore.Reset()"/> does, so one file's entries are not carried
    /// into the next.
    /// </summary>
    public void Reset()
    {
        loadGeneration++;
        loadingFrom = null;
        files.Clear();
        loadedFrom = null;
        IsLoaded = false;
        IsReadOnly = false;
    }
}

/// <summary>One stored GeoJSON file.</summary>
public sealed class GeoJsonFileEntry
{
    /// <summary>
    /// The name of the file. Required when read from JSON.
    /// </summary>
    [JsonRequired]
    public string Name { get; set; } = "";

    /// <summary>
    /// The full GeoJSON text. Stored in full rather than pointed to by path, since dataset files move between
    /// machines. Required when read from JSON.
    /// </summary>
    [JsonRequired]
    public string Text { get; set; } = "";
}
