/*
 * Drives the curation review screen by reading state from the injected curation service and
 * turning it into labels, CSS class names and selection state for the markup. User actions go to
 * that service: running or cancelling checks, applying, applying all or undoing fixes, and
 * dismissing or restoring findings. The service's StateChanged event triggers a re-render through
 * InvokeAsync. Selection is kept as a test id plus raw page and focus indexes, which computed
 * properties clamp against current counts, so the raw values can go stale without breaking
 * indexing. Opening or closing a data file clears all of that state. After the first render a
 * JavaScript module gets a reference to this component so shortcut keys reach OnCurationKeyAsync,
 * and DisposeAsync undoes the event hooks and the module.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.IO;

namespace ZentaNex.DesktopBlazor.DatasetViews;

/// <summary>
/// The curation review view: a checklist of checks on the left, and the selected
/// check's status, findings, inline fixes, navigation, dismissals, and history on
/// the right.
/// </summary>
public partial class CurationView : ComponentBase, IAsyncDisposable
{
    [Inject] public required CurationViewService Curation { get; set; }
    [Inject] public required IToastService ToastService { get; set; }
    [Inject] public required DataFileService DataFileService { get; set; }
    [Inject] public required ViewNavigationService ViewNavigation { get; set; }
    [Inject] public required IJSRuntime JS { get; set; }

    /// <summary>
    /// Cascaded from the enclosing shell. When it is null, OnCurationKeyAsync treats the view as
    /// inactive and value label set navigation does nothing.
    /// </summary>
    [CascadingParameter] public Shell? Shell { get; set; }

    /// <summary>
    /// Null, or an id no longer in the list, makes SelectedTest fall back to the first test.
    /// </summary>
    private int? selectedTestId;
    /// <summary>
    /// Raw focus index. Read it through FocusedFindingIndex, which clamps it to the active findings
    /// of the selected test.
    /// </summary>
    private int focusedFindingIndex;
    private const int FindingsPageSize = 50;
    private bool isDismissNoteOpen;
    private string dismissNoteText = string.Empty;
    private string fixInputText = string.Empty;
    /// <summary>
    /// Page numbers for the dismissed and session-fix lists. They are clamped to the last existing
    /// page by DismissedPageStart and FixedPageStart rather than here.
    /// </summary>
    private int dismissedPage;
    private int fixedPage;

    /// <summary>
    /// Start of the page holding the focused finding. For example, index 123 gives 123 / 50 = 2, so
    /// the page starts at 100.
    /// </summary>
    private int ActivePageStart => (FocusedFindingIndex / FindingsPageSize) * FindingsPageSize;

    private int DismissedPageStart
    {
        get
        {
            int count = SelectedTest?.DismissedFindings.Count ?? 0;
            // Last valid page index: counts 0 through 50 give 0 and 51 gives 1. So a stored page
            // of 3 with 60 dismissed findings yields a start of 50.
            int pages = Math.Max(0, (count - 1) / FindingsPageSize);
            return Math.Min(dismissedPage, pages) * FindingsPageSize;
        }
    }

    private int FixedPageStart
    {
        get
        {
            // Same clamping as DismissedPageStart, over the session fixes recorded for the
            // selected test.
            int count = SessionFixesForSelectedTest.Count;
            int pages = Math.Max(0, (count - 1) / FindingsPageSize);
            return Math.Min(fixedPage, pages) * FindingsPageSize;
        }
    }

    /// <summary>
    /// Falls back to the first test when nothing matches, and is null only when the service has no
    /// tests.
    /// </summary>
    private CurationTestState? SelectedTest =>
        Curation.Tests.FirstOrDefault(test => test.Check.Id == selectedTestId)
        ?? Curation.Tests.FirstOrDefault();

    private int FocusedFindingIndex
    {
        get
        {
            int count = SelectedTest?.ActiveFindings.Count ?? 0;
            // With no active findings the index is 0, so callers must check the count before
            // indexing. Otherwise a stale index of 9 with 4 findings reads as 3.
            return count == 0 ? 0 : Math.Clamp(focusedFindingIndex, 0, count - 1);
        }
    }

    // The view's key target, registered with the script once so the curation
    // shortcuts work without a click first.
    private ElementReference viewRoot;

    private IJSObjectReference? jsModule;
    private DotNetObjectReference<CurationView>? selfRef;
    private bool keysRegistered;
    private const int RecentFindingsShown = 8;

    protected override void OnInitialized()
    {
        // All three subscriptions are removed in DisposeAsync.
        Curation.StateChanged += OnCurationStateChanged;
        DataFileService.FileOpened += OnFileChanged;
        DataFileService.FileClosed += OnFileChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registers only on the first render, so the script holds a single reference to this
        // component.
        if (!firstRender || keysRegistered) return;
        keysRegistered = true;

        // The module is kept so DisposeAsync can call unregister on it later.
        jsModule = await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/ZentaNex.Blazor/js/curationView.js");
        selfRef = DotNetObjectReference.Create(this);
        // The script gets the root element and a .NET reference, through which it calls
        // OnCurationKeyAsync.
        await jsModule.InvokeVoidAsync("register", viewRoot, selfRef);
    }

    private void OnCurationStateChanged(object? sender, EventArgs e)
        => InvokeAsync(StateHasChanged);

    private void OnFileChanged(object? sender, EventArgs e)
    {
        // A different file means different findings, so the selection, pages, focus and both text
        // inputs all start over.
        selectedTestId = null;
        dismissedPage = 0;
        fixedPage = 0;
        focusedFindingIndex = 0;
        isDismissNoteOpen = false;
        dismissNoteText = string.Empty;
        fixInputText = string.Empty;
        InvokeAsync(StateHasChanged);
    }

    private async Task RunChecksAsync()
    {
        // Ignores a second request while a run is in progress.
        if (Curation.IsRunning) return;

        // Read before awaiting the run, because the HasRunOnce check after it can see a different
        // value.
        bool firstRun = !Curation.HasRunOnce;

        // The callback lets the service route its work through this component's InvokeAsync.
        CurationRunResult result = await Curation.RunAsync(action => InvokeAsync(action));

        // The cancellation toast is shown only while a data file is still loaded.
        if (result == CurationRunResult.Cancelled
            && DataFileService.DataFrameContext is not null)
        {
            ToastService.ShowInfo("Checks cancelled");
        }

        // A failure message ends the handler after its warning, leaving selection, focus and
        // inputs as they were.
        string? failure = Curation.RunFailureMessage;
        if (failure is not null)
        {
            ToastService.ShowWarning(failure);
            return;
        }

        // With no run ever completed there are no results to select.
        if (!Curation.HasRunOnce)
        {
            return;
        }

        // First select at the first test with something to read; after that the
        // selection the user made survives the re-run.
        if (firstRun || SelectedTest is null)
        {
            // When no enabled test has active findings this falls back to the first test, or to
            // null if the list is empty.
            CurationTestState? attention = Curation.Tests.FirstOrDefault(
                test => test.IsEnabled && test.ActiveFindings.Count > 0);
            selectedTestId = (attention ?? Curation.Tests.FirstOrDefault())?.Check.Id;
        }

        // Findings were recomputed, so focus returns to the first one and any half-typed input is
        // dropped.
        focusedFindingIndex = 0;
        ResetInputs();

        // Only a completed run gets the summary toast. A cancelled run was already reported above.
        if (result == CurationRunResult.Completed)
        {
            if (Curation.LastRunAt is DateTimeOffset ranAt)
            {
                ToastService.ShowSuccess(
                    "Checks complete",
                    $"{Curation.IssueFindingCount:N0} issues and {Curation.SuggestionFindingCount:N0} suggestions at {ranAt.ToLocalTime():HH:mm}");
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Asks a run in progress to stop. The checks already finished keep their results.
    /// </summary>
    private void CancelRun() => Curation.CancelRun();

    /// <summary>
    /// Path.GetFileName returns null for a null name, so this yields an empty string when no file
    /// is open.
    /// </summary>
    private string RunFileName => Path.GetFileName(DataFileService.ParquetFileName) ?? string.Empty;

    private int RunVariableCount
    {
        get
        {
            DataFrameContext? context = DataFileService.DataFrameContext;
            return context is null
                ? 0
                : context.Columns.Count(column => !column.GetIsFlaggedMissingValues(DataFileService.MetadataContext));
        }
    }

    private long RunRowCount
    {
        get
        {
            DataFrameContext? context = DataFileService.DataFrameContext;
            return context is null ? 0 : context.Frame.GetRecordCount(DataFileService.MetadataContext);
        }
    }

    private int RunValueLabelSetCount => DataFileService.DataFrameContext?.ValueLabels.Count ?? 0;

    /// <summary>
    /// Measured against the current clock on each read, so the value grows between renders.
    /// </summary>
    private TimeSpan RunElapsed =>
        Curation.RunStartedAt is DateTimeOffset startedAt
            ? DateTimeOffset.Now - startedAt
            : TimeSpan.Zero;

    private int RunFindingTotal => Curation.RunIssueCount + Curation.RunSuggestionCount;

    private CurationTestState? RunningTest =>
        Curation.RunningCheckId is int checkId
            ? Curation.Tests.FirstOrDefault(test => test.Check.Id == checkId)
            : null;

    /// <summary>1-based position of the running test among the tests that run, for the "T of N".</summary>
    private int RunningTestIndex
    {
        get
        {
            // Looks up the running check among the tests in this run.
            IReadOnlyList<CurationTestState> runTests = Curation.RunTests;
            for (int i = 0; i < runTests.Count; i++)
            {
                if (runTests[i].Check.Id == Curation.RunningCheckId)
                {
                    return i + 1;
                }
            }

            // When no running check is found, for example between checks with 3 completed, this
            // shows the next position, 4.
            return Curation.RunCompletedCount + 1;
        }
    }

    private string SegmentFootText
    {
        get
        {
            if (Curation.IsCancelling)
            {
                return "tests finished, their results are kept";
            }

            return Curation.RunningCheckId is not null
                ? "tests finished, one running"
                : "tests finished";
        }
    }

    private string OnThisTestText
    {
        get
        {
            // Returns empty when no check is running.
            if (Curation.RunningCheckStartedAt is not DateTimeOffset startedAt)
            {
                return string.Empty;
            }

            TimeSpan elapsed = DateTimeOffset.Now - startedAt;
            // For example, 75 seconds gives "1 min 15 s" and 42 seconds gives "42 s". Math.Max
            // keeps a start time slightly ahead of the clock from showing a negative count.
            return elapsed.TotalMinutes >= 1
                ? $"{(int)elapsed.TotalMinutes} min {elapsed.Seconds} s on this test"
                : $"{Math.Max(0, (int)elapsed.TotalSeconds)} s on this test";
        }
    }

    private static string FormatClock(TimeSpan elapsed)
    {
        // A negative span, as when the start time is ahead of the clock, shows as 0:00.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // For example, 3725 seconds gives "1:02:05" and 65 seconds gives "1:05". Hours appear only
        // from one hour on.
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes}:{elapsed.Seconds:00}";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Short durations keep one decimal, so 2.34 seconds gives "2.3 s".
        if (duration.TotalSeconds < 10)
        {
            return $"{duration.TotalSeconds:0.0} s";
        }

        // The cast truncates, so 42.8 seconds gives "42 s" and 125 seconds gives "2 min 5 s".
        return duration.TotalMinutes >= 1
            ? $"{(int)duration.TotalMinutes} min {duration.Seconds} s"
            : $"{(int)duration.TotalSeconds} s";
    }

    private static string FindingCountText(CurationRunActivity entry)
    {
        string noun = entry.Severity == CurationCheckSeverity.Issue ? "issue" : "suggestion";
        // A count of one is singular. Any other count, including 0, gets the plural and thousands
        // separators.
        return entry.FindingCount == 1 ? $"1 {noun}" : $"{entry.FindingCount:N0} {noun}s";
    }

    private string? PillText(CurationTestState test)
    {
        // The branches run in priority order: the running check shows its progress, then off, not
        // run, failed, and finally the active finding count. Null means no pill is shown.
        if (Curation.IsRunning && test.Check.Id == Curation.RunningCheckId)
        {
            return $"{CheckProgressPercent}%";
        }

        if (!test.IsEnabled)
        {
            // Off has no result to show until a run has happened for this file.
            return Curation.HasRunOnce || Curation.IsRunning ? "Off" : null;
        }

        if (!test.HasRun)
        {
            return null;
        }

        if (test.RunState == CurationTestRunState.Failed)
        {
            return "!";
        }

        // A test that ran with no active findings shows no pill.
        return test.ActiveFindings.Count > 0 ? test.ActiveFindings.Count.ToString("N0") : null;
    }

    private string PillClass(CurationTestState test)
    {
        // Same precedence as PillText, so the class and the text describe the same state.
        if (Curation.IsRunning && test.Check.Id == Curation.RunningCheckId)
        {
            return "running";
        }

        if (!test.IsEnabled)
        {
            return "off";
        }

        // A failed check is styled as an issue even when its severity is a suggestion.
        if (test.RunState == CurationTestRunState.Failed)
        {
            return "issue";
        }

        return test.Check.Severity == CurationCheckSeverity.Issue ? "issue" : "suggestion";
    }

    // Segment class for one test during the run.
    private string SegmentClass(CurationTestState test)
    {
        // Completed checks show their outcome, the running one shows running or stopping, and all
        // others show waiting.
        if (Curation.RunCompletedCheckIds.Contains(test.Check.Id))
        {
            if (test.RunState == CurationTestRunState.Failed) return "failed";
            if (test.ActiveFindings.Count == 0) return "passed";
            return test.Check.Severity == CurationCheckSeverity.Issue ? "issue" : "suggestion";
        }

        return test.Check.Id == Curation.RunningCheckId
            ? (Curation.IsCancelling ? "stopping" : "running")
            : "waiting";
    }

    private string? ActivityRowClass(CurationRunActivity entry, bool isLatest)
    {
        // Only the newest activity row is highlighted, and only when it is a check start or a
        // cancel request.
        if (!isLatest) return null;
        return entry.Kind switch
        {
            CurationRunActivityKind.CheckStarted => "current",
            CurationRunActivityKind.CancelRequested => "stopping",
            _ => null
        };
    }

    private string? RailRowClass(CurationTestState test)
    {
        // During a run the row highlight follows the running check instead of the user's
        // selection.
        if (Curation.IsRunning)
        {
            return test.Check.Id == Curation.RunningCheckId ? "running" : null;
        }

        return test.Check.Id == selectedTestId ? "selected" : null;
    }

    private void SelectTest(CurationTestState test)
    {
        // A new test starts on the first page of each list, with focus on its first finding and
        // empty inputs.
        selectedTestId = test.Check.Id;
        dismissedPage = 0;
        fixedPage = 0;
        focusedFindingIndex = 0;
        ResetInputs();
    }

    private void ToggleTest(CurationTestState test)
    {
        // Passes the opposite of the state read at click time. Focus is reset only when the
        // toggled test is the selected one.
        Curation.SetTestEnabled(test.Check.Id, !test.IsEnabled);
        if (test.Check.Id == selectedTestId)
        {
            focusedFindingIndex = 0;
            ResetInputs();
        }
    }

    private void FocusFinding(int index)
    {
        // The index is stored as given, and FocusedFindingIndex clamps it on read.
        focusedFindingIndex = index;
        ResetInputs();
    }

    private void FocusNext()
    {
        int count = SelectedTest?.ActiveFindings.Count ?? 0;
        if (count == 0) return;
        // Steps from the clamped position, not the raw one, and stops at the last finding instead
        // of wrapping.
        focusedFindingIndex = Math.Min(FocusedFindingIndex + 1, count - 1);
        ResetInputs();
    }

    private void FocusPrevious()
    {
        if ((SelectedTest?.ActiveFindings.Count ?? 0) == 0) return;
        // Stops at the first finding and does not wrap to the last.
        focusedFindingIndex = Math.Max(FocusedFindingIndex - 1, 0);
        ResetInputs();
    }

    private async Task ApplyFixAsync(CurationFinding finding, CurationFix fix)
    {
        // A fix that needs typed text is not sent while the input is blank or whitespace.
        if (fix.RequiresInput && string.IsNullOrWhiteSpace(fixInputText))
        {
            return;
        }

        CurationFixResult result = await Curation.ApplyFixAsync(finding.Id, fix, fixInputText);

        // Inputs are cleared only when the fix applied, so after a refusal the typed text stays
        // for correction.
        if (result.Outcome == CurationFixOutcome.Applied)
        {
            ResetInputs();
        }
        else if (result.Message is not null)
        {
            ToastService.ShowWarning(result.Message);
        }
    }

    private async Task FixAllAsync(CurationTestState test)
    {
        // Focus and inputs reset only when at least one fix was applied, because the finding list
        // changed.
        int applied = await Curation.ApplyAllAsync(test.Check.Id);
        if (applied > 0)
        {
            focusedFindingIndex = 0;
            ResetInputs();
        }
    }

    private async Task UndoAsync(CurationSessionFix sessionFix)
    {
        // Only a returned message is shown. A silent undo relies on the StateChanged event to
        // re-render.
        CurationFixResult result = await Curation.UndoAsync(sessionFix);
        if (result.Message is not null)
        {
            ToastService.ShowWarning(result.Message);
        }
    }

    private void Restore(CurationDismissedFinding dismissed)
        => Curation.Restore(dismissed.Finding.Id);

    private void OpenDismissNote()
    {
        isDismissNoteOpen = true;
        dismissNoteText = string.Empty;
    }

    private void CloseDismissNote()
    {
        isDismissNoteOpen = false;
        dismissNoteText = string.Empty;
    }

    private Task ConfirmDismissAsync(CurationFinding finding)
    {
        // The note text may be empty. The shortcut path passes null instead.
        Curation.Dismiss(finding.Id, dismissNoteText);
        CloseDismissNote();
        ResetInputs();
        // The work is synchronous, and the Task return lets it share the async key handler with
        // ApplyFixAsync.
        return Task.CompletedTask;
    }

    private async Task OnFixInputKeyDown(KeyboardEventArgs args)
    {
        // Enter applies the focused finding's first fix that takes input, if it has one.
        if (args.Key == "Enter" && FocusedFinding() is { } finding && InputFix(finding) is { } fix)
        {
            await ApplyFixAsync(finding, fix);
        }
    }

    private async Task OnDismissInputKeyDown(KeyboardEventArgs args)
    {
        // Enter confirms the dismissal for the focused finding, and Escape closes the note without
        // dismissing.
        if (args.Key == "Enter" && FocusedFinding() is { } finding)
        {
            await ConfirmDismissAsync(finding);
        }
        else if (args.Key == "Escape")
        {
            CloseDismissNote();
        }
    }

    /// <summary>Keys that work while curation is the active workspace.</summary>
    [JSInvokable]
    public async Task OnCurationKeyAsync(string key)
    {
        // The script calls in regardless of context, so keys are ignored unless the shell shows
        // this view, results exist and no run is active.
        if (Shell?.ActiveViewKey != "curation"
            || !Curation.HasRunOnce
            || Curation.IsRunning)
        {
            return;
        }

        CurationTestState? test = SelectedTest;
        // Every shortcut acts on findings, so a missing, disabled or empty test makes them all do
        // nothing.
        if (test is null || !test.IsEnabled || test.ActiveFindings.Count == 0)
        {
            return;
        }

        switch (key)
        {
            case "n":
                FocusNext();
                break;
            case "p":
                FocusPrevious();
                break;
            // The shortcut dismisses at once with no note, without opening the note box.
            case "d":
                if (FocusedFinding() is { } toDismiss)
                {
                    Curation.Dismiss(toDismiss.Id, null);
                    ResetInputs();
                }
                break;
            case "Enter":
                // Uses the primary fix, or the first fix if none is marked primary. A finding with
                // no fixes is left alone.
                if (FocusedFinding() is { } toFix
                    && (toFix.Fixes.FirstOrDefault(fix => fix.IsPrimary) ?? toFix.Fixes.FirstOrDefault())
                    is { } primaryFix)
                {
                    await ApplyFixAsync(toFix, primaryFix);
                }
                break;
            case "Escape":
                CloseDismissNote();
                break;
        }

        // Calls from JavaScript do not trigger a render on their own, so one is requested here.
        StateHasChanged();
    }

    private async Task NavigateAsync(CurationFinding finding, CurationNavigationTarget target)
    {
        switch (target.Kind)
        {
            case CurationNavigationKind.Variable:
                // A variable target without an entity id does nothing.
                if (target.EntityId is Guid variableId)
                {
                    ViewNavigation.RequestVariableFocus(variableId);
                }
                break;
            case CurationNavigationKind.ValueLabelSet:
                // The value label set opens in the shell's library, passing the entity id.
                if (Shell is not null)
                {
                    await Shell.OpenLibraryAsync("valueLabelSets", target.EntityId);
                }
                break;
            case CurationNavigationKind.DatasetMetadata:
                // The form opens at the field the finding's fixes edit: the description or the label.
                bool description = finding.Fixes.Any(fix => fix is
                    ReplaceWordFix { Field.Kind: CurationFieldKind.RepresentationDescription }
                    or ReplaceFieldTextFix { Field.Kind: CurationFieldKind.RepresentationDescription });
                // Any other field kind, or a finding with no fixes, opens the form at the label.
                ViewNavigation.RequestMetadataField(description ? PropertyUris.DescriptionUri : PropertyUris.LabelUri);
                break;
        }
    }

    private static string NavigationLabel(CurationNavigationTarget target) => target.Kind switch
    {
        CurationNavigationKind.Variable => "Open in Variables",
        CurationNavigationKind.ValueLabelSet => "Open set in the Library",
        _ => "Open in Metadata"
    };

    private CurationFinding? FocusedFinding()
    {
        CurationTestState? test = SelectedTest;
        if (test is null || test.ActiveFindings.Count == 0)
        {
            return null;
        }

        // Safe to index: the count is above zero, so FocusedFindingIndex lies within the list.
        return test.ActiveFindings[FocusedFindingIndex];
    }

    private static CurationFix? InputFix(CurationFinding finding)
        => finding.Fixes.FirstOrDefault(fix => fix.RequiresInput);

    private string RunButtonLabel
    {
        get
        {
            if (Curation.IsRunning)
            {
                return "Running checks...";
            }

            return Curation.HasRunOnce ? "Run checks again" : "Run checks";
        }
    }

    /// <summary>
    /// Rounded to the nearest percent and capped at 100. For example, 0.996 gives 100, and a
    /// fraction above 1 still shows 100.
    /// </summary>
    private int ProgressPercent => Math.Min(100, (int)Math.Round(Curation.RunProgressFraction * 100));
    private int CheckProgressPercent => Math.Min(100, (int)Math.Round(Curation.RunningCheckFraction * 100));

    private string RailSummaryText
    {
        get
        {
            if (Curation.IsRunning)
            {
                return $"{Curation.RunCompletedCount:N0} of {Curation.RunTests.Count:N0} tests finished";
            }

            // Also treated as not run when no last-run time is recorded.
            if (!Curation.HasRunOnce || Curation.LastRunAt is not DateTimeOffset ranAt)
            {
                return $"{Curation.Tests.Count:N0} tests, not yet run for this file";
            }

            string counts = $"{Curation.IssueFindingCount:N0} issues, " +
                            $"{Curation.SuggestionFindingCount:N0} suggestions, " +
                            $"{Curation.PassedTestCount:N0} passed";

            // A cancelled run reports how many of its tests finished before the counts.
            return Curation.LastRunCancelled
                ? $"Cancelled at {ranAt.ToLocalTime():HH:mm} after {Curation.LastRunCompletedCheckCount:N0} of {Curation.LastRunCheckCount:N0} tests: {counts}"
                : $"Last run {ranAt.ToLocalTime():HH:mm}: {counts}";
        }
    }

    private string RailFooterText
    {
        get
        {
            string text = $"{Curation.EnabledTestCount:N0} of {Curation.Tests.Count:N0} tests on";
            // The dismissed count is appended only when it is above zero.
            if (Curation.DismissedCount > 0)
            {
                text += $", {Curation.DismissedCount:N0} dismissed";
            }

            return text;
        }
    }

    private IReadOnlyList<CurationSessionFix> SessionFixesForSelectedTest
    {
        get
        {
            CurationTestState? test = SelectedTest;
            if (test is null)
            {
                return Array.Empty<CurationSessionFix>();
            }

            // Builds a new filtered list on each read, and FixedPageStart reads it again for its
            // count.
            return Curation.SessionFixes.Where(sessionFix => sessionFix.TestId == test.Check.Id).ToList();
        }
    }

    /// <summary>
    /// Splits a finding's quote into the text before, the matched part to
    /// highlight, and the text after (BodyHighlight).
    /// </summary>
    private static (string Before, string Match, string After) SplitBodyHighlight(CurationFinding finding)
    {
        // Uses an ordinal search and only the first occurrence. For example, the body "the cat
        // sat" with the match "cat" splits into "the ", "cat" and " sat".
        string? match = finding.BodyHighlight;
        if (!string.IsNullOrEmpty(match))
        {
            int index = finding.Body.IndexOf(match, StringComparison.Ordinal);
            if (index >= 0)
            {
                return (
                    finding.Body[..index],
                    match,
                    finding.Body[(index + match.Length)..]);
            }
        }

        // With no highlight, or one not found in the body, the whole body is returned as the first
        // part and nothing is highlighted.
        return (finding.Body, string.Empty, string.Empty);
    }

    private void ResetInputs()
    {
        // Called whenever the focused finding may change, so text typed for one finding never
        // applies to another.
        fixInputText = string.Empty;
        isDismissNoteOpen = false;
        dismissNoteText = string.Empty;
    }

    // Dot class for the check list: hollow when the check is off or has not run,
    // otherwise its result.
    private string DotClass(CurationTestState test)
    {
        // Failure is checked before findings, so a failed check shows as an issue even if it has
        // findings of lower severity.
        if (Curation.IsRunning && test.Check.Id == Curation.RunningCheckId)
        {
            return "running";
        }

        if (!test.IsEnabled || !test.HasRun)
        {
            return "hollow";
        }

        if (test.RunState == CurationTestRunState.Failed)
        {
            return "issue";
        }

        if (test.ActiveFindings.Count > 0)
        {
            return test.Check.Severity == CurationCheckSeverity.Issue ? "issue" : "suggestion";
        }

        return "passed";
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooks the same three handlers added in OnInitialized.
        Curation.StateChanged -= OnCurationStateChanged;
        DataFileService.FileOpened -= OnFileChanged;
        DataFileService.FileClosed -= OnFileChanged;

        if (jsModule is not null)
        {
            try
            {
                // Unregisters before disposing the module, so the script stops calling a .NET
                // reference that is about to be released.
                await jsModule.InvokeVoidAsync("unregister");
                await jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The connection is gone; there is nothing left to unregister.
            }
        }

        // Released last, after the script no longer uses it. It is null if no render ever
        // happened.
        selfRef?.Dispose();
    }
}
