/*
 * Keeps an import dialog in step with the options being edited. Each edit updates a fingerprint of
 * the options, and when the options differ from the last successful read, or that read failed, a
 * re-read is scheduled through ReinspectScheduler. The read's outcome sets the inspection error,
 * the password prompt, the reader notes and the per-frame column selections. Finishing first runs
 * any pending or stale read, then closes the dialog only if readiness allows it. Cancelling, which
 * the lifetime token can also start, and disposal both stop scheduled work and clear the password.
 */
using Renbetra.Data;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Components.Dialogs;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.IO;

namespace ZentaNex.Blazor.Components.Import;

public partial class ImportDialog : ComponentBase, IAsyncDisposable
{
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    /// <summary>
    /// Holds column selections keyed by frame identity, compared ordinally. Each value is an array
    /// of column indices, and before every read they are projected onto the managed options'
    /// ColumnsByFrame.
    /// </summary>
    private readonly Dictionary<string, int[]> columnsByIdentity = new Dictionary<string, int[]>(StringComparer.Ordinal);
    private const int DecisionListLimit = 5;
    private CancellationTokenRegistration lifetimeRegistration;
    private readonly TimeSpan ReadDelay = TimeSpan.FromMilliseconds(400);
    private ReinspectScheduler scheduler = null!;
    private IReadOnlyList<ImportNote> notes = Array.Empty<ImportNote>();
    [Parameter]
    public required DataImportOptions Content { get; set; }
    [Parameter] 
    public CancellationToken LifetimeToken { get; set; }
    [CascadingParameter] 
    public IDialogInstance? Dialog { get; set; }
    /// <summary>
    /// Holds the fingerprint taken at the last successful read. It stays empty if the first
    /// inspection failed.
    /// </summary>
    string inspectedFingerprint = string.Empty;
    string? redetectError;
    string columnFilter = string.Empty;
    bool passwordRequired;
    /// <summary>
    /// Is part of the fingerprint, so bumping it marks the options as changed even when no option
    /// value changed.
    /// </summary>
    int passwordVersion;
    int changedOptions;
    bool optionsOpen;
    bool notesOpen;
    bool targetExists;
    bool disposed;
    ElementReference optionsButton;
    bool focusOptionsButton;
    string FileName => Path.GetFileName(Content.Options.SourceFileName);
    string FormatLabel => SourceFrameDisplay.FormatLabel(Content.Options);
    SasquatchImportOptions? Managed => Content.Options as SasquatchImportOptions;
    /// <summary>
    /// A scheduled read that has not started yet also counts as reading.
    /// </summary>
    bool Reading { get => scheduler.IsReading || scheduler.HasPending; }
    /// <summary>
    /// Is false while an inspection error is set, because the error state already makes MarkChanged
    /// reschedule.
    /// </summary>
    bool Stale => Content.InspectionError is null && Fingerprint() != inspectedFingerprint;
    ImportStatus Status => ImportReadiness.Evaluate(Content, Reading, Stale, passwordRequired, targetExists);
    DatasetSourceFrame? SelectedSource => Content.SelectedIndex >= 0 && Content.SelectedIndex < Content.Sources.Count ? Content.Sources[Content.SelectedIndex] : null;
    bool DecisionNeeded => ImportReadiness.NeedsDecision(Content, Content.SelectedIndex);

    string IncludedSummary
    {
        get
        {
            if (Content.CsvProfile is { } profile)
            {
                // A CSV profile takes precedence and reports only its column count, with no
                // included/total split.
                return $"{profile.ColumnCount:N0}";
            }
            if (Managed is { } options && SelectedSource is { } frame)
            {
                var included = ImportReadiness.IncludedColumns(options, frame).Count;
                // For example, 3 included columns of a 10-column frame gives "3 of 10 included".
                return $"{included:N0} of {frame.Columns.Count:N0} included";
            }
            return "0";
        }
    }
    Icon NotesChevron => notesOpen ? new Icons.Regular.Size16.ChevronDown() : new Icons.Regular.Size16.ChevronRight();

    /// <summary>
    /// While collapsed, the first note stands in for the list. When expanded the summary is empty,
    /// because the full list is shown.
    /// </summary>
    string NotesSummary => notes.Count == 0 ? "The reader left no notes." : !notesOpen ? notes[0].Message : string.Empty;

