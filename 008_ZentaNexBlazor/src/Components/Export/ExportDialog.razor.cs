/*
 * Runs an export dialog for three kinds of content: data exports, metadata documents and
 * dictionaries. Each option change goes through MarkChanged, which recounts changed options,
 * rechecks whether the output exists and asks ReinspectScheduler for a background check. That
 * check is ReadAsync, which fills the report, preview, descriptor or summary and records the
 * fingerprint of the options it saw, so Stale can tell whether the shown result still matches.
 * ExportAsync first flushes any stale or pending check, then runs WriteCoreAsync only when Status
 * allows it. One CancellationTokenSource serves both checks and the write, and CancelAsync,
 * FillInAsync and DisposeAsync cancel it and wait for work in flight.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Progress;
using ZentaNex.Blazor.Components.Dialogs;
using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
using Serilog;
using System.Diagnostics;
using System.Text.Json;

using Size16 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;
namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// Exports a dataset, a metadata document or a data dictionary to a file. Options are
/// checked in the background as they change, and progress is shown while the file is
/// written.
/// </summary>
public partial class ExportDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Sends each progress report onto the component's synchronization context with InvokeAsync, so
    /// OnProgress can change state and call StateHasChanged there; the returned task is not
    /// awaited, so Report does not wait for the update.
    /// </summary>
    private sealed class WriteProgress(ExportDialog owner) : IProgress<DatasetProgress>
    {
        public void Report(DatasetProgress value) =>
            owner.InvokeAsync(() => owner.OnProgress(value));
    }

    /// <summary>
    /// Fingerprint of the options seen by the last finished check, whether it succeeded or failed;
    /// comparing it with Fingerprint() decides whether a new check is needed.
    /// </summary>
    private string inspectedFingerprint = string.Empty;

    /// <summary>
    /// Shared by the checks and the write; cancelled by CancelAsync, FillInAsync and DisposeAsync,
    /// and disposed only at the end of DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();

    /// <summary>
    /// Ties LifetimeToken to CancelAsync; disposed in DisposeAsync so it stops firing once the
    /// component is gone.
    /// </summary>
    private CancellationTokenRegistration lifetimeRegistration;
    private readonly Stopwatch writeClock = new();
    /// <summary>
    /// Assigned in OnInitialized, so members that read it, such as Checking, must not run before
    /// that.
    /// </summary>
    private ReinspectScheduler scheduler = null!;

    private DatasetExportReport? report;
    private ExportPreview? preview;

    /// <summary>
    /// The CSVW descriptor preview; ReadAsync sets it only when a data export writes CSVW and its
    /// report can be written, and otherwise sets it to null.
    /// </summary>
    private ExportPreview? descriptor;

    private ExportSummary? summary;
    private IReadOnlyList<ImportNote> notes = [];
    private Exception? prepareError;
    private Exception? writeError;

    /// <summary>
    /// Diagnostics returned by the finished write; RefreshNotes combines them with the report into
    /// the notes.
    /// </summary>
    private IReadOnlyList<DatasetExportDiagnostic>? writtenDiagnostics;

    private DatasetProgress? progress;
    private Task? writeTask;
    private double writeSeconds;

    /// <summary>
    /// Options that differ from their defaults, plus one when the CSVW choice differs from its
    /// initial value.
    /// </summary>
    private int changedOptions;
    private int? selectedColumn;

    private bool writing;
    private bool done;
    private bool optionsOpen;
    private bool notesOpen;
    private bool targetExists;
    /// <summary>
    /// First output path that TargetExists found on disk, or null when none exists.
    /// </summary>
    private string? existingOutput;

    /// <summary>False while the variables are shown, <c>true</c> while the CSVW descriptor is.</summary>
    private bool showDescriptor;

    private bool disposed;
    private bool focusOptionsButton;
    private ElementReference optionsButton;

    [Parameter] public required ExportContent Content { get; set; }

    [Parameter] public CancellationToken LifetimeToken { get; set; }

    [CascadingParameter] public IDialogInstance? Dialog { get; set; }

    [Inject] public IInteractionService InteractionService { get; set; } = null!;

    /// <summary>The written files or the property to fill in; null until either is known.</summary>
    public ExportDialogOutcome? Outcome { get; private set; }

    public DatasetExportReport? Report => report;
    public ExportPreview? Preview => preview;
    public ExportPreview? Descriptor => descriptor;
    public Exception? WriteError => writeError;

    public ExportPhase Phase => Status.Phase;

    private DataExportContent? Data => Content as DataExportContent;

    /// <summary>True while a check is pending or running. Shows the spinner.</summary>
    private bool Checking => scheduler.IsReading || scheduler.HasPending;

    /// <summary>
    /// A failed check never counts as stale here; MarkChanged still reschedules whenever an error
    /// is present.
    /// </summary>
    private bool Stale => prepareError is null && Fingerprint() != inspectedFingerprint;
    /// <summary>
    /// Stays true from the start of a write onward, including after it has succeeded.
    /// </summary>
    private bool Frozen => writing || done;

    private ExportState State => new(
        Checking, report, prepareError, writing, done, writeError,
        Content.TargetFileName, targetExists, Content.Overwrite);

    /// <summary>
    /// Recomputed on every read. A data export passes its format family, row and column counts and
    /// the first and third report counts, or zeros before a report exists. A dictionary passes its
    /// summary preview and text, and other content passes the rendered preview.
    /// </summary>
    public ExportStatus Status => Content switch
    {
        DataExportContent data => ExportReadiness.Evaluate(
            State, ExportFormatNames.Family(data.Settings.Target), data.RowCount, data.Columns.Count,
            report is not null ? ExportReadiness.Counts(report).Item1 : 0,
            report is not null ? ExportReadiness.Counts(report).Item3 : 0),
        DictionaryExportContent => ExportReadiness.EvaluateMetadata(State, MetadataPreview, Content.FormatLabel, SummaryText),
        _ => ExportReadiness.EvaluateMetadata(State, preview, Content.FormatLabel)
    };

    /// <summary>For a dictionary, a preview that carries only its summary; for any other
    /// document its rendered preview.</summary>
    private ExportPreview? MetadataPreview =>
        Content is DictionaryExportContent
            ? summary is not null ? new ExportPreview(null, "", Array.Empty<ExportIssue>(), summary) : null
            : preview;

    /// <summary>
    /// For example, 1200 variables, 3 sets and 1 file give "Ready to export. 1,200 variables, 3
    /// value label sets, 1 file." The N0 format adds the group separator of the current culture.
    /// </summary>
    private string? SummaryText => summary is null ? null :
        $"Ready to export. {summary.VariableCount:N0} variables, {summary.ValueLabelSetCount:N0} value label sets, " +
        $"{summary.Files.Count} {(summary.Files.Count == 1 ? "file" : "files")}.";
    /// <summary>
    /// A Ready phase whose text does not begin with "Ready" counts as a warning, and StatusIcon
    /// then shows a warning instead of a checkmark; the ordinal test is case-sensitive.
    /// </summary>
    private bool StatusWarns => Status.Phase is ExportPhase.Ready && !Status.Text.StartsWith("Ready", StringComparison.Ordinal);
        private Icon StatusIcon => StatusWarns
            ? new Size16.Warning()
            : new Size16.Checkmark();

    private int ProgressPercent
    {
        get
        {
            // Reads the field once, so the checks and the division use the same update even if
            // OnProgress replaces it. For example, 250 of 1000 gives 25. A missing update or a
            // total of zero or less gives 0, and the result is clamped to 0 to 100.
            var update = progress;
            if (update is null || update.Total <= 0) return 0;
            return (int)Math.Clamp(update.Completed * 100 / update.Total, 0, 100);
        }
    }

    /// <summary>
    /// Only a data export whose report cannot be written has blockers; everything else returns an
    /// empty list.
    /// </summary>
    public IReadOnlyList<ExportBlocker> Blockers =>
        Data is { } data && report is { CanWrite: false }
            ? ExportReadiness.Blockers(report, data.Settings, data.Columns)
            : Array.Empty<ExportBlocker>();

    private IReadOnlyList<ExportFormatChoice> Formats => Content switch
    {
        MetadataExportContent metadata => metadata.Formats,
        DictionaryExportContent dictionary => dictionary.Formats,
        _ => Array.Empty<ExportFormatChoice>()
    };

    private string FormatKey => Content switch
    {
        MetadataExportContent metadata => metadata.FormatKey,
        DictionaryExportContent dictionary => dictionary.FormatKey,
        _ => string.Empty
    };

    /// <summary>
    /// Index and name pairs of the data columns; other content gives an empty list.
    /// </summary>
    private IReadOnlyList<(int, string)> ColumnNames =>
        Data?.Columns.Select(column => (column.Index, column.Name)).ToList()
        ?? new List<(int, string)>();

    private string HeaderSubtitle => string.IsNullOrWhiteSpace(Content.TargetFileName)
        ? "Export the current dataset"
        : Path.GetFileName(Content.TargetFileName);

    private string CloseTitle => done ? "Close" : "Cancel export";

    /// <summary>
    /// Names the existing file only when the first existing output path is not the target file name
    /// itself; the ordinal comparison treats paths differing in case as different.
    /// </summary>
    private string ExistingText =>
        existingOutput is not null && !string.Equals(existingOutput, Content.TargetFileName, StringComparison.Ordinal)
            ? Path.GetFileName(existingOutput) + " already exists."
            : "A file with this name already exists.";

    private Icon NotesChevron => notesOpen
        ? new Size16.ChevronDown()
        : new Size16.ChevronRight();

    private string NotesSummary
    {
        get
        {
            // Empty while the notes are expanded or before any report exists.
            if (notesOpen || report is null) return string.Empty;
            var counts = ExportReadiness.Counts(report);
            return ExportReadiness.NotesSummary(counts.Item1, counts.Item3);
        }
    }

    /// <summary>
    /// For example, label "Rows" with 1500 of 20000 gives "Rows: 1,500 of 20,000". Without a
    /// positive total it shows a non-empty label, or "Writing…".
    /// </summary>
    private string ProgressText => progress is { Total: > 0 } update
        ? $"{update.Label}: {update.Completed:N0} of {update.Total:N0}"
        : progress?.Label is { Length: > 0 } label ? label : "Writing…";

    protected override void OnInitialized()
    {
        // Cancelling the caller's lifetime token runs CancelAsync on the component's context.
        lifetimeRegistration = LifetimeToken.Register(() =>
        {
            _ = InvokeAsync(CancelAsync);
        });
        scheduler = new ReinspectScheduler(ReadAsync, RenderSettledAsync, cancellation.Token, CheckDelay);
        targetExists = TargetExists();
        changedOptions = ChangedOptionCount();
        // The descriptor is shown first only when CSVW is written and its settings ask for that.
        showDescriptor = Data is { } data && data.Csvw is { ShowFirst: true } && data.WritesCsvw;
        // Starts the first check without awaiting it, so the dialog renders while the check runs.
        _ = scheduler.FlushAsync();
    }

    /// <summary>
    /// Delay handed to the scheduler; virtual so a subclass can change it.
    /// </summary>
    protected virtual TimeSpan CheckDelay => TimeSpan.FromMilliseconds(400);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Set by CloseOptions; focusing after render ensures the element reference is bound, and
        // clearing the flag first makes it happen once.
        if (focusOptionsButton)
        {
            focusOptionsButton = false;
            await optionsButton.FocusAsync();
        }
    }

    /// <summary>
    /// Changes whenever a checked option changes. For a data export it appends the target file name
    /// when CSVW is written, because the descriptor names the data file. Metadata options are
    /// serialized by their runtime type, so properties of derived option types are included.
    /// </summary>
    private string Fingerprint() => Content switch
    {
        DataExportContent data => ExportReadiness.Fingerprint(data.Settings)
                                  + (data.WritesCsvw ? "|csvw|" + Path.GetFileName(Content.TargetFileName) : string.Empty),
        MetadataExportContent metadata => metadata.FormatKey + "|"
                                          + JsonSerializer.Serialize(metadata.Options, metadata.Options.GetType()),
        DictionaryExportContent dictionary => dictionary.FormatKey + "|"
                                              + JsonSerializer.Serialize(dictionary.Document),
        _ => string.Empty
    };

    public void MarkChanged()
    {
        changedOptions = ChangedOptionCount();
        targetExists = TargetExists();
        if (Data is not { WritesCsvw: true }) showDescriptor = false;
        // Reruns only when the options differ from the last checked ones or the last check failed,
        // so switching back to the checked options needs no new check.
        if (prepareError is not null || Fingerprint() != inspectedFingerprint) scheduler.Schedule();
    }
    
    public async Task CheckNowAsync() => await scheduler.FlushAsync();

    /// <summary>Waits until the last scheduled check has returned.</summary>
    public async Task WhenIdleAsync()
    {
        // Rechecks HasPending after each wait, so checks queued meanwhile are waited on as well;
        // failures are swallowed.
        while (scheduler.HasPending)
            await AwaitQuietly(scheduler.Current);
    }

    /// <summary>
    /// Checks the current options: prepares a data export, renders a metadata document or
    /// summarizes a dictionary, and remembers which options were checked.
    /// </summary>
    private async Task ReadAsync(CancellationToken token)
    {
        // Taken before awaiting, so edits made during the check leave the recorded fingerprint
        // behind the current one, and MarkChanged schedules another check.
        var fingerprint = Fingerprint();
        try
        {
            switch (Content)
            {
                case DataExportContent data:
                    report = await data.Prepare(data.Settings, token);
                    // When CSVW is written, the report's diagnostics also cover the CSVW metadata.
                    report = data.WritesCsvw
                        ? report with { Diagnostics = ExportReadiness.WithCsvwMetadata(report.Diagnostics) }
                        : report;
                    descriptor = data.WritesCsvw && report.CanWrite
                        ? await data.Csvw!.Describe(token)
                        : null;
                    break;
                case MetadataExportContent metadata:
                    preview = await metadata.Preview(token);
                    break;
                case DictionaryExportContent dictionary:
                    summary = dictionary.Summarize();
                    break;
            }
            // A check cancelled after its call returned does not record the fingerprint or clear
            // the error.
            token.ThrowIfCancellationRequested();
            inspectedFingerprint = fingerprint;
            prepareError = null;
            RefreshNotes();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Dialog went away while the job was being prepared.
        }
        catch (Exception exception)
        {
            // The fingerprint is recorded on failure too, and the error stays until a later check
            // succeeds.
            prepareError = exception;
            inspectedFingerprint = fingerprint;
        }
    }

    /// <summary>
    /// After disposal nothing is rendered.
    /// </summary>
    private Task RenderSettledAsync() => disposed ? Task.CompletedTask : InvokeAsync(StateHasChanged);

    private void RefreshNotes() => notes = Data is null
                                         ? Array.Empty<ImportNote>()
                                         : ExportReadiness.Notes(report, writtenDiagnostics, Data.Columns);

    private void OnTargetChanged(ChangeEventArgs args)
    {
        // Ignores non-data content, values that do not parse as a target, and the target already
        // chosen.
        if (Data is not { } data
            || !Enum.TryParse<DatasetExportTarget>(args.Value?.ToString(), out var target)
            || target == data.Settings.Target)
            return;

        // Compression choices differ between Feather and the other formats, so the old
        // choice must not carry over.
        if (target == DatasetExportTarget.Feather
            || data.Settings.Target == DatasetExportTarget.Feather)
        {
            data.Settings.Compression = DatasetExportCompression.None;
            // The dataset name follows the format too: Feather keeps its own name, the
            // others get a sanitized SAS name.
            var stem = Path.GetFileNameWithoutExtension(data.SourceFileName);
            data.Settings.DatasetName = target == DatasetExportTarget.Feather
                ? data.FeatherDatasetName ?? stem
                : SasNames.Sanitize(stem, SasNames.MaxLength(target));
        }

        data.Settings.Target = target;
        selectedColumn = null;
        // Swaps the file extension for the one Content now reports, then checks the new path on
        // disk.
        Content.TargetFileName = MetadataExportFormats.ReplaceExtension(Content.TargetFileName, Content.Extension);
        targetExists = TargetExists();
        MarkChanged();
    }
    private void OnFormatKeyChanged(ChangeEventArgs args)
    {
        var key = args.Value?.ToString();
        // An empty key or the current key changes nothing.
        if (string.IsNullOrEmpty(key) || key == FormatKey) return;
        switch (Content)
        {
            case MetadataExportContent metadata:
                metadata.FormatKey = key;
                ExportDisplay.ApplyFormat(metadata.Options, key);
                break;
            case DictionaryExportContent dictionary:
                dictionary.FormatKey = key;
                dictionary.Format = ExportDisplay.DictionaryFormat(key);
                break;
        }
        Content.TargetFileName = MetadataExportFormats.ReplaceExtension(Content.TargetFileName, Content.Extension);
        targetExists = TargetExists();
        MarkChanged();
    }
    private void OnTargetPathChanged(string path)
    {
        // A null path becomes an empty name.
        Content.TargetFileName = path ?? string.Empty;
        targetExists = TargetExists();
        // The CSVW descriptor names the data file, so a new name needs a new check.
        if (Data is { WritesCsvw: true }) MarkChanged();
    }
    private bool TargetExists()
    {
        // Hits the file system on every call, once per output path until one exists.
        existingOutput = ExportDisplay.OutputPaths(Content).FirstOrDefault(File.Exists);
        return existingOutput is not null;
    }

    private int ChangedOptionCount()
    {
        if (Data is not { } data) return 0;
        // Counts at most one extra change, and only for a CSV target that has CSVW settings.
        var descriptorChanged = Data.Csvw is { } csvw
                                && data.Settings.Target == DatasetExportTarget.Csv
                                && csvw.Enabled != csvw.ShowFirst;
        return ExportReadiness.ChangedOptionCount(data.Settings) + (descriptorChanged ? 1 : 0);
    }

    private void SelectColumn(int? index) => selectedColumn = index;

    public Task ApplyFixAsync(ExportFix fix)
    {
        // No-op for non-data content; otherwise the fix edits the settings and a check is
        // scheduled.
        if (Data is not { } data) return Task.CompletedTask;
        fix.Apply(data.Settings);
        MarkChanged();
        return Task.CompletedTask;
    }

    private void ToggleOptions() => optionsOpen = !optionsOpen;

    private void CloseOptions()
    {
        optionsOpen = false;
        // OnAfterRenderAsync moves focus back to the options button after the panel closes.
        focusOptionsButton = true;
    }

    private void ResetOptions()
    {
        if (Data is not { } data) return;
        ExportReadiness.ResetToDefaults(data.Settings);
        // Restores the CSVW choice to its initial value, the same baseline ChangedOptionCount
        // compares against.
        if (Data.Csvw is { } csvw) csvw.Enabled = csvw.ShowFirst;
        MarkChanged();
    }

    public async Task ExportAsync()
    {
        // Ignored during a write and after a successful one.
        if (writing || done) return;
        // Flushes a stale or pending check so Status reflects the current options, and rechecks
        // the disk because the file may have appeared meanwhile.
        if (Stale || scheduler.HasPending) await CheckNowAsync();
        targetExists = TargetExists();
        if (cancellation.IsCancellationRequested || !Status.CanExport) return;

        writing = true;
        writeError = null;
        progress = null;
        writeClock.Restart();
        // Kept in a field so CancelAsync and DisposeAsync can wait for the write.
        writeTask = WriteCoreAsync();
        await writeTask;
    }

    private async Task WriteCoreAsync()
    {
        try
        {
            var reportProgress = new WriteProgress(this);
            IReadOnlyList<DatasetExportFile> files;
            switch (Content)
            {
                case DataExportContent data:
                    var result = await data.Write(Content.TargetFileName, reportProgress, cancellation.Token);
                    files = result.Files;
                    writtenDiagnostics = data.WritesCsvw
                        ? ExportReadiness.WithCsvwMetadata(result.Report.Diagnostics)
                        : result.Report.Diagnostics;
                    break;
                case MetadataExportContent metadata:
                    // The metadata document is written from its rendered preview, so a successful
                    // check must have run first.
                    if (preview is null) throw new InvalidOperationException("The document has not been rendered.");
                    files = await metadata.Write(preview, Content.TargetFileName, cancellation.Token);
                    break;
                case DictionaryExportContent dictionary:
                    files = await dictionary.Write(Content.TargetFileName, reportProgress, cancellation.Token);
                    break;
                default:
                    throw new InvalidOperationException("Unknown export content.");
            }
            // A cancellation noticed after the write returned leaves no outcome and does not mark
            // the export as done.
            cancellation.Token.ThrowIfCancellationRequested();
            writeClock.Stop();
            writeSeconds = writeClock.Elapsed.TotalSeconds;
            Outcome = new ExportDialogOutcome(files, null);
            done = true;
            RefreshNotes();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The dialog was cancelled while the job was being written.
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Export failed");
            writeError = exception;
        }
        finally
        {
            // Runs on every path, so the dialog always leaves the writing state and renders unless
            // disposed.
            writing = false;
            if (!disposed) await InvokeAsync(StateHasChanged);
        }
    }

    private void OnProgress(DatasetProgress value)
    {
        // Reports arriving after the write has ended are dropped, so they cannot overwrite the
        // final state.
        if (disposed || !writing) return;
        progress = value;
        StateHasChanged();
    }
    
    private string SuccessText(ExportDialogOutcome outcome)
    {
        // Uses the folder of the first file. For example, 3 files in 2.37 seconds give "Export
        // complete. 3 files were written to" that folder "in 2.4 s."
        var folder = outcome.Files.Count > 0 ? Path.GetDirectoryName(outcome.Files[0].FileName) ?? string.Empty : string.Empty;
        var count = outcome.Files.Count == 1 ? "1 file was" : $"{outcome.Files.Count} files were";
        return $"Export complete. {count} written to {folder} in {writeSeconds:0.0} s.";
    }

    private async Task OpenFolderAsync()
    {
        // Opens the folder of the first written file only.
        if (InteractionService is not null && Outcome?.Files is { Count: > 0 } files)
            await InteractionService.OpenFolderAndSelectFile(files[0].FileName);
    }

    /// <summary>
    /// Cancels the checks and closes the dialog with the given property, so that its owner
    /// can open the page that holds the value to fill in.
    /// </summary>
    public async Task FillInAsync(string propertyUri)
    {
        if (disposed) return;
        // The outcome is set before cancelling, so the owner receives the property even though
        // only the current check is awaited.
        Outcome = new ExportDialogOutcome([], propertyUri);
        await cancellation.CancelAsync();
        await AwaitQuietly(scheduler.Current);
        if (Dialog is not null) await Dialog.CloseAsync(Outcome);
    }

    /// <summary>Cancels whatever is in flight and closes the dialog.</summary>
    public async Task CancelAsync()
    {
        if (disposed) return;
        await cancellation.CancelAsync();
        await AwaitQuietly(scheduler.Current);
        await AwaitQuietly(writeTask);
        if (Dialog is null) return;
        // After a successful write, closing returns the written files rather than cancelling the
        // dialog.
        if (done && Outcome is not null) await Dialog.CloseAsync<ExportDialogOutcome>(Outcome);
        else await Dialog.CancelAsync();
    }

    private static async Task AwaitQuietly(Task? task)
    {
        if (task is null) return;
        // Swallows every exception, cancellation included, so waiting never throws.
        try { await task; } catch { /* The failure, where there was one, was reported already. */ }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        // Set first, so late progress and render callbacks stop; the token source is disposed
        // last, after the scheduler and the write no longer use it.
        disposed = true;
        lifetimeRegistration.Dispose();
        await cancellation.CancelAsync();
        await scheduler.DisposeAsync();
        await AwaitQuietly(writeTask);
        cancellation.Dispose();
    }
}
