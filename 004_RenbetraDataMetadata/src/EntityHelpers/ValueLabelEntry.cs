using CsvHelper;
using CsvHelper.Configuration.Attributes;
using System.Text.Json;

namespace Renbetra.Data.Metadata.EntityHelpers;

/// <summary>
/// A value label entry read from a value label file, primarily used for opening a CSV file
/// </summary>
/// <param name="Notation">
/// The notation or other the value for a given value column. There are no limits on where this comes from like file name, database field, etc.
/// </param>
/// <param name="Label">
/// The label for a given value in a value column. There are no limits on where this comes from like file name, database field, etc. 
/// </param>
public sealed record ValueLabelEntry([property: Name("Notation")] string? Notation, [property: Name("Label")] string? Label);
