using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using Renbetra.Figures;
using Renbetra.Figures.Rendering;
using Markdig.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;
using FluentColor = Microsoft.FluentUI.AspNetCore.Components.Color;
using FluentIconBase = Microsoft.FluentUI.AspNetCore.Components.Icon;
using Regular16 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;
using Regular24 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size24;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// The figure rail beside the variables list: what the current selection means,
/// the figure that follows from it, and a way to keep that figure.
/// </summary>
public class ExploreRail : ComponentBase, IAsyncDisposable
{
    /// <summary>The pause between a change of selection and the computation starting.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    /// <summary>The rendered figure's width, in user units.</summary>
    private const int FigureWidth = 520;

    /// <summary>The rendered figure's height, in user units.</summary>
    private const int FigureHeight = 430;

    /// <summary>The lenses offered for the current selection.</summary>
    private ExploreLensSet _lensSet = ExploreLensSet.Empty;

    /// <summary>The lens whose figure is shown.</summary>
    private string _activeLensId;

    /// <summary>The definition behind the figure on screen.</summary>
    private FigureDefinition _def;

    /// <summary>The result the figure was rendered from.</summary>
    private FigureComputeResult _result;

    /// <summary>The rendered SVG, or a message saying why there is none.</summary>
    private string _svg;

    /// <summary>Notes beside the figure: set-aside variables, a computation that failed.</summary>
    private string _status;

    /// <summary>True while a computation is in flight.</summary>
    private bool _computing;

    /// <summary>Guards against a computation that lost the race.</summary>
    private int _computeToken;

    /// <summary>The computation in flight, cancelled when the selection changes.</summary>
    private CancellationTokenSource _computeCts;

    /// <summary>The delay preceding a computation, cancelled by a change of selection.</summary>
    private CancellationTokenSource _debounceCts;

    /// <summary>The survey weight. Applied only by the lenses that can take one.</summary>
    private string _weightName;
    private string _weightLabel;

    /// <summary>The "more" menu over the figure's actions.</summary>
    private bool _menuOpen;

    /// <summary>
    /// Whether the figure is drawn at its natural size rather than fitted to the rail.
    /// Fit suits a figure that fills its own paper; "actual" suits one laid out wider than
    /// the rail, which would otherwise be squeezed or clipped.
    /// </summary>
    private bool _actualSize;

    /// <summary>The builder's JS module, used for the exports.</summary>
    private IJSObjectReference _exportModule;

    /// <summary>Set when the builder's module fetch has been attempted, whether or not it succeeded.</summary>
    private bool _exportModuleLoadAttempted;

    /// <summary>Set when the component is disposing.</summary>
    private bool _disposed;

    /// <summary>The selection captured at the last parameter set, to notice a change.</summary>
    private string _selectionKey = string.Empty;

    /// <summary>The selection's order, which is what decides the roles.</summary>
    private string _orderKey = string.Empty;

    /// <summary>The index of the chip being dragged, or -1.</summary>
    private int _dragIndex = -1;

    /// <summary>The index the drag is currently over, or -1.</summary>
    private int _dragOverIndex = -1;

    /// <summary>
    /// Labels for the empty state, in the order they are shown. These mirror the
    /// lenses: the empty state is what the rail would draw for each selection.
    /// </summary>
    private static readonly (string Title, string Text)[] Guide =
    [
        ("One variable", "Its profile, then its distribution as a figure."),
        ("Two numeric variables", "A scatter with a fitted line, the correlation, and a regression."),
        ("A measure and a grouping", "Box plots and summary statistics by group."),
        ("Two categorical variables", "A crosstab, a chi-square test, and a heatmap."),
        ("Variables sharing one label set",
            "Flows between them: transition matrix, Sankey, chord.")
    ];

    /// <summary>The dataset the variables belong to.</summary>
    [Parameter, EditorRequired]
    public required DataFrameContext DataFrameContext { get; set; }

    /// <summary>The organisation the dataset belongs to.</summary>
    [Parameter]
    public Guid OrgId { get; set; }

    /// <summary>The catalog record the dataset belongs to.</summary>
    [Parameter]
    public Guid RecordId { get; set; }

    /// <summary>
    /// The selected rows, in selection order. <b>That order decides what the rail
    /// draws.</b> Two categorical variables may be a crosstab or a transition
    /// matrix, and the roles follow the order; <see cref="SwapAsync"/> reverses
    /// the first two.
    /// </summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<VariableRowModel> Selection { get; set; }

    /// <summary>Removes a variable from the selection.</summary>
    [Parameter]
    public EventCallback<VariableRowModel> OnRemove { get; set; }

    /// <summary>
    /// Reports a new order of the selection. The host keeps the order: the roles in
    /// the rail follow it, and a chip can be dragged to change it.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyList<VariableRowModel>> OnReorder { get; set; }

    /// <summary>Empties the selection.</summary>
    [Parameter]
    public EventCallback OnClear { get; set; }

    /// <summary>Closes the rail.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>Opens the full profile for a variable, when a lens shows one.</summary>
    [Parameter]
    public EventCallback<VariableRowModel> OnOpenProfile { get; set; }

    /// <summary>
    /// Builds a new figure from the current one, either opening it in the builder
    /// or keeping it without leaving the rail.
    /// </summary>
    [Parameter]
    public EventCallback<ExploreFigureRequest> OnCreateFigure { get; set; }

    /// <summary>The application's licence, which chooses the figure's citation.</summary>
    [CascadingParameter]
    public DatasetsLicense License { get; set; }

    [Inject] IFigureDataService FigureData { get; set; }
    [Inject] ValueLabelCache ValueLabels { get; set; }
    [Inject] IDialogService DialogService { get; set; }
    [Inject] IJSRuntime JS { get; set; }

