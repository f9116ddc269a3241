namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Host-level menu command identifiers. Concrete menus (File, View, Export,
/// Help, ...) reference these in the menu model so both the menubar control
/// and the command palette can fire the same dispatch.
/// </summary>
public enum MenuCommandId
{
    /// <summary>
    /// FileOpen and FileOpenPath are separate identifiers, so the menu model can dispatch opening
    /// by picker apart from opening a given path.
    /// </summary>
    FileOpen,
    FileOpenPath,
    /// <summary>Toggle the Open dropdown into / out of pin mode.</summary>
    FilePinToggle,
    FileSave,
    FileClose,
    ExportOpen,
    AppExit,
    ViewSelect,
    /// <summary>
    /// Set the desktop's UI theme. Carries a
    /// <see cref="MenuThemeTokens"/> payload (system / dark / light).
    /// </summary>
    ThemeSet,
    /// <summary>
    /// Open one of the editor's editable collections (individuals,
    /// organizations, value-label sets, vocabularies, profiles) as a window.
    /// Carries a <see cref="MenuLibraryTokens"/> payload.
    /// </summary>
    LibraryOpen,
    /// <summary>
    /// Open the per-user settings window (UI theme, recent items, etc.).
    /// </summary>
    AppSettings,
    /// <summary>
    /// Menu model entries reference these members, so the menubar control and the command palette
    /// reach the same dispatch.
    /// </summary>
    HelpAbout,
}
