/*
 * Gives the desktop app an interaction service: dialog, window and shell actions are left to
 * platform subclasses, while this class keeps three per-user JSON files itself. Those files hold
 * the start page, the user's preferences and the library of registered entities. Each Get method
 * returns a new default object when its file is absent or its JSON cannot be parsed. Each Save
 * method creates the shared folder if needed and then overwrites the whole file. The library file
 * goes through the metadata serializer options inside a versioned wrapper, while the other two are
 * read with this class's own options.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.ViewConfiguration;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaNex.DesktopBlazor.Services;

public abstract class FileInteractionServiceBase : IInteractionService
{
    protected readonly string startPageModelFileName;
    protected readonly string settingsFileName;
    protected readonly string libraryFileName;
    protected readonly JsonSerializerOptions jsonOptions;

    protected FileInteractionServiceBase()
    {
        // All three files share one folder under the user's application data, so the Save methods
        // each ensure the same directory exists.
        startPageModelFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renbetra", "Datasets", "startPage.json");
        settingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renbetra", "Datasets", "settings.json");
        libraryFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renbetra", "Datasets", "library.json");
        // Case-insensitive matching lets stored property names bind whatever their casing.
        jsonOptions = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true, IgnoreReadOnlyFields = true };
    }

    /// <summary>
    /// Platform-specific actions that each concrete service supplies; the persistence below does
    /// not depend on them.
    /// </summary>
    public abstract void SetWindowTitle(string title);

    public abstract Task<string?> PromptForOpenFile(string defaultPath, (string Name, string[] Filter)[] filters);

    public abstract Task<IReadOnlyList<string>> PromptForOpenFiles(string defaultPath, (string Name, string[] Filter)[] filters);

    public abstract Task<string?> PromptForSaveFile(string defaultPath, string extension, (string Name, string[] Filter)[] filters);

    public abstract Task<string?> PromptForFolder(string defaultPath);

    public abstract Task OpenFolderAndSelectFile(string targetFileName);

    public abstract void OpenExternalUrl(string url);

    public StartPageConfiguration GetStartPage()
    {
        if (!File.Exists(startPageModelFileName))
        {
            return new StartPageConfiguration();
        }

        var json = File.ReadAllText(startPageModelFileName);
        try
        {
            // A JSON literal null yields a null model, which falls through to the default below
            // just as a parse failure does.
            var model = JsonSerializer.Deserialize<StartPageConfiguration>(json, jsonOptions);
            if (model is not null)
            {
                // Refreshes each entry's modification time from disk on every read; an entry whose
                // file no longer exists keeps the time stored in the JSON.
                foreach (var entry in model.FileEntries)
                {
                    var finfo = new FileInfo(entry.FileName);
                    if (finfo.Exists)
                    {
                        entry.DateModified = finfo.LastWriteTime;
                    }
                }

                return model;
            }
        }
        catch
        {
        }

        return new StartPageConfiguration();
    }

    public void SaveStartPage(StartPageConfiguration config)
    {
        var directoryName = Path.GetDirectoryName(startPageModelFileName);
        // Directory.CreateDirectory also creates any missing parent folders, so a first save on a
        // new machine builds the whole path.
        if (!string.IsNullOrWhiteSpace(directoryName) && !Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        var json = JsonSerializer.Serialize(config);
        File.WriteAllText(startPageModelFileName, json);
    }

    public UserPreferences GetSettings()
    {
        try
        {
            // The existence check sits inside the try, so any failure while checking or reading
            // also yields default preferences.
            if (!File.Exists(settingsFileName))
            {
                return new UserPreferences();
            }

            var json = File.ReadAllText(settingsFileName);
            var model = JsonSerializer.Deserialize<UserPreferences>(json, jsonOptions);
            if (model is not null)
            {
                return model;
            }
        }
        catch
        {
        }

        return new UserPreferences();
    }

    public void SaveSettings(UserPreferences settings)
    {
        var directoryName = Path.GetDirectoryName(settingsFileName);
        if (!Directory.Exists(directoryName) && !string.IsNullOrWhiteSpace(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        var json = JsonSerializer.Serialize(settings, jsonOptions);
        File.WriteAllText(settingsFileName, json);
    }

    public List<EntityResponse> GetLibrary()
    {
        try
        {
            if (!File.Exists(libraryFileName))
            {
                return new List<EntityResponse>();
            }

            var json = File.ReadAllText(libraryFileName);
            // Must use the same options as SaveLibrary, since the entities carry metadata values
            // that these options control.
            var model = JsonSerializer.Deserialize<LibraryDocument>(json, MetapropertySerialization.JsonOptions);
            if (model is not null)
            {
                return model.Entities;
            }
        }
        catch (Exception ex)
        {
            // Logged and then replaced by an empty library; the unreadable file stays on disk
            // until the next SaveLibrary overwrites it.
            Serilog.Log.Warning(ex, "Could not read the library from {FileName}; starting with an empty library", libraryFileName);
        }

        return new List<EntityResponse>();
    }

    public void SaveLibrary(List<EntityResponse> entities)
    {
        var directoryName = Path.GetDirectoryName(libraryFileName);
        if (!string.IsNullOrWhiteSpace(directoryName) && !Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        // The wrapper writes its Version of 1 beside the entities, so the file is an object rather
        // than a bare array.
        var document = new LibraryDocument { Entities = entities };
        var json = JsonSerializer.Serialize(document, MetapropertySerialization.JsonOptions);
        File.WriteAllText(libraryFileName, json);
    }

    /// <summary>
    /// The JSON file for the library of registered entities. Stored in a wrapper object, rather than directly
    /// as an array, so that it carries a format version.
    /// </summary>
    private sealed class LibraryDocument
    {
        /// <summary>The version of the library file format.</summary>
        public int Version { get; set; } = 1;

        /// <summary>The registered entities.</summary>
        public List<EntityResponse> Entities { get; set; } = new List<EntityResponse>();
    }
}
