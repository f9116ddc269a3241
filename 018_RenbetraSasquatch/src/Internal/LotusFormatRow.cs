/*
 * Holds a row's format runs plus an optional copy reference giving source sheet, row and width.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed record LotusFormatRow(
    LotusFormatRun[] Runs,
    (int SourceSheet, int SourceRow, int Width)? Copy);
