using System;

namespace Renbetra.Catalog.Reports.DocumentGeneration;

/// <summary>
/// Identifies a compile failure whose native process cleanup cannot be proven complete.
/// The original compiler failure remains primary; the termination failure and the ongoing
/// termination task remain available for diagnosis.
/// </summary>
public sealed class TypstTerminationException(int processId, Exception failure, Exception terminationFailure, Task termination)
    : InvalidOperationException(failure.Message, failure)
{
    /// <summary>
    /// Captured before the Process was disposed, so it stays valid after recovery releases the
    /// process.
    /// </summary>
    public int ProcessId { get; } = processId;
    public Exception TerminationFailure { get; } = terminationFailure;
    /// <summary>
    /// Completes when recovery gives the compiler slot back. It faults if recovery itself fails,
    /// and then the slot stays reserved.
    /// </summary>
    public Task Termination { get; } = termination;
}
