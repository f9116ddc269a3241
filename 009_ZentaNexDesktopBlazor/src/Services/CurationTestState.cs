using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>One curation test plus the session-scoped results of running it.</summary>
public sealed class CurationTestState
{
    /// <summary>The test this state wraps.</summary>
    public required ICurationCheck Check { get; init; }

    /// <summary>Whether the test is switched on for this session. Defaults on.</summary>
    public bool IsEnabled { get; internal set; } = true;

    /// <summary>The test's run state for this session.</summary>
    public CurationTestRunState RunState { get; internal set; } = CurationTestRunState.NotRun;

    /// <summary>The active findings from the most recent run. Empty when passed or not run.</summary>
    public List<CurationFinding> ActiveFindings { get; } = new();

    /// <summary>Findings the curator has acknowledged but chosen to leave as they are.</summary>
    public List<CurationDismissedFinding> DismissedFindings { get; } = new();

    /// <summary>The message that explains why the test could not run.</summary>
    public string? FailureMessage { get; internal set; }

    /// <summary>The note shown when the test passed.</summary>
    public string? PassNote { get; internal set; }

    /// <summary>True when the last result was completed or failed.</summary>
    public bool HasRun => RunState is CurationTestRunState.Completed or CurationTestRunState.Failed;

    /// <summary>True when the test ran to completion and raised nothing.</summary>
    public bool Passed => RunState == CurationTestRunState.Completed && ActiveFindings.Count == 0;

    /// <summary>
    /// True when the test can offer the button that applies its fixes to every affected
    /// dataset at once rather than to the open one alone.
    /// </summary>
    public bool SupportsFixAll => Check.Id == 108;
}
