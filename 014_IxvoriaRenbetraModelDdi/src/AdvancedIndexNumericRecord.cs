namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Represents a row in the AdvancedIndexNumeric SQLite table.
/// </summary>
public readonly record struct AdvancedIndexNumericRecord(
    long RowId,
    string Name,
    int Position,
    decimal NumericValue);
