using System.Collections.Concurrent;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Owns cancellation for background curation work so process shutdown can request cancellation and
/// wait briefly for those background operations before independent services are disposed.
/// </summary>
public sealed class CurationRunTracker
{
    /// <summary>
    /// Keyed by the source so the owner can remove its own run. The task is kept only so shutdown
    /// can wait for it.
    /// </summary>
    private readonly ConcurrentDictionary<CancellationTokenSource, Task> runs = new();

    /// <summary>
    /// Associates a cancellation source with the task that owns the run. The caller remains
    /// responsible for disposing the source after the task completes.
    /// </summary>
    public void Add(CancellationTokenSource cancellation, Task completion)
    {
        // The indexer replaces any task already stored for this source instead of throwing on a
        // duplicate.
        runs[cancellation] = completion;
    }

    /// <summary>
    /// Removes a completed run, if it is still tracked.
    /// </summary>
    public void Remove(CancellationTokenSource cancellation)
    {
        runs.TryRemove(cancellation, out _);
    }

    /// <summary>
    /// Requests cancellation for all active runs and waits up to <paramref name="timeout"/> for their
    /// owning tasks to finish. Cancellation requests are still sent if the shutdown wait times out.
    /// </summary>
    public async Task CancelAllAndWaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var pending = new List<Task>();
        // ConcurrentDictionary can be enumerated safely while runs are added or removed.
        foreach (var run in runs)
        {
            try
            {
                // Each run is signalled as it is enumerated, so every run still hears the
                // cancellation request even if the later wait times out or is abandoned.
                await run.Key.CancelAsync();
            }
            catch (ObjectDisposedException)
            {
                // The owner may finish and dispose between enumeration and cancellation.
            }

            pending.Add(run.Value);
        }

        // With nothing tracked, shutdown returns at once without logging.
        if (pending.Count == 0)
        {
            return;
        }

        Serilog.Log.Information("Cancelling {RunCount} curation run(s) for shutdown", pending.Count);
        try
        {
            // A timeout or a cancelled shutdown only stops the waiting. The runs keep their
            // cancellation requests, and exceptions from the runs themselves still propagate.
            await Task.WhenAll(pending).WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            Serilog.Log.Warning("Curation runs did not stop within {Timeout} of shutdown", timeout);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Serilog.Log.Warning("Shutdown stopped waiting for curation runs to finish");
        }
    }
}
