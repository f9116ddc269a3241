using System.Diagnostics;
using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Runs a sequence of curation checks: tells the caller before and after each check,
/// reports progress, and records outcomes. Exceptions from a check are caught so the
/// remaining checks still run; they're reported through the completion callback.
/// Cancellation is observed between checks.
/// </summary>
internal sealed class CurationRunner
{
    /// <summary>
    /// Progress is reported no more often than this, and only once a check has run at least this
    /// long, so fast checks don't flood the UI with updates.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Runs each check in turn, reporting progress and calling back before and after each one.
    /// </summary>
    public async Task RunAsync(
        IReadOnlyList<ICurationCheck> checks,
        EntityCheckRequest entityRequest,
        DataCheckRequest dataRequest,
        Action<RunProgress> onProgress,
        Func<ICurationCheck, Task> onCheckStarted,
        Func<ICurationCheck, CurationCheckOutcome?, Exception?, TimeSpan, Task> onCheckCompleted,
        CancellationToken cancellationToken)
    {
        // One stopwatch is shared by every check and restarted as each begins, so a check's first
        // progress report can only come after it has run for at least the interval.
        var throttle = Stopwatch.StartNew();
        for (var checkIndex = 0; checkIndex < checks.Count; checkIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var check = checks[checkIndex];
            // Captured by the local progress function, so a check's reports are scaled into this
            // check's share of the run. For example, with four checks the third one at half way
            // reports (2 + 0.5) / 4 = 0.625 overall.
            var completedChecks = checkIndex;
            onProgress(new RunProgress(check.Id, check.Name, checkIndex, checks.Count, (double)completedChecks / checks.Count, 0, null, null));
            await onCheckStarted(check);
            Serilog.Log.Debug("Curation check {CheckName} ({CheckId}) started", check.Name, check.Id);

            throttle.Restart();
            void ReportCheckProgress(int done, int total)
            {
                if (throttle.Elapsed < ProgressInterval)
                {
                    return;
                }

                throttle.Restart();
                // A zero or negative total gives 0 rather than dividing by zero, and the clamp
                // keeps a check that overcounts from pushing its fraction past 1.
                var checkFraction = total > 0 ? Math.Clamp((double)done / total, 0d, 1d) : 0;
                var overallFraction = (completedChecks + checkFraction) / checks.Count;
                onProgress(new RunProgress(check.Id, check.Name, checkIndex, checks.Count,
                    overallFraction, checkFraction, done, total));
            }

            var checkTimer = Stopwatch.StartNew();
            try
            {
                // A check that implements both interfaces runs as an entity check, because the
                // first matching arm wins.
                var outcome = check switch
                {
                    IEntityCurationCheck entityCheck =>
                        await entityCheck.PerformCheckAsync(entityRequest, ReportCheckProgress, cancellationToken),
                    IDataCurationCheck dataCheck =>
                        await dataCheck.PerformCheckAsync(dataRequest, ReportCheckProgress, cancellationToken),
                    _ => throw new InvalidOperationException($"Check {check.Name} ({check.Id}) implements no known execution interface."),
                };
                Serilog.Log.Debug("Curation check {CheckName} ({CheckId}) finished in {ElapsedMs} ms with {FindingCount} findings",
                    check.Name, check.Id, checkTimer.ElapsedMilliseconds, outcome.Findings.Count);
                await onCheckCompleted(check, outcome, null, checkTimer.Elapsed);
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general handler so cancellation ends the whole run and is
                // not recorded as a failed check.
                throw;
            }
            catch (Exception ex) when (cancellationToken.IsCancellationRequested)
            {
                // Metadata reads can surface cancellation wrapped in another exception. Once
                // cancellation is requested the whole run has been asked to stop, so the check
                // completion handler must not persist this as a failed check.
                Serilog.Log.Debug("Curation check {CheckName} ({CheckId}) stopped by cancellation after {ElapsedMs} ms",
                    check.Name, check.Id, checkTimer.ElapsedMilliseconds);
                throw new OperationCanceledException("The curation run was cancelled.", ex, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any other failure is recorded and the loop continues, so one broken check does
                // not stop the remaining ones.
                Serilog.Log.Error(ex, "Curation check {CheckName} ({CheckId}) failed", check.Name, check.Id);
                await onCheckCompleted(check, null, ex, checkTimer.Elapsed);
            }

            // Sent whether the check succeeded or failed, so the bar always lands on the boundary
            // for this check, e.g. 3/4 = 0.75 after the third of four.
            onProgress(new RunProgress(check.Id, check.Name, checkIndex, checks.Count,
                (double)(checkIndex + 1) / checks.Count, 1, null, null));
        }
    }

    /// <summary>
    /// Progress through a curation run.
    /// </summary>
    /// <param name="CheckId">Id of the check currently running.</param>
    /// <param name="CheckName">Human-readable name of the check currently running.</param>
    /// <param name="CheckIndex">Zero-based position of the current check.</param>
    /// <param name="CheckCount">Total number of checks in the run.</param>
    /// <param name="OverallFraction">0–1 across the whole run.</param>
    /// <param name="CheckFraction">0–1 within the current check.</param>
    /// <param name="ItemsDone">Items processed within the current check, if the check reports them.</param>
    /// <param name="ItemsTotal">Total items within the current check, if the check reports them.</param>
    public sealed record RunProgress(
        int CheckId,
        string CheckName,
        int CheckIndex,
        int CheckCount,
        double OverallFraction,
        double CheckFraction,
        int? ItemsDone,
        int? ItemsTotal);
}
