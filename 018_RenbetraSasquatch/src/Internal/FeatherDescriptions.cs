/*
 * Converts between an Arrow schema's key/value metadata and DataFrameDescription objects for
 * Feather files. Describe reads reserved dataset and column keys when a file is opened, recording
 * unparsable numbers as diagnostics instead of failing. ValidateExport checks that every name,
 * metadata string, extension declaration and time zone encodes as strict UTF-8 before writing.
 * Export maps each schema field to a described column, by reference, source index or name, and
 * merges the description back into field metadata, throwing on ambiguity or conflicting values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

static class FeatherDescriptions {
	/// <summary>
	/// Passing true as the second argument makes GetByteCount throw on text that cannot be encoded,
	/// such as a lone surrogate, so counting bytes serves as a validity check.
	/// </summary>
	static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
	const string Name = "sasquatch.dataset.name";
	const string Label = "sasquatch.dataset.label";
	const string ColumnLabel = "sasquatch.column.label";
	const string Format = "sasquatch.column.format";
	const string Width = "sasquatch.column.format_width";
	const string Decimals = "sasquatch.column.format_decimals";
	const string Informat = "sasquatch.column.informat";

	/// <summary>
	/// headerDiagnostics is copied, so later additions never change the caller's array; the
	/// result's diagnostics stay null when none arise.
	/// </summary>
	internal static DataFrameDescription Describe(Apache.Arrow.Schema schema, long rows, FeatherRecordBatchMetadata[] batches, long schemaOffset, FeatherDiagnostic[]? headerDiagnostics) {
		var diagnostics = headerDiagnostics is null ? null : headerDiagnostics.ToList();
		var columns = new DataFrameColumnDescription[schema.FieldsList.Count];
		for (var i = 0; i < columns.Length; i++) {
			var field = schema.GetFieldByIndex(i); var metadata = field.Metadata;
			// NumberStyles.None accepts digits only, so "12" gives 12 while "-1", "+3" or " 12"
			// add an InvalidColumnMetadata diagnostic and yield null. An absent key yields null
			// with no diagnostic.
			int? ParseInt(string key) { if (metadata?.TryGetValue(key, out var raw) != true) return null; if (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) return value; (diagnostics ??= new List<FeatherDiagnostic>()).Add(new FeatherDiagnostic("InvalidColumnMetadata", schemaOffset, $"Field {i} has an invalid '{key}'. The original field metadata retains the declaration.")); return null; }
			columns[i] = new DataFrameColumnDescription(i, field, metadata?.GetValueOrDefault(ColumnLabel), metadata?.GetValueOrDefault(Format), ParseInt(Width), ParseInt(Decimals), metadata?.GetValueOrDefault(Informat));
		}
		var feather = new FeatherFileMetadata(schema, rows, batches, diagnostics?.ToArray());
		return new DataFrameDescription(schema.Metadata?.GetValueOrDefault(Name), schema.Metadata?.GetValueOrDefault(Label), columns, feather);
	}

	internal static void ValidateExport(Apache.Arrow.Schema schema) {
		ValidateText(schema.Metadata);
		foreach (var field in schema.FieldsList) {
			ValidateField(field);
			// Only width and decimals are numeric keys, and they use the same digits-only rule
			// that Describe applies on reading.
			void CheckNumber(string key) { if (field.Metadata?.TryGetValue(key, out var raw) == true && !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out _)) throw new ArgumentException($"Invalid Feather metadata key '{key}' on field '{field.Name}'."); }
			CheckNumber(Width); CheckNumber(Decimals);
		}
	}

	static void ValidateField(Field field) {
		StrictUtf8.GetByteCount(field.Name); ValidateText(field.Metadata);
		// Dictionary-encoded fields are checked through their value type, and extension types
		// through their storage type.
		var type = field.DataType is DictionaryType d ? d.ValueType : field.DataType;
		if (type is ExtensionType extension) {
			StrictUtf8.GetByteCount(extension.Name); StrictUtf8.GetByteCount(extension.ExtensionMetadata ?? "");
			// Explicit extension keys in field metadata may repeat the extension type's own name
			// and metadata but must not contradict them.
			if (field.Metadata?.TryGetValue("ARROW:extension:name", out var en) == true && en != extension.Name || field.Metadata?.TryGetValue("ARROW:extension:metadata", out var em) == true && em != (extension.ExtensionMetadata ?? "")) throw new ArgumentException("Conflicting Arrow extension declaration on Feather field '" + field.Name + "'.");
			type = extension.StorageType;
		}
		if (type is TimestampType timestamp && timestamp.Timezone is not null) StrictUtf8.GetByteCount(timestamp.Timezone);
		// Recursion reaches struct, list and other nested children, so deeply nested names and
		// metadata are checked as well.
		if (type is NestedType nested) foreach (var child in nested.Fields) ValidateField(child);
	}
	static void ValidateText(IReadOnlyDictionary<string, string>? text) {
		if (text is null) return;
		foreach (var (key, value) in text) { StrictUtf8.GetByteCount(key); StrictUtf8.GetByteCount(value); }
	}
	internal static Apache.Arrow.Schema Export(Apache.Arrow.Schema schema, DataFrameDescription? description) {
		// Without a description the schema is returned as the same instance, untouched.
		if (description is null) return schema;
		var schemaMetadata = schema.Metadata is null ? new Dictionary<string, string>() : new Dictionary<string, string>(schema.Metadata);
		Add(schemaMetadata, Name, description.Name); Add(schemaMetadata, Label, description.Label);
		var byName = new Dictionary<string, DataFrameColumnDescription?>(StringComparer.Ordinal); var byIndex = new Dictionary<int, DataFrameColumnDescription?>(); var fieldsByReference = new Dictionary<Field, DataFrameColumnDescription>(ReferenceEqualityComparer.Instance);
		// A duplicate name or source index is stored as null, marking that key as ambiguous
		// instead of choosing one of the columns.
		foreach (var column in description.Columns) { if (!byName.TryAdd(column.Name, column)) byName[column.Name] = null; if (!byIndex.TryAdd(column.SourceIndex, column)) byIndex[column.SourceIndex] = null; if (column.Feather is not null) fieldsByReference.Add(column.Feather, column); }
		// The prefix selects which "<prefix>.source_index" field key is trusted; for example, a
		// SasXport source looks for "sas.source_index".
		var fields = new Field[schema.FieldsList.Count]; var formatPrefix = description.SourceFormat is DataFrameSourceFormat.Sas7bdat or DataFrameSourceFormat.SasXport ? "sas" : description.SourceFormat is DataFrameSourceFormat.SpssSav or DataFrameSourceFormat.SpssZsav or DataFrameSourceFormat.SpssPor ? "spss" : description.SourceFormat == DataFrameSourceFormat.StataDta ? "stata" : description.SourceFormat == DataFrameSourceFormat.Lotus ? "lotus" : description.SourceFormat is DataFrameSourceFormat.Rds or DataFrameSourceFormat.RData ? "r" : null;
		for (var i = 0; i < fields.Length; i++) { var field = schema.GetFieldByIndex(i);
			// When the description did not come from a Feather file, companion fields for missing
			// values and Lotus status fields carry no description and are passed through.
			if (description.Feather is null && (WriterMissingBindings.IsCompanion(field) || field.Metadata?.ContainsKey("lotus.status_for") == true)) { fields[i] = field; continue; }
			// A field that is the very object the description was read from is kept unchanged.
			if (fieldsByReference.TryGetValue(field, out var selected)) { fields[i] = field; continue; }
			// A source index must parse, map to exactly one column and name the same field; an
			// ambiguous index finds null, fails the name check and throws. Otherwise an ambiguous
			// name is allowed only when the described Feather schema holds a matching field under
			// that name.
			if (formatPrefix is not null && field.Metadata?.TryGetValue(formatPrefix + ".source_index", out var raw) == true) { if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var ix) || !byIndex.TryGetValue(ix, out selected) || selected?.Name != field.Name) throw new ArgumentException("Conflicting source index on Feather export field '" + field.Name + "'."); }
			else if (!byName.TryGetValue(field.Name, out selected) || selected is null) { if (description.Feather is not null && byName.ContainsKey(field.Name) && description.Feather.Schema.FieldsLookup[field.Name].Any(candidate => WriterSchemaValidation.SameField(candidate, field, true))) { fields[i] = field; continue; } throw new ArgumentException("Missing or ambiguous description for Feather export field '" + field.Name + "'."); }
			var metadata = field.Metadata is null ? new Dictionary<string, string>() : new Dictionary<string, string>(field.Metadata);
			Add(metadata, ColumnLabel, selected.Label); Add(metadata, Format, selected.Format); Add(metadata, Width, selected.FormatWidth?.ToString(CultureInfo.InvariantCulture)); Add(metadata, Decimals, selected.FormatDecimals?.ToString(CultureInfo.InvariantCulture)); Add(metadata, Informat, selected.Informat);
			// A new Field is created because merged metadata cannot be set on the existing field;
			// name, type and nullability are kept.
			fields[i] = new Field(field.Name, field.DataType, field.IsNullable, metadata);
		}
		return new(fields, schemaMetadata);
	}
	/// <summary>
	/// A null value writes nothing, and an existing identical value is accepted, so exporting the
	/// same description twice is harmless.
	/// </summary>
	static void Add(Dictionary<string, string> metadata, string key, string? value) { if (value is not null && !metadata.TryAdd(key, value) && metadata[key] != value) throw new ArgumentException("Conflicting reserved Feather metadata key '" + key + "'."); }
}
