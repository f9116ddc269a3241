using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// The names of the views a menu command may ask the workspace to show.
/// </summary>
public static class MenuViewTokens
{
    /// <summary>The variable list and details.</summary>
    public const string Variables = "variables";
    /// <summary>The data grid.</summary>
    public const string Data = "data";
    /// <summary>The metadata editor.</summary>
    public const string Metadata = "metadata";
    /// <summary>Applied curation actions.</summary>
    public const string Curation = "curation";
    /// <summary>The dashboard of analysis figures.</summary>
    public const string Analysis = "analysis";

    /// <summary>Every valid view token.</summary>
    public static readonly string[] All =
    [
        Variables,
        Data,
        Metadata,
        Curation,
        Analysis
    ];

    /// <summary>
    /// Whether <paramref name="token"/> names a view.
    /// </summary>
    /// <param name="token">The token to check.</param>
    /// <returns><see langword="true"/> if it names a view.</returns>
    public static bool IsValid(string? token) =>
        token is not null && All.Contains(token);
}

/// <summary>
/// The state the desktop menu is drawn from.
/// </summary>
/// <param name="HasOpenFile">Whether a data file is open.</param>
/// <param name="IsBusy">Whether a long-running operation is underway.</param>
/// <param name="IsOpenFilePinned">
/// Whether the open data file is pinned in Recent Files.
/// </param>
/// <param name="ActiveView">
/// Which view the workspace is showing, as a
/// <see cref="MenuViewTokens"/> value.
/// </param>
/// <param name="Theme">The current theme mode.</param>
/// <param name="RecentFilesVersion">
/// A counter that changes whenever the recent-file list does.
/// </param>
public sealed record MenuStateSnapshot(
    bool HasOpenFile,
    bool IsBusy,
    bool IsOpenFilePinned,
    string ActiveView,
    ThemeMode Theme,
    int RecentFilesVersion)
{
    /// <summary>
    /// The state before a file is opened.
    /// </summary>
    public static MenuStateSnapshot Empty { get; } = new(
        HasOpenFile: false,
        IsBusy: false,
        IsOpenFilePinned: false,
        ActiveView: MenuViewTokens.Variables,
        Theme: ThemeMode.System,
        RecentFilesVersion: 0);
}
