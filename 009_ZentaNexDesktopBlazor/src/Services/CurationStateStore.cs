using Renbetra.Data;
using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Holds the in-memory curation settings for the open document: the checks disabled for this
/// project, the project dictionary, and the dismissed findings.
/// </summary>
public sealed class CurationStateStore
{
    /// <summary>
    /// Parquet key metadata property for this study unit's curation settings.
    /// </summary>
    public const string MetadataKey = "datadoc-curation";

    /// <summary>
    /// Shared by reading and writing, so a payload this store writes is read back with the same
    /// settings.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>The study unit's curation settings, loaded from Parquet metadata at open.</summary>
    public CurationFileState State { get; private set; } = new();

    /// <summary>Whether the settings have been read for the currently loaded file.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Whether the loaded settings couldn't be parsed. The raw payload is preserved and written
    /// back unchanged rather than overwritten.
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>User-facing explanation when the settings were unreadable.</summary>
    public string? LoadWarning { get; private set; }

    // The unparseable payload, written back unchanged while the settings are read-only.
    private string? preservedJson;

    // Bumped on every load and reset so an in-flight disk read never applies after the state has
    // been replaced (document switch, close, or new document) with something else.
    private long loadGeneration;

    /// <summary>Resets to empty settings, ready for a file to load.</summary>
    public void Reset()
    {
        loadGeneration++;
        State = new CurationFileState();
        IsLoaded = false;
        IsReadOnly = false;
        preservedJson = null;
        LoadWarning = null;
    }

    /// <summary>
    /// Reads the settings from the Parquet file's metadata. A missing value leaves an empty state;
    /// an unreadable one leaves an empty, read-only state. Neither is fatal.
    /// </summary>
    public async Task LoadAsync(string parquetFileName)
    {
        // This load's generation is taken before the await. Any later Reset or LoadAsync bumps the
        // counter, which marks this read as stale.
        var generation = ++loadGeneration;
        string? json = null;
        try
        {
            json = await Task.Run(() => RenbetraParquetMetadata.ReadValueAsync(parquetFileName, MetadataKey));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not read curation state from {ParquetFileName}", parquetFileName);
            // A stale read that fails changes nothing. A current one that fails leaves an empty
            // read-only state with nothing preserved, so saving writes no curation value.
            if (generation == loadGeneration)
            {
                State = new CurationFileState();
                preservedJson = null;
                IsLoaded = true;
                IsReadOnly = true;
                LoadWarning = "Curation settings could not be read. Reopen the document to retry.";
            }
            return;
        }

        // A newer document was opened or the store was reset while the read was in flight.
        if (generation != loadGeneration)
        {
            return;
        }

        // The value is read off the calling context but applied back on it, after the generation
        // check.
        LoadJson(json);
    }

    /// <summary>
    /// Populates the settings from a raw JSON string.
    /// Unparseable or unknown-version JSON is preserved verbatim and the settings are left
    /// empty and read-only, so opening a document never silently deletes reviewer decisions.
    /// </summary>
    public void LoadJson(string? json)
    {
        State = new CurationFileState();
        preservedJson = null;
        IsReadOnly = false;
        LoadWarning = null;
        IsLoaded = true;
        // A missing or blank value is an ordinary empty state that can be edited, not an error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<CurationFileState>(json, SerializerOptions)
                ?? throw new System.Text.Json.JsonException("The curation settings are null.");
            // Any version other than 1, including 0 from JSON that has no version field, goes down
            // the same path as unparseable JSON and is preserved read-only.
            if (parsed.Version != 1)
            {
                throw new System.Text.Json.JsonException($"Curation settings version {parsed.Version} is unsupported.");
            }

            // These lines normalize the stored lists. A null list becomes empty, duplicate
            // disabled checks collapse, and dictionary words are compared ignoring case so that
            // the first spelling is kept.
            parsed.DisabledChecks = (parsed.DisabledChecks ?? []).Distinct().ToList();
            parsed.ProjectDictionary = (parsed.ProjectDictionary ?? [])
                .Where(word => !string.IsNullOrWhiteSpace(word))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When a finding appears in several dismissals, the last entry in the file wins.
            // Entries that are null or have no finding id are dropped.
            parsed.Dismissals = (parsed.Dismissals ?? [])
                .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.FindingId))
                .GroupBy(item => item.FindingId)
                .Select(group => group.Last())
                .ToList();
            State = parsed;
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Only JSON errors are caught and preserved here. Any other exception reaches the
            // caller with the state already reset to empty but loaded.
            preservedJson = json;
            IsReadOnly = true;
            LoadWarning = "Curation settings could not be loaded and will be preserved when saving. " + ex.Message;
            Serilog.Log.Warning(ex, "Could not parse curation settings");
        }
    }

    /// <summary>
    /// Serializes the settings for embedding in Parquet metadata, or null when the settings are
    /// empty. While read-only, the preserved payload is returned unchanged.
    /// </summary>
    public string? SerializeOrNull()
    {
        if (IsReadOnly)
        {
            // Null here if the read itself failed, since the payload is preserved only when
            // parsing fails.
            return preservedJson;
        }

        // An empty state serializes to null so that no curation key is written for documents
        // without settings.
        return State.IsEmpty
            ? null
            : System.Text.Json.JsonSerializer.Serialize(State, SerializerOptions);
    }
}
