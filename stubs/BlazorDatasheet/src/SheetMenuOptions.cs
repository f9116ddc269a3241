// Stand-in for BlazorDatasheet (spreadsheet component): which menu entries a Datasheet offers.
// The stand-in grid has no menus, so these are kept and not acted on.
namespace BlazorDatasheet.Menu;

public class SheetMenuOptions
{
    public bool ContextMenuEnabled { get; set; } = true;
    public bool HeaderMenuEnabled { get; set; } = true;
    public bool AlignmentEnabled { get; set; } = true;
    public bool ClearEnabled { get; set; } = true;
    public bool DeleteColsEnabled { get; set; } = true;
    public bool DeleteRowsEnabled { get; set; } = true;
    public bool InsertColsEnabled { get; set; } = true;
    public bool InsertRowsEnabled { get; set; } = true;
    public bool HideColsEnabled { get; set; } = true;
    public bool HideRowsEnabled { get; set; } = true;
    public bool FilterColumnEnabled { get; set; } = true;
    public bool MergeEnabled { get; set; } = true;
    public bool SortRangeEnabled { get; set; } = true;
}
