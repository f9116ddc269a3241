/*
 * A hosted service with no startup work. When the host stops, it cancels every tracked curation
 * run and waits up to five seconds, passing along the host's stop token.
 */
using ZentaNex.DesktopBlazor.Services;
using Microsoft.Extensions.Hosting;

namespace ZentaNex.Electron.Services;

public sealed class CurationShutdownService(CurationRunTracker runTracker) : IHostedService
{
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(5);
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel all curation runs and wait for them, bounded by ShutdownWait.
        return runTracker.CancelAllAndWaitAsync(ShutdownWait, cancellationToken);
    }
}
