// Stand-in for ElectronNET: what the stand-in knows of the running web host (its logger, its
// lifetime and its address), set once the host has started.
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElectronNET.API;

internal static class ElectronRuntime
{
    internal static ILogger? Logger { get; set; }

    internal static IHostApplicationLifetime? Lifetime { get; set; }

    /// <summary>The first address the web host listens on, once started.</summary>
    internal static string? HostUrl { get; set; }

    internal static void Log(LogLevel level, string format, params object?[] args)
    {
        if (Logger is { } logger)
            logger.Log(level, format, args);
        else
            Console.Error.WriteLine("[Electron] " + string.Format(format, args));
    }

    internal static void StopHost()
    {
        try
        {
            Lifetime?.StopApplication();
        }
        catch (ObjectDisposedException)
        {
            // The host is already gone.
        }
    }
}
