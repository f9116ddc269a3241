// Stand-in for ElectronNET's dialogs. There is no window to ask in: the answers come from
// environment variables, and a dialog with none set answers as cancelled.
//   ZENTANEX_OPEN_PATHS         paths an open dialog chooses, separated by the path separator (':' on Linux)
//   ZENTANEX_SAVE_PATH          the path a save dialog chooses
//   ZENTANEX_MESSAGEBOX_BUTTON  the index of the button a message box answers with
using System.Globalization;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;

namespace ElectronNET.API;

public sealed class Dialog
{
    private const string OpenPathsVariable = "ZENTANEX_OPEN_PATHS";
    private const string SavePathVariable = "ZENTANEX_SAVE_PATH";
    private const string MessageBoxButtonVariable = "ZENTANEX_MESSAGEBOX_BUTTON";

    /// <summary>
    /// The chosen paths, full; only the first unless the options allow several. Empty when cancelled.
    /// </summary>
    public Task<string[]> ShowOpenDialogAsync(BrowserWindow browserWindow, OpenDialogOptions options)
    {
        var paths = (Environment.GetEnvironmentVariable(OpenPathsVariable) ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Path.GetFullPath)
            .ToArray();

        if (paths.Length > 1 && !(options.Properties ?? []).Contains(OpenDialogProperty.multiSelections))
            paths = paths[..1];

        ElectronRuntime.Log(LogLevel.Information, paths.Length == 0
            ? "Open dialog cancelled ({0} is not set)"
            : "Open dialog answered from {0}: {1}", OpenPathsVariable, string.Join(", ", paths));
        return Task.FromResult(paths);
    }

    /// <summary>The chosen path, full; empty when cancelled.</summary>
    public Task<string> ShowSaveDialogAsync(BrowserWindow browserWindow, SaveDialogOptions options)
    {
        var path = Environment.GetEnvironmentVariable(SavePathVariable);
        path = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path.Trim());

        ElectronRuntime.Log(LogLevel.Information, path.Length == 0
            ? "Save dialog cancelled ({0} is not set)"
            : "Save dialog answered from {0}: {1}", SavePathVariable, path);
        return Task.FromResult(path);
    }

    public Task<MessageBoxResult> ShowMessageBoxAsync(BrowserWindow browserWindow, MessageBoxOptions messageBoxOptions)
        => ShowMessageBoxAsync(messageBoxOptions);

    /// <summary>
    /// Answers with the button named by the environment variable when it is one of the box's
    /// buttons, else with the cancel button.
    /// </summary>
    public Task<MessageBoxResult> ShowMessageBoxAsync(MessageBoxOptions messageBoxOptions)
    {
        var buttonCount = messageBoxOptions.Buttons?.Length ?? 0;
        var chosen = int.TryParse(Environment.GetEnvironmentVariable(MessageBoxButtonVariable), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            && index >= 0 && index < Math.Max(1, buttonCount);
        var response = chosen ? index : messageBoxOptions.CancelId;

        ElectronRuntime.Log(LogLevel.Information, "Message box \"{0}\": {1} -> button {2} ({3})",
            messageBoxOptions.Title ?? string.Empty, messageBoxOptions.Message, response,
            chosen ? "from " + MessageBoxButtonVariable : "cancelled");
        return Task.FromResult(new MessageBoxResult { Response = response });
    }

    public void ShowErrorBox(string title, string content)
    {
        ElectronRuntime.Log(LogLevel.Error, "Error box \"{0}\": {1}", title, content);
    }
}
