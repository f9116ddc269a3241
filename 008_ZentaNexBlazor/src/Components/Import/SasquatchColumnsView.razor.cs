/*
 * Shows the columns of an imported source frame as a virtualized FluentDataGrid, one row per frame
 * column, with an include checkbox, the name and any issue text, the metadata label, a type chip
 * and the value-label count. OnParametersSet rebuilds the row list only when Frame or Metadata is
 * a different instance or Included differs by content. It then reapplies the text filter only
 * after a rebuild or when Filter changes. Checkbox changes are not stored here; they go out
 * through IncludedChanged, and a row's Included value only changes when the parent passes back a
 * set with different contents.
 */
using ZentaNex.Blazor.Helpers;
using Renbetra.Data;
using Renbetra.Data.Metadata.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Import;

public class SasquatchColumnsView : ComponentBase
{
    /// <summary>
    /// Inputs of the last row build; Frame and Metadata are compared by reference, so an instance
    /// changed in place does not trigger a rebuild.
    /// </summary>
    private DatasetSourceFrame? builtFrame;
    private DataFrameEntity? builtMetadata;
    /// <summary>
    /// Stored as a new HashSet copy, so a parent that mutates its own set in place still differs
    /// from this copy and causes a rebuild.
    /// </summary>
    private IReadOnlySet<int>? builtIncluded;

    [Parameter]
    public required DatasetSourceFrame Frame { get; set; }

    [Parameter]
    public required DataFrameEntity Metadata { get; set; }

    [Parameter]
    public required IReadOnlySet<int> Included { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public EventCallback<(int ColumnIndex, bool Included)> IncludedChanged { get; set; }

    [Parameter]
    public string Filter { get; set; } = string.Empty;

    private string builtFilter = string.Empty;
    private List<ColumnRow> rows = [];

    /// <summary>
    /// Starts empty so the grid has items before the first OnParametersSet.
    /// </summary>
    private IQueryable<ColumnRow> FilteredRows { get; set; } = Array.Empty<ColumnRow>().AsQueryable();

    protected override void OnParametersSet()
    {
        bool rebuild = false;
        if (!ReferenceEquals(builtFrame, Frame)
            || !ReferenceEquals(builtMetadata, Metadata)
            || builtIncluded is null
            || !builtIncluded.SetEquals(Included))
        {
            builtFrame = Frame;
            builtMetadata = Metadata;
            builtIncluded = Included.ToHashSet();

            // Maps each value-label set's Uuid to its number of values; ToDictionary throws if two
            // sets share a Uuid.
            var labelCounts = Metadata.ValueLabels.ToDictionary(labels => labels.Uuid, labels => labels.Values.Count);
            // Skips columns flagged as missing values and keeps the first column per
            // OriginalIndex, so duplicate indexes never throw: with two columns at index 3, only
            // the first supplies label and value labels.
            var columns = Metadata.Columns.Where(column => !column.IsFlaggedMissingValues)
                .GroupBy(column => column.OriginalIndex)
                .ToDictionary(group => group.Key, group => group.First());

            rows = Frame.Columns.Select(source =>
            {
                // A frame column with no matching metadata leaves metadata null, which yields an
                // empty label and a count of 0.
                columns.TryGetValue(source.Index, out var metadata);
                int labelCount = metadata?.ValueLabelsIdentifier is { } identifier && labelCounts.TryGetValue(identifier, out int count)
                    ? count
                    : 0;
                // Included is true only for supported columns, so an unsupported index in the
                // Included set still shows unchecked.
                return new ColumnRow(
                    source.Index,
                    source.Name,
                    metadata?.FirstLabel ?? string.Empty,
                    source.Type,
                    source.Supported,
                    source.Issue,
                    labelCount,
                    source.Supported && Included.Contains(source.Index));
            }).ToList();
            rebuild = true;
        }

        // A rebuild always reruns the filter, since the previous FilteredRows points at the old
        // rows.
        if (rebuild || !string.Equals(builtFilter, Filter, StringComparison.Ordinal))
        {
            builtFilter = Filter;
            IEnumerable<ColumnRow> filtered = rows;
            if (!string.IsNullOrWhiteSpace(Filter))
            {
                // Trimmed and matched case-insensitively against name or label: " age " matches
                // name "Age_group" or label "Respondent age"; a whitespace-only filter shows every
                // row.
                string filter = Filter.Trim();
                filtered = filtered.Where(row => row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || row.Label.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }
            // Materialized once, so the grid does not rerun the Where clause each time it reads
            // the items.
            FilteredRows = filtered.ToList().AsQueryable();
        }
    }

    /// <summary>
    /// Unsupported rows get an extra CSS class; supported rows get none.
    /// </summary>
    private static string RowClass(ColumnRow row) => row.Supported ? string.Empty : "imp-sq-unsupported";

    /// <summary>
    /// The sequence numbers are fixed constants that Blazor's render diff relies on, so each must
    /// stay tied to the same call when the tree is edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-pane-scroll");
        builder.OpenComponent<FluentDataGrid<ColumnRow>>(2);
        builder.AddComponentParameter(3, "Items", FilteredRows);
        builder.AddComponentParameter(4, "Virtualize", true);
        // Fixed 44-pixel row height that virtualization uses to work out which rows are in view.
        builder.AddComponentParameter(5, "ItemSize", 44f);
        builder.AddComponentParameter(6, "GenerateHeader", (DataGridGeneratedHeaderType?)DataGridGeneratedHeaderType.Sticky);
        // Five width tracks, one per TemplateColumn below in the same order: checkbox, Name,
        // Label, Type, Value labels.
        builder.AddComponentParameter(7, "GridTemplateColumns", "36px minmax(0, 1.2fr) minmax(0, 1.6fr) 150px 112px");
        builder.AddComponentParameter(8, "RowClass", (Func<ColumnRow, string>)RowClass);
        builder.AddComponentParameter(9, "Class", "dlg-csv-grid imp-sq-grid");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<TemplateColumn<ColumnRow>>(11);
            grid.AddComponentParameter(12, "Title", "");
            grid.AddComponentParameter(13, "ChildContent", (RenderFragment<ColumnRow>)(context => cell =>
            {
                cell.OpenElement(14, "input");
                cell.AddAttribute(15, "type", "checkbox");
                cell.AddAttribute(16, "class", "imp-sq-check");
                cell.AddAttribute(17, "checked", context.Included);
                // Disabled for an unsupported column, or for every row when the whole view is
                // Disabled.
                cell.AddAttribute(18, "disabled", !context.Supported || Disabled);
                cell.AddAttribute(19, "aria-label", "Include " + context.Name);
                // Reports the row's frame index with the new state; any event value that is not a
                // bool is reported as false.
                cell.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    args => IncludedChanged.InvokeAsync((context.Index, args.Value is bool included && included))));
                cell.CloseElement();
            }));
            grid.CloseComponent();

