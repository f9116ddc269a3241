namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Represents a row in the AdvancedIndexLocator SQLite table.
/// </summary>
public readonly record struct AdvancedIndexLocatorRecord(
    long RowId,
    string Name,
    int Position,
    string IdValue);
