/*
 * Forwards progress for one phase to an IProgress callback, throttled to one Update-driven report
 * per 100 ms, and records any exception the callback throws before rethrowing it.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class RProgressReporter(IProgress<RProgress>? reporter,
    RProgressPhase phase, long total)
{
    private readonly IProgress<RProgress>? _reporter = reporter;
    private readonly RProgressPhase _phase = phase;
    private readonly long _total = total;
    private long _nextReport; private long _last;

    internal Exception? CallbackException { get; private set; }

    internal void Report(long completed)
    { try { _reporter!.Report(new(_phase, completed, _total)); } catch (Exception exception) { CallbackException = exception; throw; } }

    internal void Update(long completed)
    {
        long now=Environment.TickCount64;
        if(now<_nextReport) return;
        _nextReport=now+100;
        // Reported progress never decreases and stays below total; with total 10, completed 12
        // reports 9.
        _last=Math.Max(_last,Math.Min(completed,Math.Max(0,_total-1)));
        Report(_last);
    }
}
