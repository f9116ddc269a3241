/*
 * Rebuilds the Arrow schema that a Feather export should carry from stored Parquet data and
 * catalog metadata, then reshapes each stored batch to fit that schema. The
 * FeatherExportProjection constructor works out the target schema and builds the category level
 * arrays once. It reads an optional base64 Arrow schema from provenance evidence, strips keys it
 * owns, rewrites per-column annotations and missing-value links, and builds the level arrays from
 * value-label tables. Project is then called per batch supplied by ParquetArrowBatchSource,
 * slicing those shared level arrays, so the projection must outlive every batch it produced before
 * being disposed. MissingReasonText turns missing-reason diagnostic codes into explanatory
 * sentences for the chosen export target.
 */
namespace Renbetra.Data.Export;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Apache.Arrow;
using Apache.Arrow.Arrays;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.Model;

/// <summary>Projects stored Arrow data onto the original Feather schema, with language-specific labels.</summary>
internal sealed class FeatherExportProjection : IDisposable
    {
        /// <summary>
        /// Schema of the data as read back from Parquet, addressed by position both here and in
        /// Project.
        /// </summary>
        readonly Schema stored;
        /// <summary>
        /// Category level arrays keyed by column index; the projection owns them and releases them
        /// in Dispose, while projected batches only hold shared slices.
        /// </summary>
        readonly Dictionary<int, IArrowArray> dictionaries = [];
        internal Schema Schema { get; }
        /// <summary>
        /// Non-fatal problems found while building the schema; the constructor records them instead
        /// of throwing.
        /// </summary>
        internal List<DatasetExportDiagnostic> Diagnostics { get; } = [];

        /// <summary>
        /// When the evidence has a string FeatherSchema property, it is decoded from base64 as an
        /// Arrow IPC stream and only its schema is kept as the original schema.
        /// </summary>
        internal FeatherExportProjection(
            Schema stored,
            DataFrameEntity frame,
            DatasetExportSettings settings,
            JsonElement? evidence,
            CancellationToken token)
        {
            this.stored = stored;
            Schema? original = null;
            if (evidence is JsonElement provenance &&
                provenance.TryGetProperty("FeatherSchema", out JsonElement schema) &&
                schema.ValueKind == JsonValueKind.String)
            {
                using var bytes = new MemoryStream(schema.GetBytesFromBase64());
                using var reader = new ArrowStreamReader(bytes);
                original = reader.Schema;
            }
            // The metadata is copied so the removals below never alter the source schema's own
            // dictionary.
            Schema source = original ?? stored;
            var metadata = source.Metadata is null
                ? []
                : new Dictionary<string, string>(source.Metadata);
            // The keys are materialised with ToArray first, because removing entries while
            // enumerating the dictionary's live key collection would throw.
            foreach (string key in metadata.Keys.Where(static key =>
                key == "ARROW:schema" || key == "datadoc_zstd_b64" || RenbetraParquetMetadata.OwnsKey(key)).ToArray())
                metadata.Remove(key);
            metadata.Remove("sasquatch.dataset.name");
            metadata.Remove("sasquatch.dataset.label");
            // Pandas metadata is kept only when the source field names match the frame's column
            // names in the same order; a renamed, dropped or reordered column removes it, and the
            // diagnostic is added only if the key was actually present.
            if (!source.FieldsList.Select(static f => f.Name).SequenceEqual(frame.Columns.Select(static c => c.Name)) &&
                metadata.Remove("pandas"))
                Diagnostics.Add(new DatasetExportDiagnostic("PandasMetadataOmitted",
                    "The pandas schema refers to an earlier set of columns and was omitted.", false));
            // Maps each flag column index to the single column whose missing reasons it holds. A
            // target out of range, pointing at its owner, or claimed twice throws; for example,
            // columns 2 and 3 both listing 5 fail on the second TryAdd.
            var missingReasonFlags = new Dictionary<int, DataColumn>();
            foreach (var owner in frame.Columns)
                foreach (int target in owner.MissingValuesColumnIndexes ??
                    [])
                    if (target < 0 || target >= frame.Columns.Count || target == owner.Index ||
                        !missingReasonFlags.TryAdd(target, owner))
                        throw new InvalidDataException($"Invalid missing-value relationship on '{owner.Name}'.");
            // ToDictionary throws if two value-label tables share a Uuid.
            Dictionary<Guid, ValueLabels> labels = frame.ValueLabels.ToDictionary(static table => table.Uuid);
            // One budget is shared by reference across all dictionary columns, so level text from
            // earlier columns reduces what later ones may use.
            long remainingBytes = settings.MaximumMetadataBytes;
            var fields = new List<Field>(frame.Columns.Count);
            // If any step fails, Dispose releases the level arrays already built before the
            // exception propagates.
            try
            {
                foreach (DataColumn column in frame.Columns)
                {
                    token.ThrowIfCancellationRequested();
                    // The stored field is checked against the catalog column, while annotations
                    // and types come from the original field when the column's original position
                    // is known.
                    Field storedField = stored.GetFieldByIndex(column.Index);
                    ArrowParquet.ValidateReadType(storedField, column);
                    Field originalField = provenArrowField(column);
                    IArrowType arrowType = originalField.DataType;
                    var fieldMetadata = originalField.Metadata is null
                        ? [] : new Dictionary<string, string>(originalField.Metadata);
                    // UUID columns always become 16-byte fixed binary tagged with the arrow.uuid
                    // extension name, whatever the original field declared.
                    if (column.DataType == DataType.Uuid)
                    {
                        arrowType = new FixedSizeBinaryType(16);
                        fieldMetadata["ARROW:extension:name"] = "arrow.uuid";
                    }
                    // The old label is removed first so that a label from the original file does
                    // not survive when the chosen language yields none.
                    fieldMetadata.Remove("sasquatch.column.label");
                    if (SasquatchExportSession.Label(column.Label, settings.Language) is { } label) fieldMetadata["sasquatch.column.label"] = label;
                    // SetAnnotation skips null settings, so a format annotation already present in
                    // the original metadata stays unless the export settings supply a value.
                    if (settings.Columns.TryGetValue(column.Index, out var exportColumn)) { SetAnnotation(fieldMetadata, "sasquatch.column.format", exportColumn.Format); SetAnnotation(fieldMetadata, "sasquatch.column.format_width", exportColumn.FormatWidth?.ToString(CultureInfo.InvariantCulture)); SetAnnotation(fieldMetadata, "sasquatch.column.format_decimals", exportColumn.FormatDecimals?.ToString(CultureInfo.InvariantCulture)); SetAnnotation(fieldMetadata, "sasquatch.column.informat", exportColumn.Informat); }
                    fieldMetadata.Remove("renbetra.missing_for");
                    DataColumn? missingReasonOwner = missingReasonFlags.GetValueOrDefault(column.Index);
                    if (missingReasonOwner is not null)
                        fieldMetadata["renbetra.missing_for"] = missingReasonOwner.Index.ToString(CultureInfo.InvariantCulture);
                    // Only links the original file already declared are rewritten. SAS uses a
                    // missing_flag_for key, SPSS and Stata a missing_value_for key. If the owning
                    // column's original field has a source index, both keys are refreshed, Stata
                    // storing that index and the others the owner's name; otherwise both keys are
                    // dropped.
                    foreach (string prefix in new[] { "sas", "spss", "stata" })
                    {
                        string flagKey = prefix + (prefix == "sas"
                            ? ".missing_flag_for" : ".missing_value_for");
                        if (!fieldMetadata.ContainsKey(flagKey)) continue;
                        string sourceIndexKey = prefix + ".source_index";
                        string? sourceCode = missingReasonOwner is null
                            ? null
                            : provenArrowField(missingReasonOwner).Metadata?.GetValueOrDefault(sourceIndexKey);
                        if (sourceCode is not null)
                        {
                            fieldMetadata[sourceIndexKey] = sourceCode;
                            fieldMetadata[flagKey] = prefix == "stata"
                                ? sourceCode : missingReasonOwner!.Name;
                        }
                        else
                        {
                            fieldMetadata.Remove(flagKey);
                            fieldMetadata.Remove(sourceIndexKey);
                        }
                    }
                    // A missing label table, invalid level codes or an exceeded budget does not
                    // abort the export: the column falls back to its stored type and a diagnostic
                    // is recorded.
                    if (originalField.DataType is DictionaryType dictionaryType)
                    {
                        try
                        {
                            ValueLabels labelTable = column.ValueLabelsIdentifier is { } id &&
                                labels.TryGetValue(id, out ValueLabels? found)
                                ? found : throw new InvalidDataException(
                                    $"'{column.Name}' needs a value-label table to recreate its Feather dictionary.");
                            dictionaries.Add(column.Index, BuildLevels(dictionaryType, labelTable, settings.Language,
                                ref remainingBytes, token));
                        }
                        catch (InvalidDataException error)
                        {
                            arrowType = storedField.DataType;
                            Diagnostics.Add(new DatasetExportDiagnostic("FeatherDictionaryInvalid",
                                error.Message, true, column.Index));
                        }
                    }
                    // The name comes from the catalog column, while nullability is kept from the
                    // original field.
                    fields.Add(new Field(column.Name, arrowType, originalField.IsNullable, fieldMetadata));
                }
                Schema = new Schema(fields, metadata);
            }
            catch
            {
                Dispose();
                throw;
            }

            void SetAnnotation(Dictionary<string, string> annotations, string key, string? value)
            {
                if (value is not null) annotations[key] = value;
            }

            // Falls back to the stored field when there is no original schema or the column's
            // original position is outside it.
            Field provenArrowField(DataColumn column) =>
                original is null || column.OriginalIndex < 0 || column.OriginalIndex >= original.FieldsList.Count
                    ? stored.GetFieldByIndex(column.Index)
                    : original.GetFieldByIndex(column.OriginalIndex);
        }
        /// <summary>
        /// Builds level text indexed by code. Sixteen bytes per value are charged up front, then
        /// each label's UTF-8 length. With N values the codes must be exactly 0 to N-1:
        /// NumberStyles.None rejects signs and whitespace, and a code of N or above or a repeated
        /// code throws. For example, notations "1" and "2" in a two-value table fail at "2".
        /// </summary>
        static IArrowArray BuildLevels(DictionaryType dictionary, ValueLabels table, string language,
            ref long remainingBytes, CancellationToken token)
        {
            remainingBytes -= table.Values.Count * 16L;
            if (remainingBytes < 0) throw new InvalidDataException(
                "Feather category levels exceed the export metadata budget.");
            var labels = new string[table.Values.Count];
            var seen = new bool[labels.Length];
            foreach (ValueLabel value in table.Values)
            {
                token.ThrowIfCancellationRequested();
                if (!int.TryParse(value.Notation, NumberStyles.None, CultureInfo.InvariantCulture, out int code) ||
                    code >= labels.Length || seen[code])
                    throw new InvalidDataException($"Feather dictionary '{table.Name}' requires one level for each code from zero.");
                seen[code] = true;
                // A label with no text for the language becomes a null level, which is counted as
                // zero bytes.
                labels[code] = SasquatchExportSession.Label(value.Label, language);
                remainingBytes -= Encoding.UTF8.GetByteCount(labels[code] ?? "");
                if (remainingBytes < 0) throw new InvalidDataException(
                    "Feather category levels exceed the export metadata budget.");
            }
            // Large string value types get a LargeStringArray; every other value type gets an
            // ordinary StringArray.
            if (dictionary.ValueType is LargeStringType)
            {
                var values = new LargeStringArray.Builder();
                foreach (string? level in labels) values.Append(level);
                return values.Build();
            }
            var ordinary = new StringArray.Builder();
            foreach (string? level in labels) ordinary.Append(level);
            return ordinary.Build();
        }
        /// <summary>
        /// With a null batch, each column is replaced by a zero-length array of its stored type,
        /// and the result is a zero-row batch. Otherwise stored column and schema field are matched
        /// by position.
        /// </summary>
        internal RecordBatch Project(RecordBatch? batch, CancellationToken token)
        {
            var columns = new List<IArrowArray>(Schema.FieldsList.Count);
            try
            {
                for (int index = 0; index < Schema.FieldsList.Count; index++)
                {
                token.ThrowIfCancellationRequested();
                using IArrowArray? empty = batch is null ? Empty(stored.GetFieldByIndex(index).DataType) : null;
                IArrowArray source = batch?.Column(index) ?? empty!;
                IArrowType type = Schema.GetFieldByIndex(index).DataType;
                // The stored column supplies the codes; the projection's level array is added as a
                // shared slice so it stays owned here.
                if (type is DictionaryType dictionaryType)
                {
                    IArrowArray values = dictionaries[index];
                    columns.Add(new DictionaryArray(dictionaryType,
                        ArrowArrayFactory.SliceShared(source, 0, source.Length),
                        ArrowArrayFactory.SliceShared(values, 0, values.Length)));
                    continue;
                }
                // When units match, the same buffers are rewrapped under the target type.
                // Otherwise each value is converted and nulls are preserved. A source that is not
                // a TimestampArray falls through to the later checks.
                if (type is TimestampType timestampType)
                {
                    if (source is TimestampArray timestamp)
                    {
                        var actual = (TimestampType)timestamp.Data.DataType;
                        if (actual.Unit == timestampType.Unit)
                        {
                            columns.Add(new TimestampArray(timestampType,
                                timestamp.ValueBuffer.Retain(), timestamp.NullBitmapBuffer.Retain(),
                                timestamp.Length, timestamp.NullCount, timestamp.Offset));
                        }
                        else
                        {
                            var converted = new Int64Array.Builder();
                            for (int row = 0; row < timestamp.Length; row++)
                                converted.Append(timestamp.IsNull(row) ? null
                                    : ConvertUnit(timestamp.Values[row], actual.Unit, timestampType.Unit));
                            using Int64Array values = converted.Build();
                            columns.Add(new TimestampArray(timestampType, values.ValueBuffer.Retain(),
                                values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0));
                        }
                        continue;
                    }
                }
                // The checked cast throws OverflowException when a converted time does not fit in
                // 32 bits.
                if (type is Time32Type timeType && source is Time32Array time32 &&
                    ((Time32Type)time32.Data.DataType).Unit != timeType.Unit)
                {
                    var converted = new Int32Array.Builder();
                    for (int row = 0; row < time32.Length; row++)
                        converted.Append(time32.IsNull(row) ? null : checked((int)ConvertUnit(
                            time32.Values[row], ((Time32Type)time32.Data.DataType).Unit, timeType.Unit)));
                    using Int32Array values = converted.Build();
                    columns.Add(new Time32Array(timeType, values.ValueBuffer.Retain(),
                        values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0));
                    continue;
                }
                if (type is FixedSizeBinaryType { ByteWidth: 16 } && source.Data.DataType is GuidType)
                {
                    // The UUID extension type exposes FixedSizeBinary, but its value array
                    // still carries the GuidType data type, so the buffers are rewrapped directly.
                    columns.Add(new Apache.Arrow.Arrays.FixedSizeBinaryArray(new ArrayData(type, source.Length,
                        source.NullCount, source.Offset, source.Data.Buffers.Select(static buffer => buffer.Retain()).ToArray())));
                    continue;
                }
                // The null type is used only when every value is null; otherwise the column is
                // passed through as stored.
                if (type is NullType && source.Length == source.NullCount)
                {
                    columns.Add(new NullArray(source.Length));
                    continue;
                }
                // All remaining columns are passed through unchanged as shared slices.
                columns.Add(ArrowArrayFactory.SliceShared(source, 0, source.Length));
                }
                return new RecordBatch(Schema, columns, batch?.Length ?? 0);
            }
            catch
            {
                // Releases the columns built so far, so a failed projection leaves no retained
                // buffers behind.
                foreach (IArrowArray column in columns) column.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Each step between the two TimeUnit values counts as a factor of 1000. Milliseconds to
        /// microseconds turn 5 into 5000, with checked multiplication throwing on overflow.
        /// Microseconds to milliseconds turn 5000 into 5 but reject 5500, whose remainder 500 would
        /// be lost.
        /// </summary>
        static long ConvertUnit(long value, TimeUnit from, TimeUnit to)
        {
            long factor = 1;
            for (int power = 0; power < Math.Abs((int)to - (int)from); power++) factor *= 1000;
            if (from < to) return checked(value * factor);
            if (value % factor != 0) throw new InvalidDataException(
                "A time value cannot be represented in the original Feather unit.");
            return value / factor;
        }
        /// <summary>
        /// Builds a zero-length array. String and binary types get an offsets buffer holding one
        /// zero int32, since their offsets need one more entry than the length.
        /// </summary>
        static IArrowArray Empty(IArrowType type) =>
            ArrowArrayFactory.BuildArray(new ArrayData(type, 0, 0, 0,
                type is StringType or BinaryType
                    ? [ArrowBuffer.Empty, new(new byte[sizeof(int)]), ArrowBuffer.Empty]
                    : [ArrowBuffer.Empty, ArrowBuffer.Empty]));
        /// <summary>
        /// Only the level arrays are released; batches already projected keep their own shared
        /// slices.
        /// </summary>
        public void Dispose()
        {
            foreach (IArrowArray dictionary in dictionaries.Values) dictionary.Dispose();
        }
    }
/// <summary>Distinguishes a value's missing reason from ordinary missingness.</summary>
    internal static class MissingReasonText
    {
        /// <summary>
        /// True only for the two codes that Describe phrases.
        /// </summary>
        public static bool Describes(string code) =>
            code == "MissingValuesNotRepresentable" ||
            code == "MissingCompanionKeptSeparate";

        /// <summary>
        /// Only the companion code gets the companion wording; any other code gets the "cannot be
        /// stored" sentence.
        /// </summary>
        public static string Describe(string code, string writerMessage, DatasetExportTarget target, bool text)
        {
            string cause = Cause(writerMessage, target, text);
            return code == "MissingCompanionKeptSeparate"
                ? $"The missing reasons are written to a separate companion column, because {cause}."
                : $"The missing reasons cannot be stored in the variable itself, because {cause}.";
        }

        /// <summary>
        /// The checks run in order. Text targets other than SPSS explain first, then messages
        /// starting with "Strict", then SPSS text and SPSS numeric. Targets that are neither SPSS
        /// nor Stata are named SAS, so a SAS numeric variable ends with 28 codes and a Stata one
        /// with 27.
        /// </summary>
        static string Cause(string writerMessage, DatasetExportTarget target, bool text)
        {
            bool spss = target is DatasetExportTarget.Sav or DatasetExportTarget.Zsav;
            bool stata = target is DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119;
            string package = spss ? "SPSS" : stata ? "Stata" : "SAS";
            if (text && !spss)
                return $"{package} can record why a value is missing only in numeric variables";
            if (writerMessage.StartsWith("Strict", StringComparison.Ordinal))
                return $"they were not declared as {package} missing codes, " +
                    $"and missing codes are reused only when the source was {package}";
            if (text)
                return "SPSS allows a text variable at most three missing values, each no longer than 8 characters";
            if (spss)
                return "SPSS marks missing values with ordinary numbers, and none could be chosen that the data does not already use";
            return $"{package} has only {(stata ? 27 : 28)} codes for missing values, fewer than the variable needs";
        }
    }

    /// <summary>
    /// Opens a Parquet file as a stream of Arrow record batches after checking its row count and
    /// schema against the catalog frame.
    /// </summary>
    internal sealed class ParquetArrowBatchSource : IDisposable
    {
        readonly ParquetSharp.ReaderProperties readerProperties;
        readonly ParquetSharp.Arrow.ArrowReaderProperties arrowProperties;
        readonly ParquetSharp.Arrow.FileReader reader;
        readonly IArrowReader batchReader;

        internal ParquetArrowBatchSource(string fileName, DataFrameEntity frame)
        {
            readerProperties = ArrowParquet.CreateReaderProperties(fileName);
            // A separate metadata reader is opened only to compare the row count, and it is
            // disposed before the Arrow reader is created.
            using (var metadataReader = new ParquetSharp.ParquetFileReader(fileName, readerProperties))
                if (metadataReader.FileMetaData.NumRows != frame.RecordCount)
                    throw new InvalidDataFileException(
                        $"Parquet contains {metadataReader.FileMetaData.NumRows} rows, " +
                        $"but the supplied metadata declares {frame.RecordCount}.");
            // The properties are kept as fields because the reader and batch reader were created
            // with them and must not outlive them.
            arrowProperties = ParquetSharp.Arrow.ArrowReaderProperties.GetDefault();
            arrowProperties.BatchSize = 65_536;
            arrowProperties.UseThreads = true;
            arrowProperties.PreBuffer = false;
            reader = new ParquetSharp.Arrow.FileReader(fileName, readerProperties, arrowProperties);
            ArrowParquet.ValidateReadSchema(reader.Schema, frame);
            // Every row group and every column is requested, so batches arrive in file order with
            // all stored columns.
            int[] rowGroups = Enumerable.Range(0, reader.NumRowGroups).ToArray();
            int[] columns = Enumerable.Range(0, reader.Schema.FieldsList.Count).ToArray();
            batchReader = reader.GetRecordBatchReader(rowGroups, columns);
        }

        internal ValueTask<RecordBatch?> ReadNextAsync(CancellationToken cancellationToken) =>
            batchReader.ReadNextRecordBatchAsync(cancellationToken);

        public void Dispose()
        {
            // The batch reader is disposed first, then the reader, then the properties it was created with.
            (batchReader as IDisposable)?.Dispose();
            reader.Dispose();
            arrowProperties.Dispose();
            readerProperties.Dispose();
        }
    }
