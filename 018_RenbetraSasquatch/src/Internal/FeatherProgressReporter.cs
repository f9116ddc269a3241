/*
 * Forwards progress to up to two optional sinks: one for reader progress tagged with a fixed
 * phase, and one for interchange progress. Start reports zero of the total and records the time.
 * Intermediate reports only once at least 100 ms have passed since the last report, and Complete
 * always reports done, with completed equal to total.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class FeatherProgressReporter(
    IProgress<FeatherProgress>? reader,
    FeatherProgressPhase phase,
    IProgress<InterchangeProgress>? writer = null)
{
    IProgress<FeatherProgress>? _reader = reader;
    FeatherProgressPhase _phase = phase;
    IProgress<InterchangeProgress>? _writer = writer;
    long _last;

    internal void Start(
        long total)
    {
        if (_reader is not null || _writer is not null)
        {
            _last = System.Diagnostics.Stopwatch.GetTimestamp();
            Report(0, total, false);
        }
    }

    internal void Intermediate(
        long completed,
        long total)
    {
        if (_reader is null && _writer is null) return;
        long current = System.Diagnostics.Stopwatch.GetTimestamp();
        if (System.Diagnostics.Stopwatch.GetElapsedTime(_last, current)
            .TotalMilliseconds < 100d) return;
        _last = current;
        Report(completed, total, false);
    }

    internal void Complete(
        long completed)
        => Report(completed, completed, true);

    void Report(
        long completed,
        long total,
        bool done)
    {
        _reader?.Report(new(_phase, completed, total, done));
        _writer?.Report(new(completed, total, done));
    }
}