            grid.OpenComponent<TemplateColumn<ColumnRow>>(22);
            grid.AddComponentParameter(23, "Title", "Name");
            grid.AddComponentParameter(24, "ChildContent", (RenderFragment<ColumnRow>)(context => cell =>
            {
                cell.OpenElement(25, "div");
                cell.AddAttribute(26, "class", "dlg-csv-cell dlg-csv-name");
                cell.AddAttribute(27, "title", context.Name);
                cell.AddContent(28, context.Name);
                cell.CloseElement();
                // The issue line appears only when Issue is non-null; an empty string still adds
                // an empty div.
                if (context.Issue != null)
                {
                    cell.OpenElement(29, "div");
                    cell.AddAttribute(30, "class", "dlg-csv-cell imp-sq-issue");
                    cell.AddAttribute(31, "title", context.Issue);
                    cell.AddContent(32, context.Issue);
                    cell.CloseElement();
                }
            }));
            grid.CloseComponent();

            grid.OpenComponent<TemplateColumn<ColumnRow>>(34);
            grid.AddComponentParameter(35, "Title", "Label");
            grid.AddComponentParameter(36, "ChildContent", (RenderFragment<ColumnRow>)(context => cell =>
            {
                cell.OpenElement(37, "span");
                cell.AddAttribute(38, "class", "dlg-csv-cell dlg-csv-muted");
                cell.AddAttribute(39, "title", context.Label);
                cell.AddContent(40, context.Label);
                cell.CloseElement();
            }));
            grid.CloseComponent();

            grid.OpenComponent<TemplateColumn<ColumnRow>>(42);
            grid.AddComponentParameter(43, "Title", "Type");
            grid.AddComponentParameter(44, "ChildContent", (RenderFragment<ColumnRow>)(context => cell =>
            {
                cell.OpenElement(45, "span");
                // The extra chip class comes from SourceFrameDisplay based on the type text.
                cell.AddAttribute(46, "class", "dlg-csv-chip " + SourceFrameDisplay.TypeChipClass(context.Type));
                cell.AddContent(47, context.Type);
                cell.CloseElement();
            }));
            grid.CloseComponent();

            grid.OpenComponent<TemplateColumn<ColumnRow>>(49);
            grid.AddComponentParameter(50, "Title", "Value labels");
            grid.AddComponentParameter(51, "ChildContent", (RenderFragment<ColumnRow>)(context => cell =>
            {
                cell.OpenElement(52, "span");
                cell.AddAttribute(53, "class", "dlg-csv-right");
                // Formats with group separators under the current culture, so 1234 shows as
                // "1,234" where a comma is the separator; a count of 0 shows nothing.
                cell.AddContent(54, context.ValueLabelCount > 0 ? context.ValueLabelCount.ToString("N0") : "");
                cell.CloseElement();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Index is the frame column's index, the key used for metadata lookup, the Included set and
    /// the IncludedChanged callback.
    /// </summary>
    private sealed record ColumnRow(
        int Index,
        string Name,
        string Label,
        string Type,
        bool Supported,
        string? Issue,
        int ValueLabelCount,
        bool Included);
}
