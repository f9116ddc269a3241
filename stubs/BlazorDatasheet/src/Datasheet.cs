// Stand-in for BlazorDatasheet (spreadsheet component): a small working grid that renders the
// sheet's cells as an HTML table, with column and row headings and the conditional formats.
// Rows are RowInfoStore.DefaultHeight high and columns ColumnInfoStore.DefaultWidth wide, so a
// pixel offset maps to a cell. With Virtualise, only the rows and columns that hold values are
// drawn; spacers keep the table its full size so the scroll position still maps to cells.
// It has no editing, selection or menus (the callers show it read-only with its menus off).
using System.Globalization;
using BlazorDatasheet.Core.Data;
using BlazorDatasheet.Formula.Core;
using BlazorDatasheet.Menu;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorDatasheet;

public class Datasheet : ComponentBase
{
    // Empty rows up to this many between rows with values are drawn rather than spaced.
    private const int MaxDrawnGap = 50;
    // Columns drawn when virtualising a sheet that holds no values yet.
    private const int EmptySheetColumns = 50;

    [Parameter] public Sheet? Sheet { get; set; }
    [Parameter] public SheetMenuOptions? MenuOptions { get; set; }
    [Parameter] public bool Virtualise { get; set; }
    [Parameter] public bool IsReadOnly { get; set; }
    [Parameter] public string Theme { get; set; } = "default";
    [Parameter] public bool ShowColHeadings { get; set; } = true;
    [Parameter] public bool ShowRowHeadings { get; set; } = true;
    [Parameter] public bool StickyHeaders { get; set; }

    /// <summary>Draws the sheet again.</summary>
    public void ForceReRender() => _ = InvokeAsync(StateHasChanged);

