using ZentaNex.Blazor.Helpers;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace ZentaNex.DesktopBlazor.Controls;

public partial class FileOpeningView : ComponentBase
{
    /// <summary>
    /// Status is read on every render, and its phase drives the step states and whether Cancel is
    /// shown.
    /// </summary>
    [Parameter] public required FileOpeningStatus Status { get; set; }

    /// <summary>Optional handler for cancelling the import before the import choices are shown.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// The ordered pipeline steps shown in the stepper. Order must match <see cref="Rank"/>.
    /// </summary>
    private static readonly (FileOpeningPhase Phase, string Label)[] Steps =
    [
        (FileOpeningPhase.ReadingMetadata, "Read metadata"),
        (FileOpeningPhase.ConvertingData, "Convert data"),
        (FileOpeningPhase.PreparingVariables, "Prepare variables"),
    ];

    private enum StepState { Pending, Active, Done }

    /// <summary>
    /// Ordinal position of a phase in the pipeline; drives the stepper. The
    /// <see cref="FileOpeningPhase.AwaitingImportChoices"/> pause sits at the
    /// Convert-data rank, so the convert step reads as in progress while the
    /// user makes their import choices.
    /// </summary>
    private static int Rank(FileOpeningPhase phase) => phase switch
    {
        FileOpeningPhase.ReadingMetadata => 0,
        FileOpeningPhase.ConvertingData or FileOpeningPhase.AwaitingImportChoices => 1,
        _ => 2,
    };

    private StepState StateFor(FileOpeningPhase step)
    {
        // Any phase that Rank does not list maps to rank 2. Those phases mark Prepare variables as
        // active and the two earlier steps as done.
        int current = Rank(Status.Phase);
        int mine = Rank(step);
        return mine < current ? StepState.Done
            : mine == current ? StepState.Active
            : StepState.Pending;
    }

    private static string StateClass(StepState state) => state switch
    {
        StepState.Active => "active",
        StepState.Done => "done",
        _ => "pending",
    };

    /// <summary>
    /// The convert step is paused, not running, while the user makes their
    /// import choices; say so rather than leaving the label unchanged.
    /// </summary>
    private string LabelFor(FileOpeningPhase step, string label) =>
        step == FileOpeningPhase.ConvertingData && Status.Phase == FileOpeningPhase.AwaitingImportChoices
            ? "Choose import options"
            : label;

    /// <summary>
    /// Show exact progress when the converter reports totals; otherwise the
    /// status detail carries the status.
    /// </summary>
    private string? ActiveDetail =>
        Status.Total > 0
            ? $"{StatFormatting.Count(Status.Completed)} of {StatFormatting.Count(Status.Total)}"
            : Status.Detail;

    /// <summary>
    /// A total of zero or less means the converter has not reported totals, so the bar runs
    /// indeterminate.
    /// </summary>
    private bool IsDeterminate => Status.Total > 0;

    private string BarStyle
    {
        get
        {
            if (!IsDeterminate)
            {
                // An empty style leaves the fill width to the indeterminate CSS class.
                return string.Empty;
            }
            // Completed can exceed Total or be negative, so the ratio is clamped to 0..1. For
            // example, 250 of 1000 gives 0.25 and a width of "25%", and 1200 of 1000 gives "100%".
            double fraction = Math.Clamp((double)Status.Completed / Status.Total, 0d, 1d);
            // Invariant culture keeps the decimal point a dot, since CSS rejects a comma such as
            // "12,5%".
            return $"width: {(fraction * 100d).ToString("0.#", CultureInfo.InvariantCulture)}%;";
        }
    }

    /// <summary>
    /// A null or zero size hides the size text instead of showing "(0 B)".
    /// </summary>
    private string? SizeText =>
        Status.FileSizeBytes is > 0 ? StatFormatting.Bytes(Status.FileSizeBytes.Value) : null;
}
