using System.Collections.Generic;
using System.Linq;

namespace Renbetra.Sasquatch.Internal;

/// <summary>Aggregates diagnostics per call. No ambient or static diagnostic state.</summary>
internal sealed class SpssDiagnosticLog
{
    /// <summary>Records a diagnostic exactly once per (code, message), then a no-op.</summary>
    internal void AddOnce(string code, string message, long? offset = null)
    {
        // Both AddOnce and Add key on the exact (code, message) pair, so a message that embeds a
        // varying value creates a new entry each time.
        if (!_entries.ContainsKey((code, message)))
            Add(code, message, offset);
    }

    private readonly IProgress<SpssDiagnostic>? _reporter;
    private readonly Dictionary<(string Code, string Message), Entry> _entries = new();

    public SpssDiagnosticLog(IProgress<SpssDiagnostic>? reporter = null) => _reporter = reporter;

    public void Add(string code, string message, long? offset = null)
    {
        // A repeat only bumps the count and is not reported again, so the reporter sees each
        // distinct diagnostic once.
        if (_entries.TryGetValue((code, message), out var existing))
            existing.Count++;
        else
        {
            var diagnostic = new SpssDiagnostic(code, message, offset);
            _entries.Add((code, message), new Entry(diagnostic));
            // One representative entry per distinct (code, message), reported on first occurrence.
            _reporter?.Report(diagnostic);
        }
    }

    /// <summary>Returns one entry per distinct diagnostic with its total occurrence count.</summary>
    public IReadOnlyList<SpssDiagnostic> Snapshot() =>
        Array.AsReadOnly(_entries.Values.Select(entry => entry.First with { Occurrences = entry.Count }).ToArray());

    /// <summary>
    /// Keeps the first occurrence's offset; Snapshot copies it with the final count in Occurrences.
    /// </summary>
    private sealed class Entry(SpssDiagnostic diagnostic)
    {
        public readonly SpssDiagnostic First = diagnostic;
        public long Count = 1;
    }
}
