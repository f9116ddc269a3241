/*
 * Passes dataset progress to an optional IProgress, sending at most one report per tenth of a
 * second unless the caller forces it. With no progress sink, every call returns at once.
 */
using System.Diagnostics;

using Renbetra.Data.CommandContracts.Progress;

namespace Renbetra.Data;

internal sealed class DatasetProgressReporter
{
    private readonly IProgress<DatasetProgress>? _progress;
    private readonly long _intervalTicks;
    private long _lastReport;

    public DatasetProgressReporter(IProgress<DatasetProgress>? progress)
    {
        _progress = progress;
        // Stopwatch.Frequency is ticks per second, so a tenth of it sets the throttle at 100 ms.
        _intervalTicks = Stopwatch.Frequency / 10;
    }

    internal void Report(
        DatasetProgressPhase phase,
        string label,
        long completed = 0,
        long total = 0,
        bool force = false)
    {
        if (_progress == null)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();

        // For example, a second call 40 ms after a sent report is dropped unless force is true.
        // Phase-ending calls should pass force so that the final counts are not lost.
        if (!force && now - _lastReport < _intervalTicks)
        {
            return;
        }

        // The time is updated only when a report is actually sent, so dropped calls do not extend
        // the wait.
        _lastReport = now;

        _progress.Report(new DatasetProgress
        {
            Phase = phase,
            Label = label,
            Completed = completed,
            Total = total,
        });
    }
}
