// Stand-in for BlazorDatasheet (spreadsheet component): cell formats and conditional formats.
using BlazorDatasheet.Core.Data;

namespace BlazorDatasheet.Core.Formats;

/// <summary>How a cell is drawn; a null member leaves that part as it is.</summary>
public class CellFormat
{
    public string? BackgroundColor { get; set; }
    public string? ForegroundColor { get; set; }
    public string? FontWeight { get; set; }
}

/// <summary>A format computed for each cell of the regions it is applied to.</summary>
public abstract class ConditionalFormatAbstractBase
{
    /// <summary>The format of the cell, or null to leave it unchanged.</summary>
    public abstract CellFormat? CalculateFormat(int row, int col, Sheet sheet);
}
