/*
 * Base for single-source import sessions that run in two phases. InspectAsync runs the format's
 * InspectSourceAsync once, applies default labels and caches an inspection whose frames carry this
 * session's id. WriteParquetAsync accepts only a frame from that inspection, stores the output
 * options and the chosen metadata frame, wraps that frame as Dataset, and delegates the work to
 * WriteParquetCoreAsync. Properties that depend on the output throw until WriteParquetAsync has
 * set it. Shared helpers give labels from the file name, unique Parquet column names, and batch
 * and row group sizes.
 */
using System.Collections.Generic;
using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data;

public abstract class DatasetImporter : IDatasetImportSession, IDisposable
{
    /// <summary>
    /// Stamped on every frame the inspection returns; WriteParquetAsync rejects frames stamped with
    /// another session's id.
    /// </summary>
    private readonly Guid sessionId = Guid.NewGuid();

    /// <summary>
    /// Caches the first inspection; later InspectAsync calls return it without reading the source
    /// again.
    /// </summary>
    private DatasetImportInspection inspection;

    /// <summary>
    /// Null until WriteParquetAsync runs; TargetFileName, OverwriteTarget and the batch limits all
    /// read it through CurrentOutputOptions.
    /// </summary>
    private ParquetOutputOptions outputOptions;

    protected DataFrameEntity SelectedSourceFrame { get; private set; }

    protected DataFrameEntity OutputFrame { get; private set; }

    public string DefaultSourceLanguage { get; private set; }

    public string SourceFileName => Options.SourceFileName;

    protected string TargetFileName => CurrentOutputOptions.TargetFileName;

    protected bool OverwriteTarget => CurrentOutputOptions.Overwrite;

    protected long MaximumArrowBatchByteCount
        => CurrentOutputOptions.MaximumArrowBatchByteCount;

    public DatasetEntity Dataset { get; protected set; }

    public ImportOptions Options { get; protected set; }

    /// <summary>
    /// Holds lowercased names, so GetParquetColumnName treats names that differ only in case as
    /// taken.
    /// </summary>
    protected HashSet<string> UsedColumnNames { get; set; } = new();

    protected char[] invalidColumnCharacters { get; } =
        [',', ';', '{', '}', '(', ')', '=', '\n', '\t'];

    protected DatasetImporter(ImportOptions options)
    {
        DefaultSourceLanguage = options.DefaultSourceLanguage;

        Options = options;
    }

    private ParquetOutputOptions CurrentOutputOptions
        => outputOptions ?? throw new InvalidOperationException(
            "No Parquet output has been selected for this import session.");

    /// <summary>
    /// Returns null when metadata embedding is turned off, otherwise the dataset JSON. It throws if
    /// no Dataset has been built yet.
    /// </summary>
    protected string GetDataDocForEmbedding()
    {
        if (CurrentOutputOptions.SkipMetadataEmbedding)
        {
            return null;
        }

        string dataDoc = Dataset?.GetDatasetJson();

        if (dataDoc is null)
        {
            throw new InvalidOperationException(
                "Call InspectAsync before WriteParquetAsync.");
        }

        return dataDoc;
    }

    public async Task<DatasetImportInspection> InspectAsync(
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        if (inspection is not null)
        {
            return inspection;
        }

        var progressReporter = new DatasetProgressReporter(progress);

        progressReporter.Report(
            Renbetra.Data.CommandContracts.Progress.DatasetProgressPhase.Inspecting,
            "Inspecting source dataset",
            0,
            0,
            force: true);

        DatasetEntity dataset = await InspectSourceAsync(progress, cancellationToken);

        // Labels are applied before the frames are wrapped, so each returned frame already carries
        // the file-name label when it had none.
        ApplyDefaultLabels(dataset);

        var frames = dataset.DataFrames
            .Select(frame => new DatasetImportFrame(sessionId, frame))
            .ToArray();

        inspection = new DatasetImportInspection(dataset, frames)
        {
            SourceProfile = CreateSourceProfile(),
            Diagnostics = GetDiagnostics(),
            Sources = GetSourceFrames(),
        };

        return inspection;
    }

    protected abstract Task<DatasetEntity> InspectSourceAsync(
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default);

    protected virtual CsvSourceProfile CreateSourceProfile()
    {
        return null;
    }

    protected virtual IReadOnlyList<DatasetImportDiagnostic> GetDiagnostics()
    {
        return Array.Empty<DatasetImportDiagnostic>();
    }

    protected virtual IReadOnlyList<DatasetSourceFrame> GetSourceFrames()
    {
        return Array.Empty<DatasetSourceFrame>();
    }

    public async Task<DatasetEntity> WriteParquetAsync(
        DatasetImportFrame frame,
        ParquetOutputOptions output,
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        return await WriteParquetAsync(
            frame,
            frame.Metadata,
            output,
            progress,
            cancellationToken);
    }

