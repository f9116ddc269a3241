using Renbetra.Catalog.Domain;

namespace Renbetra.Data;

/// <summary>
/// One way a source column can be imported, as the import review screen shows it: the kind, what
/// it would be stored as, its value labels, and how many values would not survive.
/// </summary>
public sealed record CsvKindPreview(
    CsvColumnKind Kind,
    string Title,
    string Summary,
    DataType StorageType,
    LevelOfMeasurement? Level,
    bool IsIdentifier,
    IReadOnlyList<CsvLabelPreview>? Labels,
    int UnparsableCount,
    IReadOnlyList<string> Warnings);

/// <summary>A code and label inferred for a coded column, with the number of rows carrying it.</summary>
public sealed record CsvLabelPreview(int Code, string Label, long RowCount);

/// <summary>One of a column's most frequent values and how often it occurs.</summary>
public sealed record CsvValueCount(string Value, long Count);
