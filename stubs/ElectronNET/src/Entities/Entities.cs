// Stand-in for ElectronNET's option and result types: plain data, only the members ZentaNex sets or reads.
namespace ElectronNET.API.Entities;

public class BrowserWindowOptions
{
    public bool Show { get; set; } = true;
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Title { get; set; }
    public string? Icon { get; set; }
    public bool AutoHideMenuBar { get; set; }
    public bool IsRunningBlazor { get; set; }
    public WebPreferences? WebPreferences { get; set; }
}

public class WebPreferences
{
    public bool NodeIntegration { get; set; }
    public bool ContextIsolation { get; set; } = true;
    public bool DevTools { get; set; } = true;
}

public class MenuItem
{
    public string? Label { get; set; }
    public MenuType Type { get; set; } = MenuType.normal;
    public MenuRole Role { get; set; } = MenuRole.none;
    public string? Accelerator { get; set; }
    public bool RegisterAccelerator { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public bool Checked { get; set; }
    public MenuItem[]? Submenu { get; set; }
    public Action? Click { get; set; }
}

public enum MenuType { normal, separator, submenu, checkbox, radio }

public enum MenuRole { none, undo, redo, cut, copy, paste, selectAll, quit, appmenu, services, hide, hideOthers, unhide }

public class FileFilter
{
    public string? Name { get; set; }
    public string[]? Extensions { get; set; }
}

public enum OpenDialogProperty { openFile, openDirectory, multiSelections, createDirectory }

public class OpenDialogOptions
{
    public string? Title { get; set; }
    public string? DefaultPath { get; set; }
    public OpenDialogProperty[]? Properties { get; set; }
    public FileFilter[]? Filters { get; set; }
}

public class SaveDialogOptions
{
    public string? Title { get; set; }
    public string? DefaultPath { get; set; }
    public FileFilter[]? Filters { get; set; }
}

public enum MessageBoxType { none, info, error, question, warning }

public class MessageBoxOptions(string message)
{
    public string Message { get; set; } = message;
    public string? Title { get; set; }
    public MessageBoxType Type { get; set; }
    public string[]? Buttons { get; set; }
    public int DefaultId { get; set; }
    public int CancelId { get; set; }
}

public class MessageBoxResult
{
    /// <summary>The index of the button chosen.</summary>
    public int Response { get; set; }
}
