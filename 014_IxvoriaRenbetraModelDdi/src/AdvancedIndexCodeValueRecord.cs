namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Represents a row in the AdvancedIndexCodeValue SQLite table.
/// </summary>
public readonly record struct AdvancedIndexCodeValueRecord(
    long RowId,
    string Name,
    int Position,
    string CodeValue,
    string? CodelistId,
    string CodelistVersionlessId);
