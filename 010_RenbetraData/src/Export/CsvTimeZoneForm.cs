/*
 * Lists time-zone forms for exported values: none, UTC, or named.
 */
namespace Renbetra.Data.Export;

public enum CsvTimeZoneForm
{
    None,
    Utc,
    Named,
}
