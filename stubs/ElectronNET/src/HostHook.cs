// Stand-in for ElectronNET's host hook (calls into the Electron main process). The host here has
// no updater, so every call answers the snapshot of a host without one: status "unsupported".
using System.Text.Json;

namespace ElectronNET.API;

public sealed class HostHook
{
    private const string NoUpdaterReply =
        """{"status":"unsupported","currentVersion":null,"availableVersion":null,"progress":0,"error":null}""";

    public Task<T> CallAsync<T>(string socketEventName, params object[] arguments)
    {
        object reply = typeof(T) == typeof(string)
            ? NoUpdaterReply
            : JsonSerializer.Deserialize<T>(NoUpdaterReply, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        return Task.FromResult((T)reply);
    }
}
