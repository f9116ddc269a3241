/*
 * Wraps an optional progress sink for one phase and pass. It emits a start report, throttled
 * intermediate reports and an unthrottled completion report; with no sink, Start and Intermediate
 * return at once and Complete does nothing.
 */
using System.Diagnostics;

namespace Renbetra.Sasquatch.Internal;

/// <summary>Rate-limited progress reporting shared by the SAV and POR readers.</summary>
internal sealed class SpssProgressReporter(
    IProgress<SpssProgress>? reporter, SpssProgressPhase phase, int pass, int passes,
    long totalBytes, long totalRows = -1)
{
    private readonly IProgress<SpssProgress>? _reporter = reporter;
    private long _last;

    public void Start()
    {
        if (_reporter is null) return;
        _last = Stopwatch.GetTimestamp();
        _reporter.Report(new SpssProgress(phase, pass, passes, 0, totalRows, 0, totalBytes));
    }

    public void Intermediate(long rows, long bytes)
    {
        if (_reporter is null) return;
        var now = Stopwatch.GetTimestamp();
        // Sends at most one intermediate report per tenth of a second, timed from Start or the
        // previous report; reported bytes are capped at totalBytes.
        if (now - _last < Stopwatch.Frequency / 10) return;
        _last = now;
        _reporter.Report(new SpssProgress(phase, pass, passes, rows, totalRows, Math.Min(bytes, totalBytes), totalBytes));
    }

    public void Complete(long rows = 0) => _reporter?.Report(new SpssProgress(
        phase, pass, passes, rows, rows, totalBytes, totalBytes, true));
}
