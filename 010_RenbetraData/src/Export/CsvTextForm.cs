/*
 * Lists exported value text forms: null, boolean, sized integers, floating, decimal, string,
 * Base64, temporal.
 */
namespace Renbetra.Data.Export;

public enum CsvTextForm
{
    Null,
    Boolean,
    Int8,
    Int16,
    Int32,
    Int64,
    UInt8,
    UInt16,
    UInt32,
    UInt64,
    Float,
    Double,
    Decimal,
    String,
    Base64,
    Date,
    DateTime,
    Time,
    Duration,
}
