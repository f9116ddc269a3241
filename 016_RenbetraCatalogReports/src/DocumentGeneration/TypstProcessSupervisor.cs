namespace Renbetra.Catalog.Reports.DocumentGeneration;

/// <summary>
/// Bounds simultaneous native Typst compiler processes and tracks pipe/process recovery.
/// </summary>
public sealed class TypstProcessSupervisor
{
    /// <summary>
    /// Process-wide default shared by the public overloads, so at most four Typst compilers run at
    /// once across every caller that doesn't supply its own supervisor.
    /// </summary>
    public static TypstProcessSupervisor Shared { get; } = new(maximumCompilers: 4);

    private readonly SemaphoreSlim slots;
    /// <summary>
    /// Delay between active cleanup attempts. Internal so tests can verify retry behavior without
    /// changing the five-second timeout supplied by a caller.
    /// </summary>
    internal TimeSpan RecoveryRetryDelay { get; init; } = TimeSpan.FromSeconds(1);
    private int activeCount;
    /// <summary>
    /// Counts processes whose cleanup is still unconfirmed; each of these is also included in
    /// activeCount because it still holds its slot.
    /// </summary>
    private int quarantinedCount;

    public TypstProcessSupervisor(int maximumCompilers = 4)
    {
        // Zero permits would make every AcquireAsync wait forever, so only positive limits are
        // accepted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCompilers);
        slots = new SemaphoreSlim(maximumCompilers, maximumCompilers);
    }

    public int ActiveCount => Volatile.Read(ref activeCount);
    public int QuarantinedCount => Volatile.Read(ref quarantinedCount);

    internal async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        await slots.WaitAsync(cancellationToken);
        // Incremented only after a permit is granted, so a wait that is cancelled never changes
        // the count.
        Interlocked.Increment(ref activeCount);
        return new Slot(this);
    }

    /// <summary>
    /// A timed-out process keeps both its compiler permit and managed I/O resources until cleanup
    /// succeeds. This prevents a denied termination or stuck pipe from exceeding the concurrency bound.
    /// </summary>
    internal async Task RecoverAsync(Func<Task> cleanup, IDisposable slot, int processId)
    {
        // The slot is released only after cleanup completes. If cleanup throws or never finishes,
        // the permit stays taken and the quarantine count stays raised.
        Interlocked.Increment(ref quarantinedCount);
        await cleanup();
        slot.Dispose();
        Interlocked.Decrement(ref quarantinedCount);
        Serilog.Log.Information("Typst process {ProcessId} cleanup confirmed; its compiler slot is available again", processId);
    }

    private sealed class Slot : IDisposable
    {
        private TypstProcessSupervisor? supervisor;
        public Slot(TypstProcessSupervisor owner) => supervisor = owner;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent. Disposing the same slot twice, from the
            // finally block and from recovery, releases the semaphore only once and cannot push it
            // above its maximum.
            var owner = Interlocked.Exchange(ref supervisor, null);
            if (owner is null)
                return;

            Interlocked.Decrement(ref owner.activeCount);
            owner.slots.Release();
        }
    }
}
