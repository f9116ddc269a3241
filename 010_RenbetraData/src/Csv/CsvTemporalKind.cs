/*
 * Distinguishes date, date-time and time-of-day temporal kinds.
 */
namespace Renbetra.Data.Csv;

public enum CsvTemporalKind
{
    Date,
    DateTime,
    Time,
}
