using System;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Represents a row in the AdvancedIndexTimestamp SQLite table.
/// </summary>
public readonly record struct AdvancedIndexTimestampRecord(
    long RowId,
    string Name,
    int Position,
    DateTime Timestamp);
