/*
 * Gives a faint blue background to each cell that a caller-supplied predicate, called with row
 * then column, reports as still loading.
 */
using BlazorDatasheet.Core.Data;
using BlazorDatasheet.Core.Formats;

namespace ZentaNex.Blazor.Datasheet;

public class LoadingCellConditionalFormat : ConditionalFormatAbstractBase
{
    private readonly Func<int, int, bool> _isLoading;

    public LoadingCellConditionalFormat(Func<int, int, bool> isLoading)
    {
        _isLoading = isLoading;
    }

    public override CellFormat? CalculateFormat(int row, int col, Sheet sheet)
    {
        // Cells that are not loading get null, so this rule contributes no format to them.
        return _isLoading(row, col)
            ? new CellFormat
            {
                BackgroundColor = "rgba(120, 160, 255, 0.10)"
            }
            : null;
    }
}
