/*
 * Imports Feather tables into a document. The constructor reads the file schema once and links
 * each owner column to its companion columns: the missing-value, flag or status columns declared
 * in sas, spss, stata or lotus field metadata, or by the generic owner-index key.
 * SelectableColumns reports which fields can be imported. IncludeCompanions extends a selection
 * with companions. MapFields turns a projected schema into document column contracts and an output
 * schema. Batches from GetStream must then pass through NormalizeBatch to match that output
 * schema. ReadCategoriesAsync stores the string levels of dictionary columns as value labels whose
 * notations are the index codes the output carries.
 */
using Apache.Arrow;
using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using Renbetra.Sasquatch;
using System.Globalization;

namespace Renbetra.Data;

/// <summary>
/// Reads a Feather table for document import. The dataset reader is never exposed.
/// </summary>
internal sealed class FeatherDocumentImport
{
    /// <summary>
    /// Metadata key whose value is the owner's position in the file schema, as plain digits;
    /// NumberStyles.None rejects signs and spaces, so "3" names field 3 and "-1" or " 3" is
    /// invalid.
    /// </summary>
    internal const string MissingFor = "renbetra.missing_for";

    private readonly FeatherReader reader;
    private readonly Schema schema;
    private readonly int targetBytes;
    /// <summary>
    /// Owner field index to its companion field indexes, both positions in the full file schema;
    /// each list is in ascending order because the constructor scans fields in order.
    /// </summary>
    private readonly Dictionary<int, List<int>> companions = [];

