/*
 * Holds the Electron main window for code that needs it after startup.
 */
namespace ZentaNex.Electron;

using ElectronNET.API;

public static class MainWindowProvider
{
    public static BrowserWindow? MainWindow { get; set; }
}
