/*
 * Point makes '.' the fraction separator and ',' the group separator; Comma swaps them.
 */
namespace Renbetra.Data.Csv;

public enum CsvDecimalStyle
{
    Point,
    Comma,
}
