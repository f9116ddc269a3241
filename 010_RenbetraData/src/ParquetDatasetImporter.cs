/*
 * Imports a Parquet file in two steps that must run in order. InspectSourceAsync builds or
 * restores the dataset metadata and stores it in Dataset. WriteParquetCoreAsync then copies the
 * file byte for byte to a staged target and rewrites its embedded datadoc metadata. A source that
 * already carries one datadoc entry is treated as a roundtrip: its JSON is deserialized and
 * checked against the Arrow schema and row count. Otherwise a single frame is derived column by
 * column from the Arrow fields.
 */
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Progress;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using Renbetra.Sasquatch;

namespace Renbetra.Data;

/// <summary>
/// Arrow/Parquet implementation of dataset import.
/// </summary>
public class ParquetDatasetImporter : DatasetImporter
{
    private bool _disposed;

    public ParquetDatasetImporter(ParquetImportOptions options)
        : base(options)
    {
    }

    protected override async Task<DatasetEntity> WriteParquetCoreAsync(
        DataFrameEntity frame,
        IProgress<DatasetProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Dataset is assigned by InspectSourceAsync, so writing without inspecting first fails
        // here.
        if (Dataset == null) throw new InvalidOperationException("Call InspectAsync before WriteParquetAsync.");

        using var sourceProperties = ArrowParquet.CreateReaderProperties(SourceFileName);
        // The source footer is opened only to recheck its row count against the frame passed in,
        // and it is disposed before the copy reopens the file.
        using (var sourceReader = new ParquetSharp.ParquetFileReader(SourceFileName, sourceProperties))
        {
            if (sourceReader.FileMetaData.NumRows != frame.RecordCount)
                throw new InvalidDataFileException($"Parquet contains {sourceReader.FileMetaData.NumRows} rows, " +
                    $"but its datadoc metadata declares {frame.RecordCount}.");
        }

        var progressReporter = new DatasetProgressReporter(progress);
        // All writes go to the working file, and the target is updated only if Commit below is
        // reached.
        using var stagedOutput = new StagedOutputFile(TargetFileName, OverwriteTarget);

        // Copy raw bytes so nested Parquet, native Arrow metadata, and row groups remain untouched.
        progressReporter.Report(DatasetProgressPhase.Writing, "Copying Parquet data",
            0, 0, true);
        // Both streams use 1 MiB buffers, and CreateNew makes the copy fail if the working file
        // already exists.
        await using (var source = new FileStream(SourceFileName, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, useAsync: true))
        await using (var target = new FileStream(stagedOutput.WorkingFileName, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
        {
            // Cancellation can stop the copy partway through; the using blocks close both streams
            // before the metadata update reopens the working file.
            await source.CopyToAsync(target, cancellationToken);
        }

        progressReporter.Report(DatasetProgressPhase.Finalizing, "Updating Parquet metadata",
            0, 0, true);
        // The metadata update runs on the copy, so the source file is never modified.
        var embeddedMetadata = GetDataDocForEmbedding();
        await ArrowParquet.UpdateDataDocMetadataAsync(stagedOutput.WorkingFileName, embeddedMetadata,
            cancellationToken);

        // Commit happens only after the metadata rewrite succeeds.
        stagedOutput.Commit();
        progressReporter.Report(DatasetProgressPhase.Completed, "Import complete",
            frame.RecordCount, frame.RecordCount, true);

        return Dataset;
    }

    protected override async Task<DatasetEntity> InspectSourceAsync(
        IProgress<DatasetProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var inspection = await ParquetInspector.InspectAsync(SourceFileName,
            RenbetraParquetMetadata.ForKey("datadoc"), cancellationToken);
        // An exact key match decides the path: two or more entries throw, one entry is a
        // roundtrip, and none means the metadata is derived.
        var datadocEntries = inspection.Metadata.Where(entry => entry.Key == "datadoc")
            .ToArray();
        if (datadocEntries.Length > 1)
            throw new InvalidDataFileException("The Parquet file contains ambiguous duplicate datadoc entries.");

        if (datadocEntries.Length == 1)
        {
            var json = datadocEntries[0].Value ?? throw new InvalidDataFileException(
                "The Parquet file contains null datadoc metadata.");

            // If the Parquet file already contains metadata, treat it as a roundtrip and use
            // the schema stored in the JSON.
            Dataset = DeserializeDataset(json);
            // Stored metadata is kept only if its decimals, read schema and row count all match
            // the actual file.
            ValidateStoredMetadata(Dataset, inspection);
            return Dataset;
        }

        var frame = new DataFrameEntity { RecordCount = inspection.RowCount };
        (frame.Label ??= new Dictionary<string, string>())[DefaultSourceLanguage] = inspection.SchemaName;
        for (var sourceIndex = 0; sourceIndex < inspection.ArrowSchema.FieldsList.Count; sourceIndex++)
        {
            var field = inspection.ArrowSchema.FieldsList[sourceIndex];
            DataType dataType;
            // Because && binds tighter than ||, the extension-name check applies only to the
            // 16-byte fixed binary case. For example, FixedSizeBinary(16) without the "arrow.uuid"
            // tag falls through to the general mapper.
            if (field.DataType is Apache.Arrow.GuidType ||
                field.DataType is FixedSizeBinaryType { ByteWidth: 16 } &&
                field.Metadata?.TryGetValue("ARROW:extension:name", out var extensionName) == true &&
                extensionName == "arrow.uuid")
            {
                dataType = DataType.Uuid;
            }
            else if (field.DataType is Decimal128Type)
            {
                // Precision and scale are not set here; the populate call after the loop fills
                // them in.
                dataType = DataType.Decimal;
            }
            else
            {
                // For any type the shared mapper cannot handle, it returns None, and the check
                // below throws with the column index and name.
                dataType = SasquatchDatasetImporter.GetDataType(field.DataType);
            }
            if (dataType == DataType.None)
                throw new InvalidDataFileException(
                    $"Parquet column {sourceIndex} ('{field.Name}') uses unsupported type '{field.DataType}'.");
            // Index and OriginalIndex both start at the source position, so column order matches
            // the file.
            frame.Columns.Add(new DataColumn(field.Name)
            {
                Index = sourceIndex,
                OriginalIndex = sourceIndex,
                ImportSource = Metadata.ImportSource.Parquet,
                DataType = dataType,
                Nullable = field.IsNullable
            });
        }

        // The populate flag is true here because the metadata is new; ValidateStoredMetadata
        // passes false to check rather than overwrite.
        ArrowParquet.PopulateOrValidateDecimalMetadata(inspection.ArrowSchema, frame, populate: true);
        ArrowParquet.ValidateReadSchema(inspection.ArrowSchema, frame);

        Dataset = WrapInDataset(frame);
        return Dataset;
    }

    private static void ValidateStoredMetadata(DatasetEntity dataset, ParquetInspection inspection)
    {
        // Single throws unless the stored dataset holds exactly one frame.
        var frame = dataset.DataFrames.Single();
        ArrowParquet.PopulateOrValidateDecimalMetadata(inspection.ArrowSchema, frame, populate: false);
        ArrowParquet.ValidateReadSchema(inspection.ArrowSchema, frame);
        if (inspection.RowCount != frame.RecordCount)
            throw new InvalidDataFileException($"Parquet contains {inspection.RowCount} rows, " +
                $"but its datadoc metadata declares {frame.RecordCount}.");
    }

    private static DatasetEntity DeserializeDataset(string jsonMetadata)
    {
        var root = MetadataDocumentSerializer.Deserialize(jsonMetadata);
        // The stored root may be a full dataset or a bare frame, and a bare frame is wrapped so
        // callers always receive a dataset.
        return root switch
        {
            DatasetEntity dataset => dataset,
            DataFrameEntity frame => WrapInDataset(frame),
            _ => throw new InvalidOperationException(
                $"Unexpected root entity type '{root.GetType().Name}' in parquet metadata.")
        };
    }


    #region Dispose

    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the flag is set, so repeated calls return early.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        _disposed = true;
    }

    #endregion
}
