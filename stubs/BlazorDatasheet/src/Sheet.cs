// Stand-in for BlazorDatasheet (spreadsheet component): the sheet a Datasheet shows. It holds the
// cell values that are set (empty cells hold nothing), the headings, a fixed row height and column
// width, the conditional formats, and the batch and history-pause switches the callers use.
using BlazorDatasheet.Core.Formats;
using BlazorDatasheet.DataStructures.Geometry;
using BlazorDatasheet.Formula.Core;

namespace BlazorDatasheet.Core.Data;

public class Sheet
{
    // Nothing is redrawn by the sheet itself (the Datasheet redraws when asked), so a batch only
    // nests.
    private int batchDepth;

    public Sheet(int numRows, int numCols)
    {
        NumRows = Math.Max(0, numRows);
        NumCols = Math.Max(0, numCols);
        Cells = new CellStore(this);
        Rows = new RowInfoStore();
        Columns = new ColumnInfoStore();
        Commands = new CommandManager();
        ConditionalFormats = new ConditionalFormatManager();
    }

    public int NumRows { get; }

    public int NumCols { get; }

    public CellStore Cells { get; }

    public RowInfoStore Rows { get; }

    public ColumnInfoStore Columns { get; }

    public CommandManager Commands { get; }

    public ConditionalFormatManager ConditionalFormats { get; }

    public void BatchUpdates() => batchDepth++;

    public void EndBatchUpdates() => batchDepth = Math.Max(0, batchDepth - 1);
}

public class CellStore
{
    private readonly Sheet sheet;
    private readonly Dictionary<(int Row, int Col), CellValue> values = new();

    internal CellStore(Sheet sheet)
    {
        this.sheet = sheet;
    }

    public void SetValue(int row, int col, CellValue value)
    {
        if (row < 0 || col < 0 || row >= sheet.NumRows || col >= sheet.NumCols)
            return;
        lock (values)
        {
            if (value is null || value.IsEmpty)
                values.Remove((row, col));
            else
                values[(row, col)] = value;
        }
    }

    /// <summary>Sets every cell of the region to the value; null clears them.</summary>
    public void SetValues(IRegion region, CellValue value)
    {
        var top = Math.Max(0, region.Top);
        var bottom = Math.Min(sheet.NumRows - 1, region.Bottom);
        var left = Math.Max(0, region.Left);
        var right = Math.Min(sheet.NumCols - 1, region.Right);
        if (top > bottom || left > right)
            return;

        lock (values)
        {
            if (value is null || value.IsEmpty)
            {
                foreach (var key in values.Keys.Where(k => k.Row >= top && k.Row <= bottom && k.Col >= left && k.Col <= right).ToList())
                    values.Remove(key);
                return;
            }
        }

        for (var row = top; row <= bottom; row++)
            for (var col = left; col <= right; col++)
                SetValue(row, col, value);
    }

    /// <summary>Sets the rows of values, the first at (row, col).</summary>
    public void SetValues(int row, int col, CellValue[][] values)
    {
        for (var r = 0; r < values.Length; r++)
        {
            var rowValues = values[r];
            if (rowValues is null)
                continue;
            for (var c = 0; c < rowValues.Length; c++)
                SetValue(row + r, col + c, rowValues[c]);
        }
    }

    internal CellValue GetValue(int row, int col)
    {
        lock (values)
        {
            return values.TryGetValue((row, col), out var value) ? value : CellValue.Empty;
        }
    }

    /// <summary>The positions that hold a value.</summary>
    internal List<(int Row, int Col)> GetNonEmptyPositions()
    {
        lock (values)
        {
            return values.Keys.ToList();
        }
    }
}

public class RowInfoStore
{
    internal const double DefaultHeight = 24;

    /// <summary>The width of the row headings, in pixels.</summary>
    public double HeadingWidth { get; } = 60;

    /// <summary>The row at a distance (pixels) below the top of the first row.</summary>
    public int GetRowIndex(double yPosition) => (int)Math.Floor(yPosition / DefaultHeight);
}

public class ColumnInfoStore
{
    internal const double DefaultWidth = 120;
    private readonly Dictionary<int, string> headings = new();

    /// <summary>The height of the column headings, in pixels.</summary>
    public double HeadingHeight { get; } = 24;

    /// <summary>Gives the columns from start to end (inclusive) the heading.</summary>
    public void SetHeadings(int colStart, int colEnd, string heading)
    {
        for (var col = colStart; col <= colEnd; col++)
            headings[col] = heading;
    }

    /// <summary>The column at a distance (pixels) right of the left of the first column.</summary>
    public int GetColumnIndex(double xPosition) => (int)Math.Floor(xPosition / DefaultWidth);

    /// <summary>The heading set for the column, else its letters (A, B, ..., AA, ...).</summary>
    internal string GetHeading(int col)
    {
        if (headings.TryGetValue(col, out var heading))
            return heading;
        var letters = string.Empty;
        for (var n = col + 1; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }
}

/// <summary>The sheet's edit history switch: while paused, edits are not kept for undo.</summary>
public class CommandManager
{
    private int pauseDepth;

    public void PauseHistory() => pauseDepth++;

    public void ResumeHistory() => pauseDepth = Math.Max(0, pauseDepth - 1);
}

public class ConditionalFormatManager
{
    private readonly List<(IRegion Region, ConditionalFormatAbstractBase Format)> formats = new();

    public void Apply(IRegion region, ConditionalFormatAbstractBase format)
    {
        formats.Add((region, format));
    }

    /// <summary>The cell's format from every conditional format over it, later ones winning.</summary>
    internal CellFormat? GetFormat(int row, int col, Sheet sheet)
    {
        CellFormat? merged = null;
        foreach (var (region, format) in formats)
        {
            if (!region.Contains(row, col) || format.CalculateFormat(row, col, sheet) is not { } cellFormat)
                continue;
            merged ??= new CellFormat();
            merged.BackgroundColor = cellFormat.BackgroundColor ?? merged.BackgroundColor;
            merged.ForegroundColor = cellFormat.ForegroundColor ?? merged.ForegroundColor;
            merged.FontWeight = cellFormat.FontWeight ?? merged.FontWeight;
        }
        return merged;
    }
}
