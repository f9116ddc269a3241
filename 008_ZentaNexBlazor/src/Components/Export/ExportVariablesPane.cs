/*
 * Renders the export's variables list as a virtualized, filterable grid, with count chips in the
 * title and an inline detail editor beside it for the selected column. OnParametersSet rebuilds
 * three caches from the incoming parameters only when the key changes: per-column diagnostics, the
 * changes and blocked counts, and one row per column. The key is the report, the column list and
 * the language. BuildRenderTree reads those caches and applies the live filter on every render.
 * Selection is owned by the parent: row clicks and the detail's close only raise
 * SelectedIndexChanged, so the parent must pass the new SelectedIndex back. The detail's Changed
 * is forwarded unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZentaNex.Blazor.Interaction;
using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// The left variables pane for the export wizard: a variables list with a filter, a per-variable change
/// indicator and a selected row highlight, plus an inline per-variable editor beneath the list when one is
/// selected.
/// </summary>
public class ExportVariablesPane : ComponentBase
{
    /// <summary>
    /// Identifies which report the cached diagnostics and counts were derived from, so
    /// `OnParametersSet` rebuilds them only when the report, the columns or the language change.
    /// </summary>
    private Renbetra.Data.CommandContracts.Options.DatasetExportReport? appliedReport;

    /// <summary>
    /// Identifies which column list the cached rows were derived from — the same identity-cache shape as
    /// `appliedReport` above.
    /// </summary>
    private IReadOnlyList<ExportColumnInfo>? appliedColumns;
    /// <summary>
    /// Bound to the search box and deliberately left out of the cache key, because filtering runs
    /// on every render in FilteredRows rather than in OnParametersSet.
    /// </summary>
    private string filter = string.Empty;
    /// <summary>
    /// Part of the cache key because row labels come from ExportDisplay.Label for this language.
    /// </summary>
    private string appliedLanguage = string.Empty;
    /// <summary>
    /// Maps a column index to its diagnostics, and stays empty while there is no report.
    /// </summary>
    private Dictionary<int, List<DatasetExportDiagnostic>> byColumn = new();
    /// <summary>
    /// Holds one row per entry of Content.Columns, in the same order, and feeds FilteredRows.
    /// </summary>
    private List<VariableRow> rows = new();

    /// <summary>
    /// Both counts are zero without a report, and the title shows at most one chip, with blocked
    /// taking precedence.
    /// </summary>
    private int withChanges;
    private int blocked;

    [Parameter] public required DataExportContent Content { get; set; }
    [Parameter] public DatasetExportReport? Report { get; set; }
    [Parameter] public int? SelectedIndex { get; set; }
    [Parameter] public EventCallback<int?> SelectedIndexChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Shown in the pane title in place of the "Variables" caption.
    /// </summary>
    [Parameter] public RenderFragment? ViewSwitch { get; set; }

    /// <summary>
    /// Gives four tracks with no selection (severity dot, name, label, changes) and three when a
    /// row is selected. The track count must match the TemplateColumns added in BuildRenderTree,
    /// where the Changes column appears only without a selection.
    /// </summary>
    private string GridColumns => SelectedIndex is null
        ? "20px minmax(0, 1.1fr) minmax(0, 1.5fr) minmax(0, 1.6fr)"
        : "20px minmax(0, 1fr) minmax(0, 1fr)";

    /// <summary>
    /// Trims the filter and matches it case-insensitively against name or label, so a filter of "
    /// age " keeps a row named "Age" or labelled "Mileage". A blank or whitespace-only filter keeps
    /// every row. AsQueryable only wraps the in-memory list for the grid's Items parameter.
    /// </summary>
    private IQueryable<VariableRow> FilteredRows
    {
        get
        {
            IEnumerable<VariableRow> source = rows;

            if (!string.IsNullOrWhiteSpace(filter))
            {
                string text = filter.Trim();
                source = source.Where(row =>
                    row.Name.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    row.Label.Contains(text, StringComparison.OrdinalIgnoreCase));
            }

            return source.AsQueryable();
        }
    }

    protected override void OnParametersSet()
    {
        string language = Content.Settings.Language;

        // Uses reference comparison, so adding to or editing the same Content.Columns list, or the
        // same report instance, does not rebuild rows until one of the three keys changes.
        if (ReferenceEquals(appliedReport, Report)
            && ReferenceEquals(appliedColumns, Content.Columns)
            && appliedLanguage == language)
        {
            return;
        }

        appliedReport = Report;
        appliedColumns = Content.Columns;
        appliedLanguage = language;

        // Must be assigned before rows are built, because DiagnosticsFor reads byColumn inside the
        // projection below.
        byColumn = Report is null ? new Dictionary<int, List<DatasetExportDiagnostic>>() : ExportReadiness.ByColumn(Report);

        if (Report is not null)
        {
            (withChanges, blocked, _) = ExportReadiness.Counts(Report);
        }
        else
        {
            withChanges = 0;
            blocked = 0;
        }

        // Derives each row's severity and summary from that column's diagnostics. ChangesTitle
        // joins every description with newlines for the tooltip and is empty for a column with no
        // diagnostics.
        rows = Content.Columns
            .Select(column =>
            {
                IReadOnlyList<DatasetExportDiagnostic> diagnostics = DiagnosticsFor(column.Index);

                return new VariableRow(
                    column.Index,
                    column.Name,
                    ExportDisplay.Label(column, language),
                    ExportReadiness.RowSeverity(diagnostics),
                    ExportReadiness.RowSummary(diagnostics),
                    string.Join("\n", diagnostics.Select(ExportReadiness.Describe)));
            })
            .ToList();
    }

    /// <summary>
    /// Returns an empty list for a column with no diagnostics, so callers never see null.
    /// </summary>
    private IReadOnlyList<DatasetExportDiagnostic> DiagnosticsFor(int index)
        => byColumn.TryGetValue(index, out List<DatasetExportDiagnostic>? diagnostics) ? diagnostics : [];

    /// <summary>
    /// Filters the report's missing-code assignments to this column on each render, without
    /// caching. Without a report it returns an empty list.
    /// </summary>
    private IReadOnlyList<DatasetMissingCodeAssignment> AssignmentsFor(int index)
        => Report?.MissingAssignments.Where(assignment => assignment.Column == index).ToList() ?? [];

    /// <summary>
    /// Clicking the already selected row requests null, which toggles the selection off. Any other
    /// row requests its own index, and a row without an item does nothing.
    /// </summary>
    private Task OnRowClicked(FluentDataGridRow<VariableRow> row)
    {
        return row.Item is null
            ? Task.CompletedTask
            : SelectedIndexChanged.InvokeAsync(SelectedIndex == row.Item.Index ? null : row.Item.Index);
    }

    /// <summary>
    /// A selected blocked row gets "dlg-csv-row-selected exp-row-blocked". An unselected blocked
    /// row gets " exp-row-blocked" with a leading space.
    /// </summary>
    private string RowClass(VariableRow row)
    {
        string css = SelectedIndex == row.Index ? "dlg-csv-row-selected" : string.Empty;

        // A blocked row reads as blocked before the eye reaches the changes column.
        return row.Severity == ExportSeverity.Block ? css + " exp-row-blocked" : css;
    }

    /// <summary>
    /// Builds an outer pane that holds a title bar, then a split with the grid pane and, when a
    /// column is selected, the detail editor.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-pane dlg-columns");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dlg-pane-title dlg-columns-head");

        if (ViewSwitch is not null)
        {
            builder.AddContent(4, ViewSwitch);
        }
        else
        {
            builder.AddMarkupContent(5, "<span>Variables</span>");
        }

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "dlg-csv-fact");
        // Shows the total column count, not the number left after filtering.
        builder.AddContent(8, Content.Columns.Count.ToString("N0"));
        builder.CloseElement();

        if (blocked > 0)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "dlg-csv-fact exp-chip-danger");
            // Two blocked columns give "2 blocked" and 1200 give "1,200 blocked" under a culture
            // that uses comma grouping, since N0 follows the current culture.
            builder.AddContent(11, blocked == 1 ? "1 blocked" : $"{blocked:N0} blocked");
            builder.CloseElement();
        }
        else if (withChanges > 0)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "dlg-csv-fact exp-chip-warn");
            builder.AddContent(14, withChanges == 1 ? "1 with changes" : $"{withChanges:N0} with changes");
            builder.CloseElement();
        }

        builder.AddMarkupContent(15, "<span class=\"dlg-csv-spacer\"></span>");

        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "search");
        builder.AddAttribute(18, "class", "dlg-csv-filter");
        builder.AddAttribute(19, "placeholder", "Filter variables");
        builder.AddAttribute(20, "aria-label", "Filter variables");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(filter));
        // Updates filter on every keystroke, and the re-render after the event re-evaluates
        // FilteredRows. SetUpdatesAttributeName marks value as the attribute this event keeps in
        // sync.
        builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value => filter = value, filter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "dlg-csv-split");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "dlg-pane dlg-csv-pane");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "dlg-pane-scroll");

        builder.OpenComponent<FluentDataGrid<VariableRow>>(29);
        builder.AddComponentParameter(30, "Items", FilteredRows);
        builder.AddComponentParameter(31, "Virtualize", true);
        // Sets a fixed 44-pixel item height that the grid's virtualization uses to size and
        // position rows.
        builder.AddComponentParameter(32, "ItemSize", 44f);
        builder.AddComponentParameter(33, "GenerateHeader", (DataGridGeneratedHeaderType?)DataGridGeneratedHeaderType.Sticky);
        builder.AddComponentParameter(34, "GridTemplateColumns", GridColumns);
        builder.AddComponentParameter(35, "ShowHover", true);
        builder.AddComponentParameter(36, "OnRowClick", EventCallback.Factory.Create<FluentDataGridRow<VariableRow>>(this, OnRowClicked));
        builder.AddComponentParameter(37, "RowClass", (Func<VariableRow, string>)RowClass);
        builder.AddComponentParameter(38, "Class", "dlg-csv-grid");
        builder.AddComponentParameter(39, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<TemplateColumn<VariableRow>>(40);
            grid.AddComponentParameter(41, "Title", "");
            grid.AddComponentParameter(42, "ChildContent", (RenderFragment<VariableRow>)(context => cell =>
            {
                // Draws a dot only when a severity exists, with a class built from the lowercased
                // enum name, so Block becomes "dlg-sev-block".
                if (context.Severity is ExportSeverity severity)
                {
                    cell.OpenElement(43, "span");
                    cell.AddAttribute(44, "class", "dlg-sev dlg-sev-" + severity.ToString().ToLowerInvariant());
                    cell.AddAttribute(45, "title", context.ChangesTitle);
                    cell.CloseElement();
                }
            }));
            grid.CloseComponent();

            grid.OpenComponent<TemplateColumn<VariableRow>>(46);
            grid.AddComponentParameter(47, "Title", "Name");
            grid.AddComponentParameter(48, "ChildContent", (RenderFragment<VariableRow>)(context => cell =>
            {
                cell.OpenElement(49, "div");
                cell.AddAttribute(50, "class", "dlg-csv-cell dlg-csv-name");
                cell.AddAttribute(51, "title", context.Name);
                cell.AddContent(52, context.Name);
                cell.CloseElement();
            }));
            grid.CloseComponent();

            grid.OpenComponent<TemplateColumn<VariableRow>>(53);
            grid.AddComponentParameter(54, "Title", "Label");
            grid.AddComponentParameter(55, "ChildContent", (RenderFragment<VariableRow>)(context => cell =>
            {
                cell.OpenElement(56, "span");
                cell.AddAttribute(57, "class", "dlg-csv-cell dlg-csv-muted");
                cell.AddAttribute(58, "title", context.Label);
                cell.AddContent(59, context.Label);
                cell.CloseElement();
            }));
            grid.CloseComponent();

            // Adds the Changes column only when nothing is selected, which pairs with the
            // three-track layout in GridColumns.
            if (SelectedIndex is null)
            {
                grid.OpenComponent<TemplateColumn<VariableRow>>(60);
                grid.AddComponentParameter(61, "Title", "Changes");
                grid.AddComponentParameter(62, "ChildContent", (RenderFragment<VariableRow>)(context => cell =>
                {
                    // Block gets the danger tone and Note gets the muted tone. A null severity is
                    // compared as the enum's default value, and everything else gets no extra
                    // class.
                    string tone = context.Severity == ExportSeverity.Block
                        ? "exp-change-block"
                        : context.Severity.GetValueOrDefault() == ExportSeverity.Note ? "dlg-csv-muted" : "";

                    cell.OpenElement(63, "span");
                    cell.AddAttribute(64, "class", "dlg-csv-cell " + tone);
                    cell.AddAttribute(65, "title", context.ChangesTitle);
                    cell.AddContent(66, context.Changes);
                    cell.CloseElement();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Renders the detail only when the selected index matches a column. A stale index shows no
        // editor and leaves the selection as it is.
        if (SelectedIndex is int selected)
        {
            ExportColumnInfo? column = Content.Columns.FirstOrDefault(candidate => candidate.Index == selected);

            if (column is not null)
            {
                builder.OpenComponent<ExportVariableDetail>(67);
                builder.AddComponentParameter(68, "Column", column);
                builder.AddComponentParameter(69, "Settings", Content.Settings);
                builder.AddComponentParameter(70, "Diagnostics", DiagnosticsFor(selected));
                builder.AddComponentParameter(71, "Assignments", AssignmentsFor(selected));
                builder.AddComponentParameter(72, "Disabled", Disabled);
                // Forwards the detail's edits to this component's Changed. Closing the detail asks
                // the parent to clear the selection through SelectedIndexChanged.
                builder.AddComponentParameter(73, "Changed", EventCallback.Factory.Create(this, Changed));
                builder.AddComponentParameter(74, "Closed", EventCallback.Factory.Create(this, () => SelectedIndexChanged.InvokeAsync(null)));
                builder.CloseComponent();
            }
        }

        // Closes the split container and then the outer pane opened at the start of the tree.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The grid record for one variable row.
    /// </summary>
    private sealed record VariableRow(
        int Index,
        string Name,
        string Label,
        ExportSeverity? Severity,
        string Changes,
        string ChangesTitle);
}