    protected override void OnInitialized()
    {
        // The callback can run off the renderer's context, so CancelAsync is marshalled through
        // InvokeAsync and its task discarded.
        lifetimeRegistration = LifetimeToken.Register(() => _ = InvokeAsync(CancelAsync));
        // Must be built before anything reads Reading or Status, since both dereference the
        // scheduler.
        scheduler = new ReinspectScheduler(async (token) => await ReadAsync(token), RenderSettledAsync, cancellation.Token, ReadDelay);
        ApplyInspectionOutcome(Content.InspectionError);
        if (Content.InspectionError is null)
        {
            // Recording the fingerprint only on success means a failed initial inspection makes
            // the next edit reschedule.
            inspectedFingerprint = Fingerprint();
        }
        targetExists = TargetExists();
        changedOptions = ImportReadiness.ChangedOptionCount(Content.Options);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusOptionsButton)
        {
            focusOptionsButton = false;
            // Focus waits until after render so the options button exists again once the panel has
            // closed.
            await optionsButton.FocusAsync();
        }
    }

    string Fingerprint() => ImportReadiness.Fingerprint(Content.Options, passwordVersion);

    void MarkChanged()
    {
        changedOptions = ImportReadiness.ChangedOptionCount(Content.Options);
        // Editing the options back to the last inspected state, without an error present,
        // schedules nothing.
        if (Content.InspectionError is not null || Fingerprint() != inspectedFingerprint)
        {
            scheduler.Schedule();
        }
    }

    async Task RedetectAsync()
    {
        await scheduler.FlushAsync();
    }
    
    async Task ReadAsync(CancellationToken token)
    {
        var reinspect = Content.RedetectAsync;
        if (reinspect is null)
        {
            return;
        }
        // Pushes the current column selections into the options so the reader sees them.
        SyncColumnSelections();
        // Captured before the await, so edits made during the read leave Stale true afterwards.
        var fingerprint = Fingerprint();
        try
        {
            await reinspect(token);
            // A cancellation arriving after reinspect returns still throws here, so that result is
            // never recorded as inspected.
            token.ThrowIfCancellationRequested();
            inspectedFingerprint = fingerprint;
            ApplyInspectionOutcome(null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than a requested cancellation becomes the inspection error shown
            // to the user.
            ApplyInspectionOutcome(exception);
        }
    }

    /// <summary>
    /// Skips rendering after disposal, when the scheduler may still report a settled read.
    /// </summary>
    Task RenderSettledAsync() => disposed ? Task.CompletedTask : InvokeAsync(StateHasChanged);

    void ApplyInspectionOutcome(Exception? error)
    {
        Content.InspectionError = error;
        passwordRequired = error is DatasetPasswordException;
        redetectError = error?.Message;
        if (error is null)
        {
            // Notes and selections are rebuilt only on success; after an error the previous notes
            // remain.
            notes = ImportNotes.Collect(Content.SourceDataset, Content.Sources, Content.Diagnostics, Content.CsvProfile);
            SyncColumnSelections();
        }
    }

    void SyncColumnSelections()
    {
        if (Managed is not null)
        {
            Managed.ColumnsByFrame = ImportReadiness.ProjectColumnSelections(columnsByIdentity, Content.Sources);
        }
    }

    async Task UnlockAsync()
    {
        if (Managed is null || string.IsNullOrEmpty(Managed.Password))
        {
            return;
        }
        // Changing the version changes the fingerprint, so the flushed read counts as a fresh
        // inspection.
        passwordVersion++;
        await RedetectAsync();
    }

    Task OnPasswordKeyDown(KeyboardEventArgs args) => args.Key == "Enter" ? UnlockAsync() : Task.CompletedTask;

    async Task LeaveUnsupportedOutAsync()
    {
        if (SelectedSource is not { } frame)
        {
            return;
        }
        // Replaces this frame's selection with all of its supported columns, in the frame's column
        // order.
        columnsByIdentity[frame.Identity] = frame.Columns.Where(column => column.Supported).Select(column => column.Index).ToArray();
        SyncColumnSelections();
        await RedetectAsync();
    }

    void ToggleColumn((int Index, bool Included) change)
    {
        if (Managed is not { } options || SelectedSource is not { } frame)
        {
            return;
        }
        var included = ImportReadiness.IncludedColumns(options, frame);
        if (change.Included)
        {
            included.Add(change.Index);
        }
        else
        {
            included.Remove(change.Index);
        }
        // Stored sorted; for example {5, 2} plus column 3 gives [2, 3, 5].
        columnsByIdentity[frame.Identity] = included.Order().ToArray();
        SyncColumnSelections();
        MarkChanged();
    }

    void SelectFrame(int index)
    {
        // An out-of-range index clears the selection. The column filter is reset either way.
        Content.SelectedDatasets = index >= 0 && index < Content.SourceDataset.DataFrames.Count ? [Content.SourceDataset.DataFrames[index]] : [];
        columnFilter = string.Empty;
    }

    void OnTargetChanged(string path)
    {
        // A null path is stored as empty, which TargetExists treats as no target.
        Content.OutputOptions.TargetFileName = path ?? string.Empty;
        targetExists = TargetExists();
    }

    bool TargetExists()
    {
        var path = Content.OutputOptions.TargetFileName;
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    void ToggleOptions() => optionsOpen = !optionsOpen;

    void CloseOptions()
    {
        optionsOpen = false;
        focusOptionsButton = true;
    }

    void ResetOptions()
    {
        ImportReadiness.ResetToDefaults(Content.Options);
        MarkChanged();
    }

    async Task FinishAsync()
    {
        // Runs the read now so that Status reflects the current options rather than an older
        // inspection.
        if (Stale || scheduler.HasPending)
        {
            await RedetectAsync();
        }
        // Cancellation is checked again because it may have happened while the flush was awaited.
        if (!cancellation.IsCancellationRequested && Status.CanImport && Dialog is not null)
        {
            await Dialog.CloseAsync();
        }
    }
    
    async Task CancelAsync()
    {
        if (disposed) return;
        // Cancels first so the pending read stops. Any exception from awaiting it is ignored,
        // since the dialog is closing.
        await cancellation.CancelAsync();
        var pending = scheduler.Current;
        if (pending is not null)
        {
            try 
            { 
                await pending; 
            }
            catch
            {
                // This component is done.
            }
        }
        // The password is cleared before the dialog is cancelled.
        ClearPassword();
        if (Dialog is not null)
        {
            await Dialog.CancelAsync();   
        }
    }

    void ClearPassword()
    {
        if (Managed is not null)
        {
            Managed.Password = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag makes repeated disposal a no-op and also stops CancelAsync and rendering from
        // running afterwards.
        if (disposed) return;
        disposed = true;
        lifetimeRegistration.Dispose();
        await cancellation.CancelAsync();
        await scheduler.DisposeAsync();
        ClearPassword();
        // Disposed last, after the scheduler that was given its token.
        cancellation.Dispose();
    }
}
