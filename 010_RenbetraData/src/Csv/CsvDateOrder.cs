/*
 * Lists the date-field orders: none, month first, or day first.
 */
namespace Renbetra.Data.Csv;

public enum CsvDateOrder
{
    None,
    MonthFirst,
    DayFirst,
}
