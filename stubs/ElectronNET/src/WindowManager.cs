// Stand-in for ElectronNET's window manager: a window is the page a browser shows at the host's URL.
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;

namespace ElectronNET.API;

public sealed class WindowManager
{
    /// <summary>
    /// Creates the window for <paramref name="loadUrl"/>. Without a port the URL stands for the
    /// web host itself, so the window shows the host's own address.
    /// </summary>
    public Task<BrowserWindow> CreateWindowAsync(BrowserWindowOptions options, string loadUrl)
    {
        var url = Uri.TryCreate(ElectronRuntime.HostUrl, UriKind.Absolute, out var host)
            && Uri.TryCreate(loadUrl, UriKind.Absolute, out var requested) && requested.IsDefaultPort
            ? new Uri(host, requested.PathAndQuery).ToString()
            : loadUrl;
        var window = new BrowserWindow(options ?? new BrowserWindowOptions(), url);
        ElectronRuntime.Log(LogLevel.Information, "Window \"{0}\" created ({1}) for {2}",
            window.Title, window.IsVisible ? "shown" : "hidden", url);
        return Task.FromResult(window);
    }
}
