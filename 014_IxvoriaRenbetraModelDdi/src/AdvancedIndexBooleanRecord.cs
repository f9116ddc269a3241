namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Represents a row in the AdvancedIndexBoolean SQLite table.
/// </summary>
public readonly record struct AdvancedIndexBooleanRecord(
    long RowId,
    string Name,
    int Position,
    bool BoolValue);
