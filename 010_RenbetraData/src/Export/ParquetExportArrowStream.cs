/*
 * Exposes a Parquet file as an Arrow batch stream for export, after checking that the edited frame
 * metadata still matches the file's rows, column count, column order and column types. For Feather
 * targets, schema building and per-batch conversion are handed to FeatherExportProjection.
 * Otherwise the constructor builds a renamed, re-tagged schema once. ReadNextRecordBatchAsync then
 * rewraps each stored batch's buffers under that schema. The reader, the batch reader and both
 * property objects stay open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Data.Metadata.Model;
using ParquetSharp;
using ParquetSharp.Arrow;

namespace Renbetra.Data.Export;
internal sealed class ParquetExportArrowStream : IArrowArrayStream
{
    /// <summary>
    /// Created first and disposed last, because the FileReader is opened with it.
    /// </summary>
    private readonly ReaderProperties properties;

    private readonly ArrowReaderProperties arrowProperties = ArrowReaderProperties.GetDefault();

    private readonly FileReader reader;

    private readonly IArrowReader batches;
    private readonly FeatherExportProjection? feather;
    /// <summary>
    /// Records that the Feather path has already passed a batch, or a null batch, to the
    /// projection.
    /// </summary>
    private bool readBatch;
    public Schema Schema { get; }
    internal long RowCount { get; }
    /// <summary>
    /// Outside the Feather path this is always an empty list.
    /// </summary>
    internal IReadOnlyList<Renbetra.Data.CommandContracts.Options.DatasetExportDiagnostic> FeatherDiagnostics => this.feather?.Diagnostics ?? [];
    internal ParquetExportArrowStream(
        string path,
        DataFrameEntity frame,
        Renbetra.Data.CommandContracts.Options.DatasetExportSettings? settings = null,
        JsonElement? evidence = null,
        CancellationToken cancellationToken = default)
    {
        this.properties = ArrowParquet.CreateReaderProperties(path);
        // Each record batch holds up to 16384 rows.
        this.arrowProperties.BatchSize = 16384;
        this.arrowProperties.PreBuffer = false;
        try
        {
            this.reader = new FileReader(path, this.properties, this.arrowProperties);
            this.RowCount = this.reader.ParquetReader.FileMetaData.NumRows;
            // Frame columns must be numbered 0..n-1 in order. This lets frame index i, physical
            // field i and positions in the fields list be used interchangeably below.
            if (frame.RecordCount != this.RowCount || frame.Columns.Count != this.reader.Schema.FieldsList.Count
                || !frame.Columns.Select(column => column.Index).SequenceEqual(Enumerable.Range(0, frame.Columns.Count)))
            {
                throw new InvalidDataFileException("The edited metadata no longer matches the current document's physical columns or rows.");
            }
            if (settings is { Target: Renbetra.Data.CommandContracts.Options.DatasetExportTarget.Feather })
            {
                // The Feather path returns before any source-index renumbering, so its schema
                // comes only from the projection.
                this.feather = new FeatherExportProjection(this.reader.Schema, frame, settings, evidence, cancellationToken);
                this.Schema = this.feather.Schema;
                this.batches = this.reader.GetRecordBatchReader();
                return;
            }
            var fields = new List<Field>(frame.Columns.Count);
            // Indexes of columns that serve as missing-value companions of another column. These
            // get no ordinal of their own.
            var companions = frame.Columns.SelectMany(column => column.MissingValuesColumnIndexes ?? []).ToHashSet();
            // Renumbers the remaining columns densely. For example, with four columns where column
            // 0 has companion 1, the result is {0→0, 2→1, 3→2}.
            var sourceIndexes = frame.Columns.Where(column => !companions.Contains(column.Index)).Select((column, ordinal) => (column.Index, ordinal)).ToDictionary(item => item.Index, item => item.ordinal);
            // Maps each lotus primary field's stored source-index string to its new ordinal, so
            // that status fields can be re-pointed below.
            var primaryFields = this.reader.Schema.FieldsList.Select((field, index) => (field, index)).Where(item => item.field.Metadata?.ContainsKey("lotus.source_index") == true && !item.field.Metadata.ContainsKey("lotus.status_for")).ToDictionary(item => item.field.Metadata["lotus.source_index"], item => sourceIndexes[item.index]);
            for (var i = 0; i < frame.Columns.Count; i++)
            {
                var column = frame.Columns[i];
                var physical = this.reader.Schema.GetFieldByIndex(i);
                // A mismatch stops the export rather than writing values under a wrong declared
                // type.
                if (SasquatchDatasetImporter.GetDataType(physical.DataType) != column.DataType)
                {
                    throw new InvalidDataFileException($"Column {i} metadata type differs from the stored values.");
                }
                var metadata = physical.Metadata is null ? new Dictionary<string, string>() : new Dictionary<string, string>(physical.Metadata);
                foreach (var prefix in new[] { "sas", "spss", "stata", "r", "lotus" })
                {
                    // Companion columns keep their old source index here. Their system-specific
                    // tags are rewritten in the second pass.
                    if (metadata.ContainsKey(prefix + ".source_index") && sourceIndexes.TryGetValue(i, out var sourceIndex))
                    {
                        metadata[prefix + ".source_index"] = sourceIndex.ToString(CultureInfo.InvariantCulture);
                    }
                    // Stale companion links are dropped for every prefix. Only the second pass
                    // re-adds them, from the frame's current relationships.
                    metadata.Remove(prefix + ".missing_flag_for");
                    metadata.Remove(prefix + ".missing_value_for");
                }
                // The status field gets the new ordinal of its primary as both its link and its
                // own source index. For example, an old source index of "2" that now maps to
                // ordinal 1 becomes "1" in both keys.
                if (metadata.TryGetValue("lotus.status_for", out var primary))
                {
                    if (!primaryFields.TryGetValue(primary, out var newPrimary))
                    {
                        throw new InvalidDataFileException("Lotus status field has no retained primary field.");
                    }
                    var value = newPrimary.ToString(CultureInfo.InvariantCulture);
                    metadata["lotus.status_for"] = value;
                    metadata["lotus.source_index"] = value;
                }
                fields.Add(new Field(column.Name, physical.DataType, physical.IsNullable, metadata));
            }
            foreach (var column in frame.Columns.Where(column => column.MissingValuesColumnIndexes?.Count > 0))
            {
                // Zero-count lists are filtered out above, so this rejects lists with two or more
                // companions.
                if (column.MissingValuesColumnIndexes!.Count != 1)
                {
                    throw new NotSupportedException("Native output requires one explicit missing-reason field per primary.");
                }
                var to = column.MissingValuesColumnIndexes[0];
                if (to < 0 || to >= fields.Count || to == column.Index)
                {
                    throw new InvalidDataFileException("Invalid missing-reason relationship.");
                }
                // Only sas, spss and stata tags are linked. A primary without any of them leaves
                // its companion untouched.
                var system = new[] { "sas", "spss", "stata" }.FirstOrDefault(value => fields[column.Index].Metadata.ContainsKey(value + ".source_index"));
                if (system is null)
                {
                    continue;
                }
                var metadata = new Dictionary<string, string>(fields[to].Metadata);
                metadata[system + ".source_index"] = sourceIndexes[column.Index].ToString(CultureInfo.InvariantCulture);
                // sas uses missing_flag_for and spss uses missing_value_for, both holding the
                // primary's column name. stata uses missing_value_for holding the primary's new
                // ordinal.
                metadata[system == "sas" ? "sas.missing_flag_for" : system + ".missing_value_for"] = system == "stata" ? sourceIndexes[column.Index].ToString(CultureInfo.InvariantCulture) : column.Name;
                // The companion field is always marked nullable, whatever its physical field
                // declared.
                fields[to] = new Field(fields[to].Name, fields[to].DataType, nullable: true, metadata);
            }
            this.Schema = new Schema(fields, this.reader.Schema.Metadata);
            this.batches = this.reader.GetRecordBatchReader();
        }
        catch
        {
            // The reader may still be null here if opening the file threw. Disposal runs in
            // reverse order of creation.
            this.feather?.Dispose();
            this.reader?.Dispose();
            this.arrowProperties.Dispose();
            this.properties.Dispose();
            throw;
        }
    }
    public async ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default)
    {
        var batch = await this.batches.ReadNextRecordBatchAsync(cancellationToken).ConfigureAwait(false);
        // The source batch is disposed when this method returns, including after it has been
        // projected or rewrapped.
        using var disposableBatch = batch;
        if (this.feather is not null)
        {
            if (batch is null)
            {
                // A zero-row file yields null on the first read. It is still passed to Project
                // once. On the next call readBatch is set, so the null ends the stream.
                if (this.readBatch || this.RowCount > 0)
                {
                    return null;
                }
            }
            this.readBatch = true;
            return this.feather.Project(batch, cancellationToken);
        }
        if (batch is null)
        {
            return null;
        }
        var arrays = new List<IArrowArray>();
        try
        {
            foreach (var array in batch.Arrays)
            {
                // Retain is called on each buffer before wrapping it, because the source batch is
                // disposed on return.
                var buffers = array.Data.Buffers.Select(buffer => buffer.Retain()).ToArray();
                try
                {
                    // Keeps the stored type, length, null count and offset, so only the schema
                    // attached to the batch changes.
                    arrays.Add(ArrowArrayFactory.BuildArray(new ArrayData(array.Data.DataType, array.Length, array.NullCount, array.Offset, buffers)));
                }
                catch
                {
                    // Releases this array's retained buffers when building it fails.
                    foreach (var buffer in buffers)
                    {
                        buffer.Dispose();
                    }
                    throw;
                }
            }
            // Uses the renamed and re-tagged schema from the constructor instead of the file's own
            // schema.
            return new RecordBatch(this.Schema, arrays, batch.Length);
        }
        catch
        {
            // Arrays built before the failure are disposed before the exception propagates.
            foreach (var array in arrays)
            {
                array.Dispose();
            }
            throw;
        }
    }
    public void Dispose()
    {
        // Releases resources in reverse order of creation, matching the constructor's failure
        // path.
        this.feather?.Dispose();
        (this.batches as IDisposable)?.Dispose();
        this.reader.Dispose();
        this.arrowProperties.Dispose();
        this.properties.Dispose();
    }
}