    internal FeatherDocumentImport(FeatherReader reader, int targetBytes)
    {
        this.reader = reader;
        this.targetBytes = targetBytes;
        schema = reader.GetMetadata().Feather.Schema;
        // Per format, the source_index value of a candidate owner mapped to its field index; -1
        // marks a value held by more than one owner, so any companion pointing at it is rejected.
        Dictionary<(string Format, string Name), int> sources = [];
        string[] prefixes = ["sas", "spss", "stata", "lotus"];
        for (int index = 0; index < schema.FieldsList.Count; index++)
        {
            Field field = schema.GetFieldByIndex(index);
            foreach (string prefix in prefixes)
            {
                // Only fields without the format's relationship key register as owners; a second
                // field with the same (format, source_index) pair makes TryAdd fail and poisons
                // the entry, e.g. two sas fields with source_index "x" leave ("sas","x") at -1.
                if (field.Metadata?.TryGetValue(prefix + ".source_index", out string? sourceName) == true &&
                    !field.Metadata.ContainsKey(RelationshipKey(prefix)) &&
                    !sources.TryAdd((prefix, sourceName), index))
                    sources[(prefix, sourceName)] = -1;
            }
        }
        // Companion index to owner index, kept only for the nesting check after the scan.
        Dictionary<int, int> ownersByCompanion = [];
        for (int index = 0; index < schema.FieldsList.Count; index++)
        {
            Field companion = schema.GetFieldByIndex(index);
            int? owner = null;
            if (companion.Metadata?.TryGetValue(MissingFor, out string? annotation) == true)
            {
                // The parsed index must lie inside the schema; a value equal to the companion's
                // own index passes here but is rejected by the nesting check at the end.
                if (!int.TryParse(annotation, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ||
                    parsed >= schema.FieldsList.Count)
                    throw new InvalidDataException($"Invalid missing-value relationship on '{companion.Name}'.");
                owner = parsed;
            }
            foreach (string prefix in prefixes)
            {
                // Each format whose relationship key is present must resolve to the same owner;
                // owner carries the result of the generic key or an earlier format into the next
                // comparison.
                if (companion.Metadata?.TryGetValue(RelationshipKey(prefix), out string? related) != true)
                    continue;
                // Lotus names the source directly in the relationship value; the other formats
                // look up the companion's own source_index.
                string? sourceName = prefix == "lotus"
                    ? related
                    : companion.Metadata.GetValueOrDefault(prefix + ".source_index");
                // Rejects an unknown or ambiguous source, disagreement with an owner already
                // found, sas or spss values that are not the owner's field name, and stata values
                // that differ from the shared source_index, e.g. stata.source_index "7" with
                // stata.missing_value_for "7".
                if (sourceName is null || !sources.TryGetValue((prefix, sourceName), out int source) || source < 0 ||
                    owner is not null && owner != source || (prefix is "sas" or "spss") && related != schema.GetFieldByIndex(source).Name ||
                    (prefix == "stata" && related != sourceName))
                    throw new InvalidDataException($"Invalid {prefix} companion relationship on '{companion.Name}'.");
                owner = source;
            }
            if (owner is not null)
            {
                ownersByCompanion.Add(index, owner.Value);
                if (!companions.TryGetValue(owner.Value, out List<int>? owned))
                    companions.Add(owner.Value, owned = []);
                owned.Add(index);
            }
        }
        // Forbids chains and self-ownership: any companion that also owns companions, including a
        // field whose owner index is itself, fails here.
        if (ownersByCompanion.Keys.Any(companions.ContainsKey))
            throw new InvalidDataException("A Feather companion column cannot itself own a companion.");
    }

    /// <summary>
    /// Stata and spss share the missing_value_for key; sas and lotus have their own.
    /// </summary>
    private static string RelationshipKey(string prefix) => prefix switch
    {
        "sas" => "sas.missing_flag_for",
        "lotus" => "lotus.status_for",
        _ => prefix + ".missing_value_for"
    };

    /// <summary>Add the companion columns of each selected column; a sorted selection stays sorted.</summary>
    internal int[] IncludeCompanions(int[] selection)
    {
        // Companions are appended after the original selection, in the order their owners appear.
        List<int> ordered = [.. selection];
        foreach (int index in selection)
        {
            if (companions.TryGetValue(index, out List<int>? attached))
                ordered.AddRange(attached.Where(c => !ordered.Contains(c)));
        }
        // A companion already in the selection is not added again, so the result holds no new duplicates.
        if (selection.SequenceEqual(selection.Order()))
            ordered.Sort();
        return [.. ordered];
    }

    /// <summary>
    /// The file's columns as the import offers them: every field, supported when it is a flat type
    /// the document can describe or a dictionary of text.
    /// </summary>
    internal DatasetSourceColumn[] SelectableColumns()
    {
        var columns = new DatasetSourceColumn[schema.FieldsList.Count];
        for (int index = 0; index < columns.Length; index++)
        {
            Field field = schema.GetFieldByIndex(index);
            // The explicit dictionary arm is needed because DocumentType maps dictionaries of
            // non-text values to String, which would otherwise count as supported; all-null
            // columns are accepted because NormalizeBatch turns them into text.
            bool supported = field.DataType switch
            {
                Apache.Arrow.Types.DictionaryType dictionary =>
                    dictionary.ValueType is Apache.Arrow.Types.StringType or Apache.Arrow.Types.LargeStringType &&
                    SasquatchDatasetImporter.GetDataType(dictionary.IndexType) != DataType.None,
                Apache.Arrow.Types.NullType => true,
                _ => DocumentType(field) != DataType.None
            };
            // A reason is attached only to unsupported columns.
            columns[index] = new DatasetSourceColumn(index, field.Name, field.DataType.Name, supported,
                supported ? null : $"Feather columns of type {field.DataType.Name} cannot be imported.");
        }
        return columns;
    }

    /// <summary>
    /// Brings a read batch to the output schema MapFields built: dictionary columns become their
    /// index codes, all-null columns empty text, and zoned timestamps UTC timestamps.
    /// </summary>
    internal static ArrowRecordBatchLease NormalizeBatch(RecordBatch batch, Schema output)
    {
        List<IArrowArray> arrays = new(batch.ColumnCount);
        // Arrays built here rather than borrowed from the batch; the lease disposes them.
        // Dictionary indices and retyped timestamps share the batch's buffers, so the batch itself
        // stays alive until the lease is disposed.
        List<IArrowArray> created = [];
        try
        {
            for (int index = 0; index < batch.ColumnCount; index++)
            {
                IArrowArray array = batch.Column(index);
                Apache.Arrow.Types.IArrowType type = output.GetFieldByIndex(index).DataType;
                if (array is DictionaryArray dictionary)
                {
                    // Keeps only the index codes, matching the index type MapFields puts in the
                    // output schema.
                    array = dictionary.Indices;
                }
                else if (array is NullArray)
                {
                    // An all-null column becomes a text column with batch.Length null entries.
                    StringArray.Builder strings = new();
                    strings.Reserve(batch.Length);
                    for (int row = 0; row < batch.Length; row++) strings.AppendNull();
                    array = strings.Build();
                    created.Add(array);
                }
                else if (array is TimestampArray && !ReferenceEquals(array.Data.DataType, type) &&
                    array.Data.DataType is Apache.Arrow.Types.TimestampType source &&
                    type is Apache.Arrow.Types.TimestampType target && source.Timezone != target.Timezone)
                {
                    // Zoned Arrow timestamps already count from the UTC epoch, so only the type
                    // changes.
                    ArrayData data = array.Data;
                    // The new array reuses the original buffers, offset and null count, so no
                    // values are copied.
                    array = new TimestampArray(new ArrayData(target, data.Length, data.NullCount, data.Offset, data.Buffers));
                }
                arrays.Add(array);
            }
            return new ArrowRecordBatchLease(new RecordBatch(output, arrays, batch.Length), () =>
            {
                foreach (IArrowArray array in created) array.Dispose();
                batch.Dispose();
            });
        }
        catch
        {
            foreach (IArrowArray array in created) array.Dispose();
            batch.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every read uses the byte target given to the constructor along with the caller's column
    /// indexes and row batch size.
    /// </summary>
    private FeatherReadOptions ReadOptions(int[] columns, int batchSize) => new()
    {
        Selection = ColumnSelection.ByIndices(columns),
        BatchSize = batchSize,
        TargetBatchBytes = targetBytes
    };

    internal Schema GetSchema(int[] columns, int batchSize) => reader.GetArrowSchema(ReadOptions(columns, batchSize));

    internal Apache.Arrow.Ipc.IArrowArrayStream GetStream(int[] columns, int batchSize) => reader.GetRecordBatchStream(ReadOptions(columns, batchSize));

    /// <summary>
    /// Serializes the full file schema as the opening schema message of an Arrow IPC stream and
    /// returns it as Base64.
    /// </summary>
    internal string EncodeSchema(int maximumBytes)
    {
        using MemoryStream memory = new();
        using Apache.Arrow.Ipc.ArrowStreamWriter writer = new(memory, schema, leaveOpen: true);
        writer.WriteStart();
        // The budget applies to the raw IPC bytes; the returned Base64 text is about a third
        // longer.
        if (memory.Length > maximumBytes)
            throw new InvalidDataException("The Feather schema exceeds the document metadata budget.");
        // GetBuffer may be larger than the written data, so only memory.Length bytes are encoded.
        return Convert.ToBase64String(memory.GetBuffer(), 0, checked((int)memory.Length));
    }

    private static DataType DocumentType(Field field)
    {
        // A decimal whose scale exceeds its precision is described as text.
        if (field.DataType is Apache.Arrow.Types.Decimal128Type decimalType && decimalType.Scale > decimalType.Precision)
            return DataType.String;
        if (field.DataType is Apache.Arrow.Types.DictionaryType dictionaryType)
        {
            return dictionaryType.ValueType is not (Apache.Arrow.Types.StringType or Apache.Arrow.Types.LargeStringType)
                ? DataType.String
                : SasquatchDatasetImporter.GetDataType(dictionaryType.IndexType);
        }
        // The && binds tighter than ||, so a GuidType is always a UUID, while a 16-byte fixed
        // binary field also needs the arrow.uuid extension name.
        return field.DataType is GuidType || field.DataType is Apache.Arrow.Types.FixedSizeBinaryType
        {
            ByteWidth: 16
        } && field.Metadata?.GetValueOrDefault("ARROW:extension:name") == "arrow.uuid"
            ? DataType.Uuid
            : SasquatchDatasetImporter.GetDataType(field.DataType);
    }

    /// <summary>Create document column contracts in projected output order and build the projected schema.</summary>
    internal Schema MapFields(int[] selected, Schema projected, DataFrameEntity frame, Func<string, string> nameFor, string language)
    {
        List<Field> fields = new(selected.Length);
        // Output positions equal positions in selected, so projected must list the selected fields
        // in the same order.
        Dictionary<int, int> outputByOriginal = new(selected.Length);
        DataFrameDescription metadata = reader.GetMetadata();
        for (int index = 0; index < selected.Length; index++)
        {
            int original = selected[index];
            int output = fields.Count;
            outputByOriginal.Add(original, output);
            Field projectedField = projected.GetFieldByIndex(output);
            // Mirrors NormalizeBatch: null becomes text, dictionaries their index type, and any
            // non-empty time zone becomes "UTC" while naive timestamps stay naive.
            Apache.Arrow.Types.IArrowType type = projectedField.DataType switch
            {
                Apache.Arrow.Types.NullType => Apache.Arrow.Types.StringType.Default,
                Apache.Arrow.Types.DictionaryType dictionary => dictionary.IndexType,
                Apache.Arrow.Types.TimestampType timestamp => new Apache.Arrow.Types.TimestampType(
                    timestamp.Unit,
                    string.IsNullOrEmpty(timestamp.Timezone) ? null : "UTC"),
                _ => projectedField.DataType
            };
            string name = nameFor(projectedField.Name);
            DataColumn column = new(name)
            {
                Index = output,
                OriginalIndex = original,
                OriginalName = projectedField.Name,
                DataType = DocumentType(projectedField),
                Nullable = projectedField.IsNullable,
                Label = metadata.Columns[original].Label is { } label ? new Dictionary<string, string> { [language] = label } : null,
            };
            if (type is Apache.Arrow.Types.Decimal128Type decimalType)
            {
                column.DecimalPrecision = decimalType.Precision;
                column.DecimalScale = decimalType.Scale;
            }
            // Ordered dictionaries are ordinal and unordered ones nominal.
            if (projectedField.DataType is Apache.Arrow.Types.DictionaryType)
                column.LevelOfMeasurement = ((Apache.Arrow.Types.DictionaryType)projectedField.DataType).Ordered
                    ? LevelOfMeasurement.Ordinal
                    : LevelOfMeasurement.Nominal;
            frame.Columns.Add(column);
            fields.Add(new Field(name, type, projectedField.IsNullable, projectedField.Metadata));
        }
        // Links are made only for selected owners; lotus status columns stay ordinary columns and
        // are not marked as missing-value flags.
        foreach ((int owner, List<int> attached) in companions)
        {
            if (!outputByOriginal.TryGetValue(owner, out int output))
                continue;
            DataColumn ownerColumn = frame.Columns[output];
            foreach (int originalCompanion in attached.Where(
                i => schema.GetFieldByIndex(i).Metadata?.ContainsKey("lotus.status_for") != true))
            {
                // Every other companion of a selected owner must also be selected, as
                // IncludeCompanions ensures; otherwise this lookup throws KeyNotFoundException.
                DataColumn companionColumn = frame.Columns[outputByOriginal[originalCompanion]];
                companionColumn.IsFlaggedMissingValues = true;
                ownerColumn.MissingValuesColumnIndexes ??= [];
                ownerColumn.MissingValuesColumnIndexes.Add(companionColumn.Index);
                ownerColumn.MissingValuesColumnNames ??= [];
                ownerColumn.MissingValuesColumnNames.Add(companionColumn.Name);
            }
        }
        // The output schema keeps the projected schema's metadata.
        return new Schema(fields, projected.Metadata);
    }

    /// <summary>
    /// Record the category levels of each dictionary column, read from the first record batch, as value labels.
    /// </summary>
    internal async Task ReadCategoriesAsync(DataFrameEntity frame, string language, int maximumBytes, CancellationToken token)
    {
        // String dictionary columns are picked by their type in the file schema, matching the index
        // codes written by MapFields.
        DataColumn[] categories = [.. frame.Columns.Where(c => schema.GetFieldByIndex(c.OriginalIndex).DataType is Apache.Arrow.Types.DictionaryType
        {
            ValueType: Apache.Arrow.Types.StringType or Apache.Arrow.Types.LargeStringType
        })];
        // Without text dictionary columns no stream is opened.
        if (categories.Length == 0)
            return;
        using Apache.Arrow.Ipc.IArrowArrayStream stream = GetStream([.. categories.Select(c => c.OriginalIndex)], 1);
        using RecordBatch? batch = await stream.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
        // The budget counts across all columns, 128 bytes per level plus two per character: levels
        // "a", "bb" and null cost 130 + 132 + 128 = 390.
        long estimated = 0;
        for (int i = 0; i < categories.Length; i++)
        {
            DataColumn category = categories[i];
            ValueLabels labels = new(category.DataType) { Name = category.Name };
            Apache.Arrow.IArrowArray? dictionary = (batch?.Column(i) as DictionaryArray)?.Dictionary;
            for (int position = 0; position < (dictionary?.Length ?? 0); position++)
            {
                token.ThrowIfCancellationRequested();
                string? text = dictionary!.IsNull(position) ? null : dictionary is StringArray narrow ? narrow.GetString(position) : ((LargeStringArray)dictionary).GetString(position);
                estimated += 128L + ((text?.Length ?? 0) * 2L);
                if (estimated > maximumBytes)
                    throw new InvalidDataException("Feather category levels exceed the document metadata budget.");
                labels.Values.Add(new ValueLabel(category.DataType)
                {
                    Notation = position.ToString(CultureInfo.InvariantCulture),
                    Label = text is null ? null : new Dictionary<string, string> { [language] = text }
                });
            }
            frame.ValueLabels.Add(labels);
            // Links the column to its label set after the set is added to the frame.
            category.ValueLabelsIdentifier = labels.Uuid;
        }
    }
}