    /// <summary>The lens whose figure is shown, if the selection supports one.</summary>
    private ExploreLens ActiveLens => _lensSet.Find(_activeLensId);

    /// <summary>True when the active lens's figure can take a survey weight.</summary>
    private bool WeightApplies => _def is not null && FigureTypes.SupportsWeighting(_def.Type);

    /// <summary>The count the empty state and the rail both state.</summary>
    private string CountText => Selection.Count switch
    {
        0 => "nothing selected",
        1 => "1 variable",
        _ => $"{Selection.Count} variables"
    };

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // The key covers both name and label set, so a variable that keeps its name but gains or
        // loses a value-label set still counts as a new selection and rebuilds the lenses. With
        // rows a (label set 7) and b (none), the key is "a:7|b:".
        var key = string.Join("|",
            Selection.Select(row => $"{row.Name}:{row.LabelSet?.Id}"));

        // The host re-renders on its own schedule, and most renders pass through an
        // unchanged selection: nothing here may start a computation then.
        if (key == _selectionKey)
        {
            // Returning here leaves the lens set, the active lens and any computation in flight
            // untouched, so a host re-render never restarts or cancels work.
            return;
        }

        _selectionKey = key;
        // A menu left open from the previous selection would offer actions on a figure that is
        // about to be replaced.
        _menuOpen = false;

        // The order key leaves out the label sets on purpose. Only a change of names or positions,
        // or a change of lens, counts as a change of plan below.
        var order = string.Join("|", Selection.Select(row => row.Name));
        // These are captured before the lens set is rebuilt, so the comparison below sees the
        // state the screen was showing.
        var previousLens = _activeLensId;
        var previousDef = _def;

        // The lenses are rebuilt on every real selection change, even when the order is the same.
        // Their offer can depend on the label sets, which the order key does not cover.
        var variables = Selection.Select(ToVariable).ToList();
        _lensSet = ExploreLenses.For(variables);

        // The user's lens is kept while the new selection still offers it. Only when it has gone
        // does the rail fall back to the first lens. That may be null when no lens is offered, and
        // the render then shows the placeholder.
        if (_lensSet.Find(_activeLensId) is null)
        {
            _activeLensId = _lensSet.Lenses.FirstOrDefault()?.Id;
        }

        // Without this test, any change outside the order key (a label set only) would leave the
        // old figure standing. The `previousDef is null` branch covers the first selection and a
        // return from a profile lens, where nothing has been drawn yet.
        var planChanged = order != _orderKey || previousLens != _activeLensId;
        _orderKey = order;

