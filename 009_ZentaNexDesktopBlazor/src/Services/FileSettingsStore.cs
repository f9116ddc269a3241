using Renbetra.Data;
using Renbetra.Data.Metadata;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// The settings carried by a dataset file, such as which metadata profiles are active. Kept per file, so
/// moving a file moves its settings with it.
///
/// Stored as a metadata value under <see cref="MetadataKey"/>, so it travels with the file.
/// </summary>
public sealed class FileSettingsStore
{
    /// <summary>
    /// The <c>renbetra_metadata</c> key the settings are stored under.
    /// </summary>
    public const string MetadataKey = "datadoc-settings";

    /// <summary>
    /// The taps active when a file's settings do not say. The shared default in
    /// <see cref="MetadataContext.DefaultActiveProfileSlugs"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultActiveMetadataProfiles
        = MetadataContext.DefaultActiveProfileSlugs;

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    private string? preservedJson;
    private long loadGeneration;

    /// <summary>
    /// Which Dublin Core Tap profiles are active, by slug, or <c>null</c> where the file does not say and
    /// <see cref="DefaultActiveMetadataProfiles"/> applies.
    /// </summary>
    public List<string>? ActiveMetadataProfiles { get; private set; }

    /// <summary>
    /// Whether the stored settings could not be read and are being preserved rather than replaced.
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>Whether the store has received a value for the current file. Distinguishes "still loading" from "no value".</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// The taps to treat a file as having: <see cref="ActiveMetadataProfiles"/>, or the defaults where the
    /// file does not say.
    /// </summary>
    /// <remarks>
    /// Returns a new list, so callers may change it without affecting the store.
    /// </remarks>
    public List<string> EffectiveActiveMetadataProfiles
        => (ActiveMetadataProfiles ?? DefaultActiveMetadataProfiles).ToList();

    /// <summary>
    /// Reads the settings from a dataset file. The read runs on another thread. Until it completes, consumers
    /// should wait on <see cref="IsLoaded"/> rather than reading <see cref="ActiveMetadataProfiles"/>, which may
    /// not yet reflect the file.
    /// </summary>
    public async Task LoadAsync(string parquetFileName)
    {
        // Each load takes a new generation number; only the load whose number is still current may
        // change the store.
        var generation = ++loadGeneration;
        string? value = null;
        try
        {
            // The read runs on the thread pool, so a newer load or Reset can advance the
            // generation meanwhile.
            value = await Task.Run(() => RenbetraParquetMetadata.ReadValueAsync(parquetFileName, MetadataKey));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not read file settings from {ParquetFileName}", parquetFileName);
            // The file's settings could not be read, so nothing here may be kept or replaced.
            // `generation` rather than the field: a newer load may have begun while this one was failing.
            if (generation == loadGeneration)
            {
                // A failed read leaves the store read-only with nothing preserved, so
                // SerializeOrNull returns null and the stored value is not replaced from here.
                ActiveMetadataProfiles = null;
                preservedJson = null;
                IsReadOnly = true;
                IsLoaded = true;
            }
            return;
        }

        // A load that finished late must not overwrite the settings of the file now open.
        if (generation != loadGeneration)
        {
            return;
        }

        LoadJson(value);
    }

    /// <summary>
    /// Interprets a settings value directly.
    /// </summary>
    public void LoadJson(string? json)
    {
        // State is cleared before parsing, so an empty or blank value leaves no profiles set and
        // the defaults apply.
        IsLoaded = true;
        ActiveMetadataProfiles = null;
        preservedJson = null;
        IsReadOnly = false;

        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            var state = JsonSerializer.Deserialize<FileSettingsState>(json, SerializerOptions)
                ?? throw new JsonException("The file settings are null.");

            // Only version 1 is accepted; any other version goes to the preserve path below.
            if (state.Version != 1)
            {
                throw new JsonException($"File settings version {state.Version} is unsupported.");
            }

            // Blank slugs are dropped and repeats removed by exact ordinal match, keeping first
            // occurrences in order; a missing list stays null.
            ActiveMetadataProfiles = state.ActiveMetadataProfiles
                ?.Where(slug => !string.IsNullOrWhiteSpace(slug))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
        catch (JsonException ex)
        {
            // We may not understand every value that is already in this file. Keep its complete value intact.
            preservedJson = json;
            IsReadOnly = true;
            Serilog.Log.Warning(ex, "Could not parse file settings");
        }
    }

    /// <summary>
    /// Records the active metadata profiles in use, unless the settings are read-only.
    /// </summary>
    public void SetActiveMetadataProfiles(IEnumerable<string> slugs)
    {
        // While read-only, changes are ignored so the preserved value is written back unchanged.
        if (IsReadOnly)
        {
            return;
        }

        ActiveMetadataProfiles = slugs
            .Where(slug => !string.IsNullOrWhiteSpace(slug))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Serializes the settings. Where the settings are read-only, returns the preserved value as it was read.
    /// Returns <c>null</c> where <see cref="ActiveMetadataProfiles"/> was never set.
    /// </summary>
    public string? SerializeOrNull()
    {
        if (IsReadOnly)
        {
            return preservedJson;
        }

        // Null means the file never chose profiles, so nothing is written and the defaults go on
        // applying.
        if (ActiveMetadataProfiles is null)
        {
            return null;
        }

        var state = new FileSettingsState
        {
            ActiveMetadataProfiles = ActiveMetadataProfiles,
        };

        return JsonSerializer.Serialize(state, SerializerOptions);
    }

    /// <summary>
    /// Clears all state, as <see cref="GeoJsonFileStore.Reset()"/> does, so that nothing from the previous file
    /// survives if the new file cannot be read.
    /// </summary>
    public void Reset()
    {
        // Advancing the generation makes any load still running discard its result when it
        // finishes.
        loadGeneration++;
        IsLoaded = false;
        ActiveMetadataProfiles = null;
        preservedJson = null;
        IsReadOnly = false;
    }
}

/// <summary>The serializable form of the file settings.</summary>
public sealed class FileSettingsState
{
    /// <summary>The version of the settings format.</summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Which Dublin Core Tap profiles are active, by slug, or <c>null</c> where the file does not set this and
    /// <see cref="FileSettingsStore.DefaultActiveMetadataProfiles"/> applies.
    /// </summary>
    public List<string>? ActiveMetadataProfiles { get; set; }
}
