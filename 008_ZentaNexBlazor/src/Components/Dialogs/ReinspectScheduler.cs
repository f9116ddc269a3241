using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaNex.Blazor.Components.Dialogs;

/// <summary>
/// A single-producer, latest-wins reread: <see cref="Schedule"/> (a keystroke debounces;
/// a commit reads immediately), cancelling any read not yet started so exactly one read
/// is ever current.
///
/// <para>
/// Reads are serialised: each waits for the one scheduled before it, so two reads are
/// never in flight at once.
/// </para>
/// </summary>
public sealed class ReinspectScheduler : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task> read;
    private readonly Func<Task> settled;
    private readonly CancellationToken lifetime;
    private readonly TimeSpan delay;
    private CancellationTokenSource? pending;
    private Task? current;
    private int pendingCount;
    private bool disposed;

    public ReinspectScheduler(
        Func<CancellationToken, Task> read,
        Func<Task> settled,
        CancellationToken lifetime,
        TimeSpan delay)
    {
        this.read = read;
        this.settled = settled;
        this.lifetime = lifetime;
        this.delay = delay;
    }

    /// <summary>True while a read is being awaited; false while only scheduled.</summary>
    public bool IsReading { get; private set; }

    /// <summary>True while a read is scheduled or running.</summary>
    public bool HasPending => pendingCount > 0;

    /// <summary>Completes after the current and every scheduled read, whether it read or
    /// was cancelled; null before the first read is scheduled.</summary>
    public Task? Current => current;

    /// <summary>Debounced: starts after the configured quiet period, pushing back a read
    /// not yet started. Safe not to await, and cheap to call on every keystroke.</summary>
    public Task Schedule() => Start(delay);

    /// <summary>Immediate: starts without the debounce but still waits for a read begun
    /// earlier, so a commit landing mid-read neither overlaps it nor discards the commit.</summary>
    public Task FlushAsync() => Start(TimeSpan.Zero);

    /// <summary>
    /// Runs on the caller's thread only; the counter and the chain are not guarded against
    /// concurrent callers.
    /// </summary>
    private Task Start(TimeSpan wait)
    {
        if (disposed)
        {
            return Task.CompletedTask;
        }
        // Cancelling the previous token drops a read still waiting in its delay; a read already
        // awaiting read(token) sees the same cancellation and may stop early.
        pending?.Cancel();
        pending?.Dispose();
        // Linked to the lifetime token, so tearing down the owner cancels the pending read too.
        pending = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        pendingCount++;
        // Each run awaits the one before it, so reads form a chain and never overlap, even when
        // FlushAsync follows a Schedule.
        current = RunAsync(current, wait, pending.Token);
        return current;
    }

    private async Task RunAsync(Task? previous, TimeSpan wait, CancellationToken token)
    {
        try
        {
            if (previous is not null)
            {
                // A failed or cancelled earlier read must not stop this one; its outcome is
                // ignored here.
                try { await previous; } catch { }
            }
            try
            {
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, token);
                }
                // Covers the zero-wait path and a cancellation that arrived while the previous
                // read was awaited.
                token.ThrowIfCancellationRequested();
                IsReading = true;
                try { await read(token); }
                finally { IsReading = false; }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation of this run's own token is swallowed; any other exception
                // from read still propagates out of the task.
                return;
            }
        }
        finally
        {
            // Decremented on every path, so three quick Schedule calls produce exactly one settled
            // call when the last finishes.
            pendingCount--;
            // The last outstanding read wakes the caller once, whether it read or was
            // cancelled. Skipped at teardown, where a redraw would follow the close.
            if (pendingCount == 0 && settled is not null && !disposed)
            {
                try { await settled(); }
                catch { } // Unmounting mid-wake: there is nothing left to redraw.
            }
        }
    }

    /// <summary>Cancels outstanding scheduled or running reads and frees their sources.</summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        // Set before awaiting so Start calls made during teardown return at once and settled is
        // skipped.
        disposed = true;
        pending?.Cancel();
        if (current is not null)
        {
            try { await current; } catch { }
        }
        // Disposed only after the chain finishes, so no running read holds a token from a disposed
        // source.
        pending?.Dispose();
    }
}
