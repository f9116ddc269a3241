namespace Renbetra.Data;

/// <summary>
/// The type used to interpret a CSV column.
/// </summary>
public enum CsvColumnKind
{
  /// <summary>Detect the column type from the values.</summary>
  Auto,
  /// <summary>Read the column as text.</summary>
  Text,
  /// <summary>Read the column as integers.</summary>
  Integer,
  /// <summary>Read the column as decimal numbers.</summary>
  Number,
  /// <summary>Read the column as dates.</summary>
  Date,
  /// <summary>Read the column as true/false values.</summary>
  Boolean,
  /// <summary>Read the column as a category.</summary>
  Categorical,
  /// <summary>Read the column as identifiers.</summary>
  Identifier
}