        if (planChanged || previousDef is null)
        {
            // OnParametersSet is synchronous, so the task is discarded. The wrapper is what
            // catches and logs its failures.
            _ = RunScheduledComputeAsync();
        }
    }

    /// <summary>
    /// Schedules a compute from a callback that completes immediately.
    /// <b>This is an event boundary, and the task it returns is not blocked on</b>.
    /// An exception out of <see cref="ComputeAsync"/> would leave the rail stuck at
    /// "Computing…" with no error anywhere to read, so it is caught here and
    /// logged.
    /// </summary>
    private async Task RunScheduledComputeAsync()
    {
        // Without this catch, an exception escaping a discarded task is never observed, and the UI
        // keeps showing the spinner set before the delay.
        try
        {
            await ScheduleComputeAsync();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Explore rail failed to schedule a computation");
        }
    }

    /// <summary>Maps the host's row onto the lenses' variable model.</summary>
    private static ExploreVariable ToVariable(VariableRowModel row) =>
        new(row.Name, row.Label, row.Measure, row.LabelSet?.Id);

    /// <summary>
    /// Switches the figure between lenses. <b>The role assignment is unchanged, so
    /// this never asks the host for one</b>: switching lenses must not move roles.
    /// </summary>
    private async Task SelectLensAsync(string lensId)
    {
        // Selecting the tab already shown does nothing. Without this check, a click on it would
        // cancel the figure in flight and recompute the same one.
        if (_activeLensId == lensId)
        {
            return;
        }

        _activeLensId = lensId;
        _menuOpen = false;
        await ScheduleComputeAsync();
    }

    /// <summary>
    /// The role a selected variable has in the active lens, for the chip's
    /// annotation. <b>Derived, never stored</b>: the selection order is the only
    /// source of truth. Returns <see langword="null"/> when a single selected
    /// variable has no role at all.
    /// </summary>
    /// <param name="index">The position of the variable in the selection.</param>
    private string RoleOf(int index)
    {
        // With fewer than two variables no chip shows a role. The index is only read after this
        // check.
        if (Selection.Count < 2)
        {
            // One variable's role is what the lens draws, not a fact about the variable.
            return null;
        }

        // The lists below are rebuilt on each call. RenderSelection calls this once per chip, so
        // the cost grows with the square of the selection, which is small.
        var row = Selection[index];
        var variable = ToVariable(row);
        var numerics = Selection.Where(r => MeasureTaxonomy.IsNumeric(r.Measure)).ToList();
        var categorical = Selection.Where(r => MeasureTaxonomy.IsCategorical(r.Measure)).ToList();
        // Only DateTime counts as a date here. Any other temporal measure falls through to the
        // numeric or categorical tests.
        var dates = Selection.Where(r => r.Measure == Measure.Date).ToList();

        // Text and identifier variables are tested first, so they never take a numeric or
        // categorical role, even when their measure would qualify.
        if (variable.IsTextLike)
        {
            return "set aside";
        }

        if (variable.IsDate)
        {
            // Only the first date in selection order is the time axis. Later dates show no role.
            return dates.IndexOf(row) == 0 ? "time" : null;
        }

        if (variable.IsNumeric)
        {
            // The position is counted among the numeric variables only, so a categorical variable
            // between them does not shift x and y. With the order n1, c1, n2, n1 is x and n2 is y.
            var n = numerics.IndexOf(row);

            // With two numerics the roles are x and y. With exactly three, the third is "size".
            // With four or more, only x and y are named and the rest show nothing, because "size"
            // is reserved for the three-numeric case.
            if (numerics.Count >= 2)
            {
                return n switch
                {
                    0 => "x",
                    1 => "y",
                    2 when numerics.Count == 3 => "size",
                    _ => null
                };
            }

            // A single numeric among other variables is the measured value, whatever its position.
            return "value";
        }

        // The position is counted among the categorical variables only. Dates and numerics in
        // between do not shift it.
        var c = categorical.IndexOf(row);

        // Two categorical variables are a crosstab, or a flow where they share
        // one value-label set. Where they share, the first is the stage they
        // come from, and the names say so.
        if (numerics.Count == 0 && categorical.Count >= 2 && dates.Count == 0)
        {
            // SharedLabelSet comes from the lens set, so the names follow the same rule the lenses
            // used to offer flow figures. Only the first two categorical variables are named;
            // later stages show no role.
            if (_lensSet.SharedLabelSet)
            {
                return c switch
                {
                    0 => "from",
                    1 => "to",
                    _ => null
                };
            }

            return c switch
            {
                0 => "rows",
                1 => "columns",
                _ => null
            };
        }

        // Beside two or more numerics, the first categorical variable colours the points, and any
        // others are not named.
        if (numerics.Count >= 2)
        {
            return c == 0 ? "colour" : null;
        }

        // With one numeric, the first categorical variable groups it and the second splits it into
        // series. A categorical variable beside only a date also lands here.
        return c switch
        {
            0 => "group",
            1 => "series",
            _ => null
        };
    }

    /// <summary>
    /// One line under the selection saying what <b>order</b> means, since the
    /// roles follow it.
    /// </summary>
    private string RoleHint
    {
        get
        {
            // An empty selection never reaches this property, because BuildRenderTree draws the
            // empty state instead.
            if (Selection.Count == 1)
            {
                var only = Selection[0];

                if (MeasureTaxonomy.IsNumeric(only.Measure))
                {
                    return "Add a categorical variable to compare groups, or a numeric one to relate.";
                }

                if (MeasureTaxonomy.IsCategorical(only.Measure))
                {
                    return "Add a numeric variable to compare it across these categories, or another categorical one for a crosstab.";
                }

                return "Add another variable to relate it to this one.";
            }

            // The flow hint needs both conditions: a shared label set, and every selected variable
            // categorical. A numeric or text variable in the selection falls back to the generic
            // hint.
            if (_lensSet.SharedLabelSet && Selection.All(r => MeasureTaxonomy.IsCategorical(r.Measure)))
            {
                return "These variables share one value-label set, so flow figures come first. Order is the sequence of stages.";
            }

            return "Selection order sets the roles. Drag a chip to reorder, or use Swap.";
        }
    }

    /// <summary>The note about why the selection dropped some variables.</summary>
    private string SetAsideText
    {
        get
        {
            var names = _lensSet.SetAside.Select(v => v.Name).ToList();
            // Several names are joined with commas, for example "id, comment are text or
            // identifier variables…". The singular sentence below is used only when exactly one is
            // set aside.
            var list = names.Count == 1 ? names[0] : string.Join(", ", names);

            if (names.Count != 1)
            {
                return list + " are text or identifier variables: they are described in their profiles and not drawn.";
            }

            return list + " is a text or identifier variable: it is described in its profile and not drawn.";
        }
    }

    /// <summary>Records which chip a drag began on.</summary>
    private void DragStart(int index)
    {
        // A drop target left over from an earlier drag is cleared, so the highlight starts from
        // nothing.
        _dragIndex = index;
        _dragOverIndex = -1;
    }

    /// <summary>Highlights the chip a dragged chip is over.</summary>
    private void DragEnter(int index)
    {
        // Enter events from drags that did not begin on a chip, such as a file dragged from
        // outside, are ignored.
        if (_dragIndex >= 0)
        {
            _dragOverIndex = index;
        }
    }

    /// <summary>Ends a drag that was not dropped on a chip.</summary>
    private void DragEnd()
    {
        _dragIndex = -1;
        _dragOverIndex = -1;
    }

    /// <summary>Moves the dragged chip to where it was dropped.</summary>
    private async Task DropAsync(int index)
    {
        var from = _dragIndex;
        // The drag state is cleared before any check, so even an invalid drop leaves no chip
        // highlighted.
        DragEnd();

        // The selection can change between drag start and drop, so both indices are checked
        // against its current length. Dropping a chip on itself does nothing.
        if (from < 0 || from == index || from >= Selection.Count || index >= Selection.Count)
        {
            return;
        }

        // The reorder works on a copy. The host owns the selection and applies the new order
        // through its parameters, which then drive the recompute.
        var rows = Selection.ToList();
        var moved = rows[from];
        // The row is removed before it is inserted, so the index is where the chip ends up. Moving
        // index 0 to 2 in [a, b, c] gives [b, c, a].
        rows.RemoveAt(from);
        rows.Insert(index, moved);
        await OnReorder.InvokeAsync(rows);
    }

    /// <summary>
    /// Reverses the first two roles. <b>It takes effect through the selection</b>,
    /// so the host's rows are the only copy.
    /// </summary>
    private async Task SwapAsync()
    {
        // With fewer than two variables there is nothing to swap, and the host is not called.
        if (Selection.Count < 2)
        {
            return;
        }

        // Only the first two rows change places, so in [a, b, c] the result is [b, a, c].
        var rows = Selection.ToList();
        (rows[0], rows[1]) = (rows[1], rows[0]);
        await OnReorder.InvokeAsync(rows);
    }

    /// <summary>
    /// Opens the reference picker for the survey weight, restricted to
    /// quantitative variables of the dataset being explored.
    /// </summary>
    private async Task PickWeightAsync()
    {
        // The menu is closed first, so it is not still open behind the dialog.
        _menuOpen = false;

        var parameters = new EntityReferencePickerDialog.Model
        {
            OrgId = OrgId,
            Multiple = false,
            FieldLabel = "Survey weight",
            AllowedShapeUris = ["https://datadocumentation.org/ns/datadoc#DataColumn"],
            Selected = [],
            DataFrameId = DataFrameContext.Frame.Id,
            CatalogRecordId = RecordId,
            MeasureGroup = MeasureGroup.Numeric
        };

        var options = new DialogOptions { Class = "lib-dialog", Modal = true, Width = "560px" };
        options.Parameters.Add("Content", parameters);

        var result = await DialogService.ShowDialogAsync<EntityReferencePickerDialog>(options);
        // Both a cancelled dialog and a confirmed one with nothing picked end here as null, and
        // the current weight is then kept.
        var selected = result.Cancelled
            ? null
            : result.GetValue<List<EntityReferenceItem>>()?.FirstOrDefault();

        if (selected is null)
        {
            return;
        }

        // Only the first picked item is used, because the picker runs with Multiple set to false.
        _weightName = selected.Name;
        _weightLabel = selected.Label;
        // The weight is kept even for lenses that cannot apply it. It is carried over to the next
        // lens that can, and the actions row marks it "not applied" meanwhile.
        await ScheduleComputeAsync();
    }

    /// <summary>Removes the survey weight.</summary>
    private async Task ClearWeightAsync()
    {
        // Clearing with no weight set does not restart the computation.
        if (_weightName is null)
        {
            return;
        }

        _weightName = null;
        _weightLabel = null;
        await ScheduleComputeAsync();
    }

    /// <summary>The data source the figures are computed from.</summary>
    private FigureDataSource DataSource
    {
        get
        {
            // This is a new source object on every read, built from the frame as it stands.
            var frame = DataFrameContext.Frame;
            return new FigureDataSource
            {
                EntityId = frame.Id,
                ShapeUri = "https://datadocumentation.org/ns/datadoc#DataFrame",
                RecordId = RecordId,
                FileId = frame.GetFileId(DataFrameContext.MetadataContext) ?? frame.Id,
                FrameId = frame.Id,
                Name = frame.GetFirstLabel(DataFrameContext.MetadataContext, "")
            };
        }
    }

    /// <summary>
    /// Starts a computation after a pause, cancelling whatever was in flight. The
    /// pause means a selection passed through quickly starts nothing at all.
    /// </summary>
    private async Task ScheduleComputeAsync()
    {
        // Both the pending delay and the running computation are cancelled. The delay's
        // cancellation stops an older schedule before it computes. The computation's cancellation
        // makes an older result arrive as OperationCanceledException rather than overwrite the
        // screen.
        _debounceCts?.Cancel();
        _computeCts?.Cancel();

        // The source for this schedule is remembered locally, so the check after the delay can
        // tell whether a later schedule has replaced it.
        var debounce = new CancellationTokenSource();
        _debounceCts = debounce;

        var lens = ActiveLens;

        // A profile lens, or no lens at all, draws no figure. The state is cleared so the actions
        // and exports have nothing stale to act on.
        if (lens is null || lens.IsProfile)
        {
            _def = null;
            _result = null;
            _svg = null;
            _status = null;
            _computing = false;
            return;
        }

        // The definition is set before the pause, so "Open in figure builder" is enabled and the
        // weight note is correct while the spinner shows. ComputeAsync builds it again after the
        // pause.
        _def = lens.Definition(DataSource, _weightName, _weightLabel);
        _computing = true;
        _status = null;

        try
        {
            // Every change within 250 ms restarts this delay, so a run of quick changes computes
            // only the last.
            await Task.Delay(Debounce, debounce.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A later schedule may have replaced the field without cancelling this source in time.
        // Checking the reference means only the newest schedule goes on to compute.
        if (_disposed || !ReferenceEquals(_debounceCts, debounce))
        {
            return;
        }

        // The lens captured before the delay is used. If the lens had changed since, a newer
        // schedule would have replaced the source and returned above.
        await ComputeAsync(lens);
    }

    /// <summary>
    /// Fetches the data for the active lens and renders its figure. The definition
    /// is rebuilt here, because the weight may have changed while the user waited
    /// out the debounce.
    /// </summary>
    private async Task ComputeAsync(ExploreLens lens)
    {
        // Each computation takes the next token. Any that finishes with a token other than the
        // latest has been overtaken and must not touch the screen.
        var token = ++_computeToken;
        var cts = new CancellationTokenSource();
        _computeCts = cts;

        // The weight read here is the current one, not the one seen before the debounce.
        var def = lens.Definition(DataSource, _weightName, _weightLabel);
        _def = def;

        var request = FigureRequestBuilder.Build(def);

        // A null request means the selection cannot fill the figure's roles. The failure is drawn
        // as the figure instead of a request being sent.
        if (request is null)
        {
            _result = null;
            _svg = Render(lens, def, FigureComputeResult.Failed(def.Type,
                "This figure needs more variables than are selected."));
            _computing = false;

            if (!_disposed)
            {
                await InvokeAsync(StateHasChanged);
            }

            return;
        }

        // The request is sent to the definition's own source, which was built from the dataset at
        // this moment.
        var source = def.DataSource;

        try
        {
            // The value labels are applied to the request before it is sent.
            await FigureRequestValueLabels.ApplyAsync(ValueLabels, OrgId, source, request, cts.Token);

            var result = await FigureData.ComputeAsync(OrgId, source.RecordId, source.FileId!.Value, request, cts.Token);

            // A result that arrives after a newer computation started, or after disposal, is
            // dropped so the newer figure is not overwritten.
            if (token != _computeToken || _disposed)
            {
                return;
            }

            _result = result;
            _svg = Render(lens, def, result);
            _status = null;
        }
        catch (OperationCanceledException)
        {
            // A cancelled computation usually belongs to an old selection; the new
            // one renders instead.
            if (token == _computeToken && !_disposed && _result is null)
            {
                _status = "The computation was interrupted. Change the selection to try again.";
            }
        }
        catch (Exception exception)
        {
            // A failure of a computation that has been overtaken is neither logged nor shown.
            if (token != _computeToken || _disposed)
            {
                return;
            }

            Log.Error(exception, "Explore rail compute failed for lens {Lens}", lens.Id);
            _result = null;
            _svg = Render(lens, def, FigureComputeResult.Failed(def.Type, "Could not compute this figure."));
        }
        finally
        {
            // Only the latest computation may clear the spinner. An overtaken one finishing late
            // would otherwise hide it while the newer one is still running.
            if (token == _computeToken)
            {
                _computing = false;
            }

            if (!_disposed)
            {
                // The continuation can resume off the renderer's context, so the render request is
                // marshalled back through InvokeAsync. It also runs for stale results, which is
                // harmless because nothing changed.
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Renders the figure to SVG through the shared figure renderer, at the rail's
    /// size and with the lens's title.
    /// </summary>
    private string Render(ExploreLens lens, FigureDefinition def, FigureComputeResult result)
    {
        var annotations = new FigureAnnotations { Title = lens.Title };

        // The figure is always rendered at the fixed 520 by 430 size. The "100%" zoom only changes
        // how the paper is shown, not what is rendered.
        return FigureRenderer.Render(new FigureRenderInput
        {
            Definition = def,
            Data = result,
            Annotations = annotations,
            Weighted = def.WeightVar is not null && FigureTypes.SupportsWeighting(def.Type),
            WeightLabel = def.WeightVar,
            Width = FigureWidth,
            Height = FigureHeight,
            Citation = FigureCitations.For(License)
        });
    }

    /// <summary>
    /// Hands the current figure to the host, to open in the builder when
    /// <paramref name="open"/> is set and to keep without leaving the rail otherwise.
    /// </summary>
    private async Task CreateFigureAsync(bool open)
    {
        _menuOpen = false;

        var lens = ActiveLens;

        // The button's Disabled state covers `_def is null`, but the lens is checked again because
        // it can change before the click is handled.
        if (lens is null || lens.IsProfile || _def is null)
        {
            return;
        }

        // The definition is rebuilt rather than taken from `_def`, so a weight picked while a
        // computation was pending still reaches the builder.
        var def = lens.Definition(DataSource, _weightName, _weightLabel);
        await OnCreateFigure.InvokeAsync(new ExploreFigureRequest(def, lens.Title, open));
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The import is tried only once per component. After a failure, the exports stay inert
        // because `_exportModule` is null, and every later render skips this block.
        if (_exportModule is null && !_exportModuleLoadAttempted)
        {
            _exportModuleLoadAttempted = true;

            try
            {
                _exportModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/ZentaNex.Blazor/js/figureBuilder.js");
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Explore rail failed to load the export module");
            }
        }
    }

    /// <summary>The basename exports download under.</summary>
    private string ExportBaseName()
    {
        var title = ActiveLens?.Title;
        // An empty or missing title still gives a usable file name, for example "figure.svg".
        return string.IsNullOrEmpty(title) ? "figure" : title;
    }

    /// <summary>Downloads the figure as SVG.</summary>
    private async Task DownloadSvgAsync()
    {
        _menuOpen = false;

        // The export actions do nothing with no figure or no module. The menu items are disabled
        // only on `_svg`, so the module check is what covers a failed import.
        if (string.IsNullOrEmpty(_svg) || _exportModule is null)
        {
            return;
        }

        await _exportModule.InvokeVoidAsync("downloadSvg", _svg, ExportBaseName() + ".svg");
    }

    /// <summary>Downloads the figure as PNG, at the builder's standard pixel size.</summary>
    private async Task DownloadPngAsync()
    {
        _menuOpen = false;

        if (string.IsNullOrEmpty(_svg) || _exportModule is null)
        {
            return;
        }

        // The final argument is the pixel scale passed to the module, the same 2 that CopyPngAsync
        // uses.
        await _exportModule.InvokeVoidAsync("downloadPng", _svg, ExportBaseName() + ".png", 2);
    }

    /// <summary>Copies the figure to the clipboard as PNG.</summary>
    private async Task CopyPngAsync()
    {
        _menuOpen = false;

        if (string.IsNullOrEmpty(_svg) || _exportModule is null)
        {
            return;
        }

        try
        {
            var copied = await _exportModule.InvokeAsync<bool>("copyPng", _svg, 2);
            // A false result is reported as missing browser support. True clears any earlier
            // message.
            _status = copied ? null : "Copying images is not supported in this browser.";
        }
        catch (Exception exception)
        {
            _status = "Could not copy the figure.";
            Log.Error(exception, "Explore rail copy-to-clipboard failed");
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The flag is set before cancelling, so the continuations woken by the cancellation see it
        // and skip their state changes and renders.
        _disposed = true;
        _debounceCts?.Cancel();
        _computeCts?.Cancel();

        if (_exportModule is not null)
        {
            try
            {
                // Releasing a module reference needs the JS connection. When the circuit is
                // already gone, that fails with JSDisconnectedException, which is ignored.
                await _exportModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Nothing to release in a page that is going away.
            }

            // The reference is cleared so exports started during teardown find no module.
            _exportModule = null;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vv-explore");
        RenderHead(builder);

        // The empty state replaces the whole body, and no lens, tab or action is drawn without a
        // selection.
        if (Selection.Count == 0)
        {
            RenderEmpty(builder);
        }
        else
        {
            RenderSelection(builder);

            // A selection made only of text or identifier variables offers no lens, so the rail
            // explains that instead of showing empty tabs.
            if (_lensSet.Lenses.Count == 0)
            {
                // The sequence numbers are fixed per place in the code, not counted at run time,
                // so the renderer can match elements between renders. Each method keeps to its own
                // range of hundreds.
                builder.AddMarkupContent(290,
                    "<div class=\"vv-explore-body\"><div class=\"vv-explore-placeholder\">Select numeric, categorical, or date variables to draw a figure.</div></div>");
            }
            else
            {
                RenderTabs(builder);
                RenderBody(builder);
                RenderActions(builder);
            }
        }

        builder.CloseElement();
    }

    /// <summary>Adds a Fluent icon in the default colour, at an optional width.</summary>
    private static void AddIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, string width = null)
        where TIcon : FluentIconBase, new()
    {
        // The helper takes up to four sequence numbers from `sequence`, so callers leave a gap of
        // four after each icon, for example 12 to 15 before 16.
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", icon);
        // The nullable cast means the parameter gets a `Color?` value, not a bare enum.
        builder.AddComponentParameter(sequence + 2, "Color", (FluentColor?)default(FluentColor));

        if (width is not null)
        {
            builder.AddComponentParameter(sequence + 3, "Width", width);
        }

        builder.CloseComponent();
    }

    /// <summary>The rail's title bar: the count, Clear, and Close.</summary>
    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "vv-explore-head");
        AddIcon(builder, 12, new Regular16.PanelRight());
        builder.AddMarkupContent(16, "<span class=\"vv-explore-title\">Explore</span>");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "vv-explore-count");
        builder.AddContent(19, CountText);
        builder.CloseElement();
        builder.AddMarkupContent(20, "<span class=\"vv-explore-spacer\"></span>");

        // Clear is offered only when there is something to clear.
        if (Selection.Count > 0)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "vv-explore-link");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
            builder.AddContent(25, "Clear");
            builder.CloseElement();
        }

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "vv-icon-btn");
        builder.AddAttribute(29, "title", "Close the Explore rail");
        builder.AddAttribute(30, "aria-label", "Close the Explore rail");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        AddIcon(builder, 32, new Regular16.ChevronRight());
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The empty state, with the guide to what each selection draws.</summary>
    private void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "vv-explore-empty");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "vv-explore-empty-icon");
        AddIcon(builder, 104, new Regular24.PanelRight());
        builder.CloseElement();

        builder.AddMarkupContent(108, "<div class=\"vv-explore-empty-title\">Check variables to explore them</div>");
        builder.AddMarkupContent(109,
            "<div class=\"vv-explore-empty-text\">Tick the box on a row in the list. The rail picks a figure to match what you selected and keeps the numbers beside it.</div>");

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "vv-explore-guide");

        // Every guide row reuses sequences 112 to 119. That is allowed in a loop, and the rows are
        // told apart by position.
        foreach (var (title, text) in Guide)
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "vv-explore-guide-row");
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "vv-explore-guide-title");
            builder.AddContent(116, title);
            builder.CloseElement();
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "class", "vv-explore-guide-text");
            builder.AddContent(119, text);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "vv-explore-empty-foot");
        builder.AddContent(122, "Up to 8 variables. Text and identifier variables are described, not drawn.");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The chips of the selection, with the hint and the set-aside note.</summary>
    private void RenderSelection(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "vv-explore-selection");

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "vv-explore-chips");

        for (var i = 0; i < Selection.Count; i++)
        {
            // The loop variable is copied, because each closure below must capture its own index,
            // not the single `i` that the for loop keeps changing.
            var index = i;
            var row = Selection[index];

            builder.OpenElement(204, "span");
            // The drag classes follow the fields set by the drag handlers, so the chips are
            // highlighted again on each render during a drag.
            builder.AddAttribute(205, "class",
                "vv-explore-chip " + (index == _dragIndex ? "dragging" : "") + " " + (index == _dragOverIndex ? "drop-target" : ""));
            builder.AddAttribute(206, "style", "--measure-color: " + row.ColorVar + ";");
            builder.AddAttribute(207, "draggable", "true");
            builder.AddAttribute(208, "title", string.IsNullOrEmpty(row.Label) ? row.Name : row.Label);
            builder.AddAttribute(209, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => DragStart(index)));
            builder.AddAttribute(210, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => DragEnter(index)));
            // Without dragover's default action being prevented, the browser does not treat the
            // chip as a drop target, and ondrop never fires.
            builder.AddEventPreventDefaultAttribute(211, "ondragover", true);
            builder.AddAttribute(212, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropAsync(index)));
            builder.AddAttribute(213, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, DragEnd));
            builder.AddMarkupContent(214,
                "<span class=\"vv-explore-chip-grip\" aria-hidden=\"true\"></span>\r\n<span class=\"vv-type-dot\"></span>\r\n");

            builder.OpenElement(215, "span");
            builder.AddAttribute(216, "class", "vv-explore-chip-name vv-mono");
            builder.AddContent(217, row.Name);
            builder.CloseElement();

            var role = RoleOf(index);

            if (role is not null)
            {
                builder.OpenElement(218, "span");
                builder.AddAttribute(219, "class", "vv-explore-chip-role");
                builder.AddContent(220, role);
                builder.CloseElement();
            }

            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "type", "button");
            builder.AddAttribute(223, "class", "vv-explore-chip-x");
            builder.AddAttribute(224, "title", "Remove " + row.Name);
            builder.AddAttribute(225, "aria-label", "Remove " + row.Name);
            // The row itself, not the index, is handed to the host, so the removal still names the
            // right variable if the order changes before the click is handled.
            builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(row)));
            AddIcon(builder, 227, new Regular16.Dismiss(), "11px");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(231, "div");
        builder.AddAttribute(232, "class", "vv-explore-hint");
        builder.AddContent(233, RoleHint);
        builder.CloseElement();

        if (_lensSet.SetAside.Count > 0)
        {
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "vv-explore-note");
            builder.AddContent(236, SetAsideText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>One tab per lens on offer.</summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "vv-explore-tabs");
        builder.AddAttribute(302, "role", "tablist");
        builder.AddAttribute(303, "aria-label", "Lenses");

        foreach (var lens in _lensSet.Lenses)
        {
            var captured = lens;
            // The tab is compared with ActiveLens, not `_activeLensId`, so an id the lens set no
            // longer holds marks no tab active.
            var active = captured.Id == ActiveLens?.Id;

            builder.OpenElement(304, "button");
            builder.AddAttribute(305, "type", "button");
            builder.AddAttribute(306, "role", "tab");
            builder.AddAttribute(307, "aria-selected", active ? "true" : "false");
            builder.AddAttribute(308, "class", "vv-explore-tab " + (active ? "active" : ""));
            builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectLensAsync(captured.Id)));
            builder.AddContent(310, captured.Label);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The profile, or the figure with its zoom and swap controls.</summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "vv-explore-body");

        var lens = ActiveLens;

        // A profile lens shows the first selected variable, which is the single variable the
        // profile describes.
        if (lens is not null && lens.IsProfile)
        {
            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "class", "vv-explore-profile");
            builder.OpenComponent<VariableProfile>(404);
            builder.AddComponentParameter(405, "Row", Selection[0]);
            builder.AddComponentParameter(406, "ShowEdit", false);
            builder.CloseComponent();

            builder.OpenElement(407, "button");
            builder.AddAttribute(408, "type", "button");
            builder.AddAttribute(409, "class", "vv-explore-link vv-explore-open-profile");
            builder.AddAttribute(410, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenProfile.InvokeAsync(Selection[0])));
            builder.AddContent(411, "Open the full profile ");
            AddIcon(builder, 412, new Regular16.ChevronRight(), "12px");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (lens is not null)
        {
            builder.OpenElement(420, "div");
            builder.AddAttribute(421, "class", "vv-explore-figure-head");
            builder.OpenElement(422, "span");
            builder.AddAttribute(423, "class", "vv-explore-figure-title");
            builder.AddAttribute(424, "title", lens.Title);
            builder.AddContent(425, lens.Title);
            builder.CloseElement();

            // The spinner sits beside the last figure, so an old figure stays visible while a new
            // one computes.
            if (_computing)
            {
                builder.OpenComponent<FluentSpinner>(426);
                builder.AddComponentParameter(427, "Style", "width:14px;height:14px;");
                builder.CloseComponent();
            }

            builder.AddMarkupContent(428, "<span class=\"vv-explore-spacer\"></span>");

            builder.OpenElement(429, "div");
            builder.AddAttribute(430, "class", "vv-explore-zoom");
            builder.AddAttribute(431, "role", "group");
            builder.AddAttribute(432, "aria-label", "Figure zoom");

            builder.OpenElement(433, "button");
            builder.AddAttribute(434, "type", "button");
            builder.AddAttribute(435, "class", "vv-explore-zoom-btn " + (_actualSize ? "" : "active"));
            builder.AddAttribute(436, "aria-pressed", _actualSize ? "false" : "true");
            builder.AddAttribute(437, "title", "Scale the figure to the rail");
            builder.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _actualSize = false));
            builder.AddContent(439, "Fit");
            builder.CloseElement();

            builder.OpenElement(440, "button");
            builder.AddAttribute(441, "type", "button");
            builder.AddAttribute(442, "class", "vv-explore-zoom-btn " + (_actualSize ? "active" : ""));
            builder.AddAttribute(443, "aria-pressed", _actualSize ? "true" : "false");
            builder.AddAttribute(444, "title", "Show the figure at its full size, scrolling sideways when it is wider than the rail");
            builder.AddAttribute(445, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _actualSize = true));
            builder.AddContent(446, "100%");
            builder.CloseElement();

            builder.CloseElement();

            if (Selection.Count >= 2)
            {
                builder.OpenElement(447, "button");
                builder.AddAttribute(448, "type", "button");
                builder.AddAttribute(449, "class", "vv-icon-btn");
                builder.AddAttribute(450, "title", "Swap the first two variables");
                builder.AddAttribute(451, "aria-label", "Swap the first two variables");
                builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwapAsync));
                AddIcon(builder, 453, new Regular16.ArrowSwap());
                builder.CloseElement();
            }

            builder.CloseElement();

            // With no SVG yet, the placeholder shows the status message, or "Computing…" if there
            // is none.
            if (_svg is not null)
            {
                builder.OpenElement(460, "div");
                builder.AddAttribute(461, "class", "vv-explore-paper " + (_actualSize ? "actual" : ""));
                builder.AddContent(462, new MarkupString(_svg));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(463, "div");
                builder.AddAttribute(464, "class", "vv-explore-placeholder");
                builder.AddContent(465, _status ?? "Computing…");
                builder.CloseElement();
            }

            // The note under the figure appears only when a figure is drawn. Without one, the
            // status has already been shown in the placeholder above.
            if (_status is not null && _svg is not null)
            {
                builder.OpenElement(466, "div");
                builder.AddAttribute(467, "class", "vv-explore-note");
                builder.AddContent(468, _status);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>The weight, the builder button, and the "more" menu.</summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "vv-explore-actions");

        var lens = ActiveLens;

        if (lens is not null && !lens.IsProfile)
        {
            builder.OpenElement(502, "span");
            builder.AddAttribute(503, "class", "vv-explore-weight");

            var weight = _weightName;

            // The field is read once into a local, so the chip's title and text come from the same
            // value.
            if (weight is not null)
            {
                builder.OpenElement(504, "span");
                builder.AddAttribute(505, "class", "vv-explore-weight-chip");
                builder.AddAttribute(506, "title", "Survey weight: " + (_weightLabel ?? weight));
                builder.OpenElement(507, "span");
                builder.AddAttribute(508, "class", "vv-mono");
                builder.AddContent(509, weight);
                builder.CloseElement();

                builder.OpenElement(510, "button");
                builder.AddAttribute(511, "type", "button");
                builder.AddAttribute(512, "class", "vv-explore-chip-x");
                builder.AddAttribute(513, "title", "Remove the weight");
                builder.AddAttribute(514, "aria-label", "Remove the weight");
                builder.AddAttribute(515, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearWeightAsync));
                AddIcon(builder, 516, new Regular16.Dismiss(), "11px");
                builder.CloseElement();
                builder.CloseElement();

                // WeightApplies follows the definition on screen, so the note changes as soon as
                // the lens changes, before any computation ends.
                if (!WeightApplies)
                {
                    builder.AddMarkupContent(520,
                        "<span class=\"vv-explore-weight-note\" title=\"This figure type is computed from the raw rows; the weight is not applied.\">not applied</span>");
                }
            }
            else
            {
                builder.OpenElement(521, "button");
                builder.AddAttribute(522, "type", "button");
                builder.AddAttribute(523, "class", "vv-explore-link");
                builder.AddAttribute(524, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickWeightAsync));
                builder.AddContent(525, "Add weight");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(526, "<span class=\"vv-explore-spacer\"></span>");

            // The builder button appears only when the host handles figure requests. The same rule
            // hides "Save as a figure" in the menu.
            if (OnCreateFigure.HasDelegate)
            {
                builder.OpenComponent<FluentButton>(527);
                builder.AddComponentParameter(528, "Appearance", (ButtonAppearance?)ButtonAppearance.Outline);
                // The button stays disabled while no definition exists, which is the case for
                // profile lenses and for selections that offer no lens.
                builder.AddComponentParameter(529, "Disabled", _def is null);
                builder.AddComponentParameter(530, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateFigureAsync(true)));
                builder.AddAttribute(531, "ChildContent",
                    (RenderFragment)(content => content.AddContent(0, "Open in figure builder")));
                builder.CloseComponent();
            }

            builder.OpenElement(532, "span");
            builder.AddAttribute(533, "class", "vv-explore-more");

            builder.OpenElement(534, "button");
            builder.AddAttribute(535, "type", "button");
            builder.AddAttribute(536, "class", "vv-icon-btn");
            builder.AddAttribute(537, "title", "More actions");
            builder.AddAttribute(538, "aria-label", "More actions");
            builder.AddAttribute(539, "aria-expanded", _menuOpen ? "true" : "false");
            builder.AddAttribute(540, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _menuOpen = !_menuOpen));
            AddIcon(builder, 541, new Regular16.MoreHorizontal());
            builder.CloseElement();

            if (_menuOpen)
            {
                RenderMenu(builder);
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The "more" menu: keep the figure, copy it, or download it.</summary>
    private void RenderMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(600, "div");
        builder.AddAttribute(601, "class", "vv-explore-menu-backdrop");
        // A click on the backdrop outside the menu closes it without running any action.
        builder.AddAttribute(602, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _menuOpen = false));
        builder.CloseElement();

        builder.OpenElement(603, "div");
        builder.AddAttribute(604, "class", "vv-explore-menu");
        builder.AddAttribute(605, "role", "menu");

        if (OnCreateFigure.HasDelegate)
        {
            builder.OpenElement(606, "button");
            builder.AddAttribute(607, "type", "button");
            builder.AddAttribute(608, "role", "menuitem");
            builder.AddAttribute(609, "class", "vv-explore-menu-item");
            builder.AddAttribute(610, "disabled", _def is null);
            builder.AddAttribute(611, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateFigureAsync(false)));
            AddIcon(builder, 612, new Regular16.Add());
            builder.AddMarkupContent(616,
                "<span>Save as a figure</span>\r\n<span class=\"vv-explore-menu-hint\">stays here</span>");
            builder.CloseElement();
            builder.AddMarkupContent(617, "<div class=\"vv-explore-menu-sep\"></div>");
        }

        builder.OpenElement(620, "button");
        builder.AddAttribute(621, "type", "button");
        builder.AddAttribute(622, "role", "menuitem");
        builder.AddAttribute(623, "class", "vv-explore-menu-item");
        builder.AddAttribute(624, "disabled", _svg is null);
        builder.AddAttribute(625, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyPngAsync));
        AddIcon(builder, 626, new Regular16.Copy());
        builder.AddMarkupContent(630, "<span>Copy figure as image</span>");
        builder.CloseElement();

        builder.OpenElement(631, "button");
        builder.AddAttribute(632, "type", "button");
        builder.AddAttribute(633, "role", "menuitem");
        builder.AddAttribute(634, "class", "vv-explore-menu-item");
        builder.AddAttribute(635, "disabled", _svg is null);
        builder.AddAttribute(636, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadPngAsync));
        AddIcon(builder, 637, new Regular16.ArrowDownload());
        builder.AddMarkupContent(641, "<span>Download PNG</span>");
        builder.CloseElement();

        builder.OpenElement(642, "button");
        builder.AddAttribute(643, "type", "button");
        builder.AddAttribute(644, "role", "menuitem");
        builder.AddAttribute(645, "class", "vv-explore-menu-item");
        builder.AddAttribute(646, "disabled", _svg is null);
        builder.AddAttribute(647, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSvgAsync));
        AddIcon(builder, 648, new Regular16.ArrowDownload());
        builder.AddMarkupContent(652, "<span>Download SVG</span>");
        builder.CloseElement();

        builder.CloseElement();
    }
}