    public async Task<DatasetEntity> WriteParquetAsync(
        DatasetImportFrame frame,
        DataFrameEntity metadata,
        ParquetOutputOptions output,
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(output);

        DatasetImportInspection current = inspection;

        // Looks the frame up by handle in the cached inspection; SingleOrDefault throws if two
        // frames share a handle.
        DatasetImportFrame selected = current?.Frames.SingleOrDefault(
            candidate => candidate.Handle == frame.Handle);

        // The handle and the session id must both match, so a frame from another session with an
        // equal handle is still rejected.
        if ((selected is null) || (frame.SessionId != sessionId))
        {
            throw new InvalidOperationException(
                "The frame was not returned by this import session.");
        }

        // Must be set before WriteParquetCoreAsync, because the target file name and batch limits
        // are read from it.
        outputOptions = output;

        SelectedSourceFrame = selected.Metadata;
        OutputFrame = metadata;

        LabelFromSourceFileName(metadata);
        // Dataset is replaced by a wrapper around the chosen metadata frame, so the metadata
        // embedded in the output describes that frame.
        Dataset = WrapInDataset(metadata);

        return await WriteParquetCoreAsync(
            metadata,
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Estimates bytes per row from each column's type and returns the smallest of the row group
    /// size, the configured row limit and the byte limit divided by that weight. Example: 4 Int32,
    /// 3 Double and 3 String columns weigh 12 + 15 + 51 = 78. A 67,108,864-byte limit gives 860,370
    /// rows, which is clamped to 65,536.
    /// </summary>
    protected int CalculateArrowBatchRowCount(
        DataFrameEntity frame,
        int rowGroupSize)
    {
        long rowWeight = frame.Columns.Sum(column => column.DataType switch
        {
            DataType d when d == DataType.Boolean => 1,
            DataType d when d == DataType.Int16 || d == DataType.UInt16 => 2,
            DataType d when d == DataType.Int32 ||
                            d == DataType.UInt32 ||
                            d == DataType.Float => 3,
            DataType d when d == DataType.Int64 ||
                            d == DataType.UInt64 ||
                            d == DataType.Double ||
                            d == DataType.DateOnly => 5,
            DataType d when d == DataType.Decimal || d == DataType.String => 17,
            DataType d when d == DataType.DateTime || d == DataType.TimeSpan => 9,
            _ => 9
        });

        // After the clamp the value is between 1 and 65,536, so the checked cast cannot overflow;
        // Math.Max guards against a frame with no columns.
        int byteTargetRows = checked((int)Math.Clamp(
            CurrentOutputOptions.MaximumArrowBatchByteCount / Math.Max(1L, rowWeight),
            1L,
            65_536L));

        return Math.Min(
            Math.Min(Math.Max(1, rowGroupSize),
                     CurrentOutputOptions.MaximumArrowBatchRowCount),
            byteTargetRows);
    }

    private void ApplyDefaultLabels(DatasetEntity dataset)
    {
        // Labels are derived only when there is exactly one frame, because a single file name
        // cannot name several frames.
        if (dataset.DataFrames.Count != 1)
        {
            return;
        }

        DataFrameEntity frame = dataset.DataFrames[0];
        LabelFromSourceFileName(frame);

        // Most import formats do not have a dataset-level label. Keep the
        // dataset's own label if ever set; otherwise mirror the frame label so
        // the catalog has a meaningful human-readable dataset title.
        if ((dataset.Label is null || dataset.Label.Count == 0) &&
            frame.Label?.Count > 0)
        {
            dataset.Label = new Dictionary<string, string>(frame.Label);
        }
    }

    /// <summary>
    /// Leaves any label that has a non-blank value unchanged. Otherwise it uses the file name
    /// without its extension, so "survey.csv" gives "survey", keyed by the frame's first non-blank
    /// language or "en".
    /// </summary>
    private void LabelFromSourceFileName(DataFrameEntity frame)
    {
        if (frame.Label?.Values.Any(value =>
                !string.IsNullOrWhiteSpace(value)) == true)
        {
            return;
        }

        string fileNameLabel = Path.GetFileNameWithoutExtension(SourceFileName);

        if (string.IsNullOrWhiteSpace(fileNameLabel))
        {
            return;
        }

        string language =
            frame.Languages.FirstOrDefault(value =>
                !string.IsNullOrWhiteSpace(value)) ??
            "en";

        frame.Label = new Dictionary<string, string>
        {
            [language] = fileNameLabel
        };
    }

    protected static DatasetEntity WrapInDataset(DataFrameEntity frame)
    {
        var dataset = new DatasetEntity();

        if (frame.Label?.Count > 0)
        {
            // The label dictionary is copied, so later edits to the dataset label do not change
            // the frame's label.
            dataset.Label = new Dictionary<string, string>(frame.Label);
        }

        dataset.DataFrames.Add(frame);

        return dataset;
    }

    /// <summary>
    /// Replaces spaces and each invalid character with underscores, so "my col(x)" becomes
    /// "my_col_x_". It then appends 1, 2 and so on until the lowercased name is unused. The bare
    /// name "var" is never returned: a blank or literal "var" becomes at least "var1".
    /// </summary>
    protected string GetParquetColumnName(string variableName)
    {
        if (string.IsNullOrWhiteSpace(variableName))
        {
            variableName = "var";
        }

        variableName = variableName.Replace(' ', '_');

        foreach (char invalidCharacter in invalidColumnCharacters)
        {
            variableName = variableName.Replace(invalidCharacter, '_');
        }

        string baseVariableName = variableName;
        int appendix = 1;

        // Column names must stay unique, including names that differ only
        // by case.
        while (UsedColumnNames.Contains(
                   variableName.ToLowerInvariant()) ||
               (variableName == "var"))
        {
            variableName = baseVariableName + appendix++;
        }

        UsedColumnNames.Add(variableName.ToLowerInvariant());

        return variableName;
    }

    protected virtual int CalculateRowGroupSize(DataFrameEntity frame)
    {
        int numberOfColumns = frame.Columns.Count + 1;
        // Aims for about ten million values per row group with a floor of 10,000 rows. For
        // example, 9 columns give 1,000,000 rows, while 2000 columns give 4,997, which is raised
        // to 10,000.
        int rowGroupSizeEstimate = 10_000_000 / numberOfColumns;

        return Math.Max(10_000, rowGroupSizeEstimate);
    }

    protected abstract Task<DatasetEntity> WriteParquetCoreAsync(
        DataFrameEntity frame,
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default);

    public abstract void Dispose();
}