    /// <summary>Draws the sheet again with its current values.</summary>
    public void RefreshView() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var sheet = Sheet;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class",
            "sheet sheet-theme-" + (string.IsNullOrWhiteSpace(Theme) ? "default" : Theme)
            + (StickyHeaders ? " sheet-sticky" : "") + (IsReadOnly ? " sheet-readonly" : ""));
        if (sheet is not null)
            BuildTable(builder, sheet);
        builder.CloseElement();
    }

    private void BuildTable(RenderTreeBuilder builder, Sheet sheet)
    {
        var (rowRuns, firstCol, lastCol) = Layout(sheet);
        var rowHeight = Px(RowInfoStore.DefaultHeight);
        var columnWidth = ColumnInfoStore.DefaultWidth;
        var headingWidth = ShowRowHeadings ? sheet.Rows.HeadingWidth : 0;
        var leftSpace = firstCol * columnWidth;
        var rightSpace = Math.Max(0, sheet.NumCols - 1 - lastCol) * columnWidth;
        var columnCount = (ShowRowHeadings ? 1 : 0) + (leftSpace > 0 ? 1 : 0) + Math.Max(0, lastCol - firstCol + 1) + (rightSpace > 0 ? 1 : 0);

        builder.OpenElement(10, "table");
        builder.AddAttribute(11, "class", "sheet-table");
        builder.AddAttribute(12, "style", $"width: {Px(headingWidth + sheet.NumCols * columnWidth)};");

        builder.OpenElement(13, "colgroup");
        if (ShowRowHeadings)
            Col(builder, headingWidth);
        if (leftSpace > 0)
            Col(builder, leftSpace);
        for (var col = firstCol; col <= lastCol; col++)
            Col(builder, columnWidth);
        if (rightSpace > 0)
            Col(builder, rightSpace);
        builder.CloseElement();

        if (ShowColHeadings)
        {
            builder.OpenElement(20, "thead");
            builder.OpenElement(21, "tr");
            builder.AddAttribute(22, "style", $"height: {Px(sheet.Columns.HeadingHeight)};");
            if (ShowRowHeadings)
                Cell(builder, "th", "sheet-heading sheet-corner", null, string.Empty);
            if (leftSpace > 0)
                Cell(builder, "th", "sheet-heading sheet-spacer", null, string.Empty);
            for (var col = firstCol; col <= lastCol; col++)
                Cell(builder, "th", "sheet-heading sheet-col-heading", null, sheet.Columns.GetHeading(col));
            if (rightSpace > 0)
                Cell(builder, "th", "sheet-heading sheet-spacer", null, string.Empty);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(30, "tbody");
        var nextRow = 0;
        foreach (var (runStart, runEnd) in rowRuns)
        {
            SpacerRow(builder, runStart - nextRow, columnCount);
            for (var row = runStart; row <= runEnd; row++)
            {
                builder.OpenElement(31, "tr");
                builder.SetKey(row);
                builder.AddAttribute(32, "style", $"height: {rowHeight};");
                if (ShowRowHeadings)
                    Cell(builder, "th", "sheet-heading sheet-row-heading", null, (row + 1).ToString(CultureInfo.InvariantCulture));
                if (leftSpace > 0)
                    Cell(builder, "td", "sheet-spacer", null, string.Empty);
                for (var col = firstCol; col <= lastCol; col++)
                {
                    var value = sheet.Cells.GetValue(row, col);
                    var format = sheet.ConditionalFormats.GetFormat(row, col, sheet);
                    var style = format is null ? null : string.Concat(
                        format.BackgroundColor is { } background ? $"background-color: {background};" : "",
                        format.ForegroundColor is { } foreground ? $"color: {foreground};" : "",
                        format.FontWeight is { } weight ? $"font-weight: {weight};" : "");
                    Cell(builder, "td", value.ValueType == CellValueType.Number ? "sheet-cell sheet-number" : "sheet-cell", style, value.ToString());
                }
                if (rightSpace > 0)
                    Cell(builder, "td", "sheet-spacer", null, string.Empty);
                builder.CloseElement();
            }
            nextRow = runEnd + 1;
        }
        SpacerRow(builder, sheet.NumRows - nextRow, columnCount);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The runs of rows to draw and the columns to draw. Without Virtualise: all of them. With it:
    /// the rows and columns that hold values (near rows joined into one run).
    /// </summary>
    private (List<(int Start, int End)> RowRuns, int FirstCol, int LastCol) Layout(Sheet sheet)
    {
        var runs = new List<(int Start, int End)>();
        if (!Virtualise)
        {
            if (sheet.NumRows > 0)
                runs.Add((0, sheet.NumRows - 1));
            return (runs, 0, sheet.NumCols - 1);
        }

        var positions = sheet.Cells.GetNonEmptyPositions();
        if (positions.Count == 0)
            return (runs, 0, Math.Min(sheet.NumCols, EmptySheetColumns) - 1);

        foreach (var row in positions.Select(p => p.Row).Distinct().Order())
        {
            if (runs.Count > 0 && row - runs[^1].End <= MaxDrawnGap + 1)
                runs[^1] = (runs[^1].Start, row);
            else
                runs.Add((row, row));
        }
        return (runs, positions.Min(p => p.Col), positions.Max(p => p.Col));
    }

    private static void SpacerRow(RenderTreeBuilder builder, int rows, int columnCount)
    {
        if (rows <= 0)
            return;
        builder.OpenElement(40, "tr");
        builder.AddAttribute(41, "class", "sheet-spacer-row");
        builder.AddAttribute(42, "style", $"height: {Px(rows * RowInfoStore.DefaultHeight)};");
        builder.OpenElement(43, "td");
        builder.AddAttribute(44, "colspan", Math.Max(1, columnCount));
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void Col(RenderTreeBuilder builder, double width)
    {
        builder.OpenElement(50, "col");
        builder.AddAttribute(51, "style", $"width: {Px(width)};");
        builder.CloseElement();
    }

    private static void Cell(RenderTreeBuilder builder, string element, string cssClass, string? style, string text)
    {
        builder.OpenElement(60, element);
        builder.AddAttribute(61, "class", cssClass);
        if (!string.IsNullOrEmpty(style))
            builder.AddAttribute(62, "style", style);
        builder.AddContent(63, text);
        builder.CloseElement();
    }

    private static string Px(double pixels) => pixels.ToString("0.##", CultureInfo.InvariantCulture) + "px";
}
