/*
 * Declares the host services the UI calls for: setting the window title, loading and saving start
 * page, settings and library data, file and folder prompts, revealing a file in its folder, and
 * opening a URL. Also defines a note severity enum.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.ViewConfiguration;

namespace ZentaNex.Blazor.Interaction
{
    public interface IInteractionService
    {
        void SetWindowTitle(string title);

        StartPageConfiguration GetStartPage();

        void SaveStartPage(StartPageConfiguration model);

        UserPreferences GetSettings();

        void SaveSettings(UserPreferences settings);

        List<EntityResponse> GetLibrary();

        void SaveLibrary(List<EntityResponse> entities);

        /// <summary>
        /// Each filter pairs a display name with its patterns; the open and folder prompts return a
        /// nullable path.
        /// </summary>
        Task<string?> PromptForOpenFile(string defaultPath, (string Name, string[] Filter)[] filters);

        Task<IReadOnlyList<string>> PromptForOpenFiles(string defaultPath, (string Name, string[] Filter)[] filters);

        Task<string?> PromptForSaveFile(string defaultPath, string extension, (string Name, string[] Filter)[] filters);

        Task<string?> PromptForFolder(string defaultPath);

        Task OpenFolderAndSelectFile(string targetFileName);

        void OpenExternalUrl(string url);
    }

    /// <summary>
    /// Has the same three members, in the same order, as `ExportSeverity`.
    /// </summary>
    public enum NoteSeverity
    {
        Block,
        Change,
        Note
    }
}
