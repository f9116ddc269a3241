// Stand-in for ElectronNET (the Electron host of an ASP.NET Core app). No registry serves the
// ElectronNET this program is written for, and Electron is a host program that is not rebuilt:
// this plain stand-in holds only the members ZentaNex calls. There is no native window; the page
// is what a browser opened at the web host's URL (--urls) shows. Dialogs and message boxes answer
// from environment variables (ElectronDialogAnswers), shell calls and error boxes are logged.
namespace ElectronNET.API;

/// <summary>The entry point to the host's modules.</summary>
public static class Electron
{
    public static ElectronApp App { get; } = new();

    public static WindowManager WindowManager { get; } = new();

    public static Dialog Dialog { get; } = new();

    public static Shell Shell { get; } = new();

    public static Menu Menu { get; } = new();

    public static HostHook HostHook { get; } = new();
}

/// <summary>The application's lifetime. Quitting stops the web host.</summary>
public sealed class ElectronApp
{
    /// <summary>Raised when the last window closes. No window closes here, so it is never raised.</summary>
#pragma warning disable CS0067
    public event Action? WindowAllClosed;
#pragma warning restore CS0067

    public void Quit()
    {
        ElectronRuntime.Log(Microsoft.Extensions.Logging.LogLevel.Information, "Quit requested: stopping the web host");
        ElectronRuntime.StopHost();
    }

    public void Exit(int exitCode)
    {
        Environment.ExitCode = exitCode;
        ElectronRuntime.StopHost();
    }
}
