/*
 * Greys out and thins the font of each cell that a caller-supplied predicate, called with row then
 * column, reports as holding a missing value.
 */
using BlazorDatasheet.Core.Data;
using BlazorDatasheet.Core.Formats;

namespace ZentaNex.Blazor.Datasheet;

public class MissingValueConditionalFormat : ConditionalFormatAbstractBase
{
    private readonly Func<int, int, bool> _isMissing;

    public MissingValueConditionalFormat(Func<int, int, bool> isMissing)
    {
        _isMissing = isMissing;
    }

    public override CellFormat? CalculateFormat(int row, int col, Sheet sheet)
    {
        // A new format is built per matching cell; non-matching cells get null, so this rule adds
        // nothing to them.
        return _isMissing(row, col)
            ? new CellFormat
            {
                ForegroundColor = "#888888",
                FontWeight = "200"
            }
            : null;
    }
}
