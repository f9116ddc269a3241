// Stand-in for ElectronNET's BrowserWindow: it keeps what is set on it (title, progress, shown);
// the page itself is what a browser opened at Url shows.
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;

namespace ElectronNET.API;

public sealed class BrowserWindow
{
    private Action? readyToShow;
    private int readyRaised;

    internal BrowserWindow(BrowserWindowOptions options, string url)
    {
        Url = url;
        Title = options.Title;
        IsVisible = options.Show;
    }

    /// <summary>The address of the page the window shows.</summary>
    public string Url { get; }

    public string? Title { get; private set; }

    /// <summary>The taskbar progress: 0 to 1, or below 0 when none is shown.</summary>
    public double Progress { get; private set; } = -1;

    public bool IsVisible { get; private set; }

    /// <summary>
    /// Raised once, when the page can be shown. The window is ready as soon as it exists, so the
    /// first handler added is called (on the thread pool); handlers added later are not.
    /// </summary>
    public event Action OnReadyToShow
    {
        add
        {
            lock (this) { readyToShow += value; }
            if (Interlocked.Exchange(ref readyRaised, 1) == 0)
                _ = Task.Run(RaiseReadyToShow);
        }
        remove
        {
            lock (this) { readyToShow -= value; }
        }
    }

    private void RaiseReadyToShow()
    {
        Action? handlers;
        lock (this) { handlers = readyToShow; }
        try
        {
            handlers?.Invoke();
        }
        catch (Exception ex)
        {
            ElectronRuntime.Log(LogLevel.Error, "A ready-to-show handler failed: {0}", ex);
        }
    }

    public void SetTitle(string title)
    {
        Title = title;
    }

    public void SetProgressBar(double progress)
    {
        Progress = progress;
    }

    public void Show()
    {
        IsVisible = true;
        ElectronRuntime.Log(LogLevel.Information, "Window \"{0}\" shown: open {1} in a browser", Title, Url);
    }
}
