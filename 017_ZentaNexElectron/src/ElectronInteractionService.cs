using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Services;
using ElectronNET.API.Entities;

namespace ZentaNex.Electron;

using ElectronNET.API;

/// <summary>
/// Implements the SHARED <see cref="IInteractionService"/> with Electron's native
/// dialogs and shell helpers.
/// </summary>
public class ElectronInteractionService : FileInteractionServiceBase
{
    /// <summary>
    /// Does nothing while no main window has been published yet.
    /// </summary>
    public override void SetWindowTitle(string title)
    {
        MainWindowProvider.MainWindow?.SetTitle(title);
    }

    /// <summary>
    /// Returns null when there is no main window or the dialog gives no path; only the first
    /// selected path is returned.
    /// </summary>
    public override async Task<string?> PromptForOpenFile(
        string? defaultPath, params (string Name, string[] Filter)[] filters)
    {
        var window = MainWindowProvider.MainWindow;
        if (window is null) return null;

        var options = new OpenDialogOptions
        {
            DefaultPath = defaultPath ?? "",
            Properties = [OpenDialogProperty.openFile],
            Filters = MapFilters(filters)
        };

        var result = await Electron.Dialog.ShowOpenDialogAsync(window, options);
        return result?.FirstOrDefault();
    }

    /// <summary>
    /// Open several files at once: identical to <see cref="PromptForOpenFile"/>
    /// but asks the dialog for multiple selection. Returns an empty list when
    /// there is no window or nothing was chosen.
    /// </summary>
    public override async Task<IReadOnlyList<string>> PromptForOpenFiles(
        string? defaultPath, params (string Name, string[] Filter)[] filters)
    {
        var window = MainWindowProvider.MainWindow;
        if (window is null) return Array.Empty<string>();

        var options = new OpenDialogOptions
        {
            DefaultPath = defaultPath ?? "",
            Properties = [OpenDialogProperty.openFile, OpenDialogProperty.multiSelections],
            Filters = MapFilters(filters)
        };

        var result = await Electron.Dialog.ShowOpenDialogAsync(window, options);
        return result ?? Array.Empty<string>();
    }

    public override async Task<string?> PromptForSaveFile(
        string? defaultPath, string extension, params (string Name, string[] Filter)[] filters)
    {
        var window = MainWindowProvider.MainWindow;
        if (window is null) return null;

        var options = new SaveDialogOptions
        {
            Title = "Save file",
            DefaultPath = defaultPath,
            Filters = MapFilters(filters)
        };

        var chosen = await Electron.Dialog.ShowSaveDialogAsync(window, options);
        if (string.IsNullOrWhiteSpace(chosen)) return null;

        return ApplySaveExtension(chosen, extension, filters);
    }

    /// <summary>
    /// Post-save extension step for save dialogs. A chosen name already ending
    /// in the target extension (case-insensitive) is kept. A name ending in
    /// another «*.ext» pattern of a filter that also lists the target extension
    /// is kept as well. Otherwise the target extension is appended.
    /// </summary>
    internal static string ApplySaveExtension(
        string fileName, string extension, (string Name, string[] Extensions)[] filters)
    {
        // Accepts the extension with or without a leading dot, so "csv" and ".csv" both give
        // ".csv".
        var extensionDot = "." + extension.TrimStart('.');

        if (fileName.EndsWith(extensionDot, StringComparison.OrdinalIgnoreCase))
            return fileName;

        // Only filters that list the target extension as a "*.ext" pattern can keep a name with a
        // sibling extension. For example, with a filter { "*.jpg", "*.jpeg" } and target "jpg",
        // "photo.jpeg" is kept, while "photo.png" becomes "photo.png.jpg".
        foreach (var filter in filters)
        {
            var filterPatterns = filter.Extensions;
            if (!filterPatterns.Contains("*" + extensionDot, StringComparer.OrdinalIgnoreCase))
                continue;

            // Substring(1) drops the "*" so the comparison is against ".ext". Patterns that do not
            // start with "*." are never matched, so "*" never keeps a name.
            if (filterPatterns.Any(pattern => pattern.StartsWith("*.", StringComparison.Ordinal)
                    && fileName.EndsWith(pattern.Substring(1), StringComparison.OrdinalIgnoreCase)))
                return fileName;
        }

        // With no filters, any name not already ending in the target extension gets it appended.
        return fileName + extensionDot;
    }

    public override async Task<string?> PromptForFolder(string? defaultPath)
    {
        // Returns null when there is no window, or when the dialog is cancelled and yields no
        // path.
        var window = MainWindowProvider.MainWindow;
        if (window is null) return null;

        var properties = new List<OpenDialogProperty> { OpenDialogProperty.openDirectory };
        // createDirectory is only requested on macOS; other platforms don't get this property.
        if (OperatingSystem.IsMacOS())
            properties.Add(OpenDialogProperty.createDirectory);

        var options = new OpenDialogOptions
        {
            DefaultPath = defaultPath ?? "",
            Properties = properties.ToArray()
        };

        var result = await Electron.Dialog.ShowOpenDialogAsync(window, options);
        return result?.FirstOrDefault();
    }

    /// <summary>
    /// Does nothing when neither the file nor its containing directory exists.
    /// </summary>
    public override async Task OpenFolderAndSelectFile(string targetFileName)
    {
        if (File.Exists(targetFileName))
        {
            // File exists: reveal + select it in its file manager.
            await Electron.Shell.ShowItemInFolderAsync(targetFileName);
            return;
        }

        var directory = Path.GetDirectoryName(targetFileName);
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            // File doesn't exist: open the containing folder. shell.openPath may stay
            // pending while the file manager is open, so wait only briefly and log a
            // later fault from a continuation.
            var openTask = Electron.Shell.OpenPathAsync(directory);
            // Never waits longer than 3 seconds, so the caller isn't blocked while the file
            // manager is open.
            var completed = await Task.WhenAny(openTask, Task.Delay(TimeSpan.FromSeconds(3)));
            if (completed != openTask)
            {
                Serilog.Log.Debug("shell.openPath is still pending after 3s (the file manager is likely still open); not waiting");
                _ = openTask.ContinueWith(
                    t => Serilog.Log.Warning(t.Exception, "shell.openPath faulted after the bounded wait"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }

    /// <summary>
    /// The returned task is not awaited, so this method returns before the browser opens and any
    /// failure is not observed here.
    /// </summary>
    public override void OpenExternalUrl(string url)
    {
        // The system browser handles the link.
        Electron.Shell.OpenExternalAsync(url);
    }

    /// <summary>
    /// Maps caller filters to Electron's <see cref="FileFilter"/>s. A "*.*" (or "*")
    /// pattern becomes the all-files "*" wildcard; other patterns lose their leading
    /// "*" and ".".
    /// </summary>
    private static FileFilter[] MapFilters((string Name, string[] Extensions)[]? filters) =>
        (filters ?? [])
        .Select(f => new FileFilter
        {
            Name = f.Name,
            Extensions = f.Extensions
                .Select(e => e is "*.*" or "*" ? "*" : e.TrimStart('*').TrimStart('.'))
                .ToArray()
        })
        .ToArray();
}
