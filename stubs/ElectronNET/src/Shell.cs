// Stand-in for ElectronNET's shell: nothing is opened here; each call logs what it would open.
using Microsoft.Extensions.Logging;

namespace ElectronNET.API;

public sealed class Shell
{
    public Task OpenExternalAsync(string url)
    {
        ElectronRuntime.Log(LogLevel.Information, "Shell would open the external address {0}", url);
        return Task.CompletedTask;
    }

    /// <summary>Answers an empty error message, as a path that opened.</summary>
    public Task<string> OpenPathAsync(string path)
    {
        ElectronRuntime.Log(LogLevel.Information, "Shell would open the path {0}", path);
        return Task.FromResult(string.Empty);
    }

    public Task ShowItemInFolderAsync(string fullPath)
    {
        ElectronRuntime.Log(LogLevel.Information, "Shell would show {0} in its folder", fullPath);
        return Task.CompletedTask;
    }
}
