namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Represents a row in the AdvancedIndexMultiString or AdvancedIndexMultiText SQLite table.
/// </summary>
public readonly record struct AdvancedIndexMultilingualRecord(
    long RowId,
    string Name,
    int Position,
    string StringValue,
    string Culture);
