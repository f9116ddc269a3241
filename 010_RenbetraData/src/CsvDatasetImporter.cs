/*
 * Imports a delimited text file in two streaming passes over the source. InspectSourceAsync
 * detects the dialect, reads or generates column names, creates one frame column and one
 * CsvColumnInspector per source column, feeds every record to the inspectors, and stores the
 * outcome as Plan together with row counts and warnings. ImportDataAsArrowAsync, reached through
 * WriteParquetCoreAsync, requires that Plan and reconciles it with the output frame. It then
 * re-reads the file from the start, converts fields through per-column writers into Arrow record
 * batches, and streams them to Parquet. Plan is the state shared by the two passes, so inspection
 * must run before writing.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Data.Csv;
using Renbetra.Data.Metadata.Model;
using CsvHelper.Configuration;
using CsvHelper;

namespace Renbetra.Data;

public class CsvDatasetImporter
    : DatasetImporter
{
    /// <summary>
    /// Inspection checks for cancellation and reports progress only when the row count is a
    /// multiple of this value, for example at rows 4096 and 8192.
    /// </summary>
    private const int ProgressRowInterval = 4096;
    /// <summary>
    /// Caps how many example row numbers are kept for ragged rows and stray-quote errors; the
    /// counts in the warnings still include every occurrence.
    /// </summary>
    private const int ProblemExampleCount = 5;

    public CsvImportOptions Options { get; private set; }

    /// <summary>
    /// Null until InspectSourceAsync assigns it, which is why CreateSourceProfile uses a
    /// null-conditional call and the write path throws.
    /// </summary>
    public CsvImportPlan Plan { get; private set; }

    public CsvDatasetImporter(CsvImportOptions options)
        : base(options)
    {
        Options = options;
    }

    protected override CsvSourceProfile CreateSourceProfile()
    {
        return Plan?.ToProfile();
    }

    protected override async Task<DatasetEntity> WriteParquetCoreAsync(
        DataFrameEntity frame,
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        return await ImportDataAsArrowAsync(frame, progress, cancellationToken);
    }

    private async Task<DatasetEntity> ImportDataAsArrowAsync(
        DataFrameEntity frame,
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress,
        CancellationToken cancellationToken)
    {
        if ((Dataset is null) || (Plan is null))
        {
            throw new InvalidOperationException(
                "Call InspectAsync before WriteParquetAsync.");
        }

        // The output frame can be a different metadata frame from the one built during inspection,
        // so the plan is aligned with it before any column is looked up.
        Plan.Reconcile(frame, Options, ((ImportOptions)Options).DefaultSourceLanguage);

        var missing = new CsvMissingValuePolicy(Options);
        // Parallel to Plan.Columns: entry i is the output frame column that receives source column
        // i, and FindColumn throws if one is absent.
        DataColumn[] sourceColumns = [.. Plan.Columns.Select(plan => FindColumn(frame, plan))];

        // The row group size is forced to at least 1, and the batch row count is then capped by
        // the row group size, the configured row limit and a byte-weight estimate.
        int requestedRowGroupSize = Math.Max(1, CalculateRowGroupSize(frame));
        int batchSize = CalculateArrowBatchRowCount(frame, requestedRowGroupSize);
        Apache.Arrow.Schema schema = ArrowParquet.CreateSchema(frame);
        var layout = new ArrowBatchLayout(frame, schema);

        var output = new ArrowParquetOutput(
            TargetFileName,
            OverwriteTarget,
            schema,
            requestedRowGroupSize);

        try
        {
            var progressReporter = new DatasetProgressReporter(progress);
            CsvHelper.Configuration.CsvConfiguration parseConfig =
                CsvDialectDetector.CreateConfiguration(Plan.Dialect, Options);

            // When a byte order mark is present it takes precedence over the dialect's encoding,
            // as in the inspection pass.
            using var sourceReader = new StreamReader(
                SourceFileName,
                Plan.Dialect.Encoding,
                detectEncodingFromByteOrderMarks: true);

            using var dataReader = new CsvReader(
                sourceReader,
                parseConfig,
                leaveOpen: false);

            // The header is consumed and discarded so the first data record lines up with row 1; a
            // file with no records returns early without writing a batch or completing the output.
            if (Plan.Dialect.HasHeaderRow)
            {
                try
                {
                    if (!dataReader.Read() || !dataReader.ReadHeader())
                    {
                        return Dataset;
                    }
                }
                catch (CsvHelper.BadDataException ex)
                {
                    throw new InvalidDataFileException(
                        "The CSV file has an invalid format in the header row",
                        ex);
                }
            }

            long rowsCompleted = 0;

            // Each iteration fills and writes one batch; the loop is bounded by the row count
            // measured during inspection, not by reaching the end of the file.
            while (rowsCompleted < frame.RecordCount)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Example: with 10,000 records, a batch size of 4096 and 8192 rows done, this
                // batch asks for 1808 rows. The cast is bounded by batchSize, which is an int.
                int rowsRemaining = (int)Math.Min(
                    batchSize,
                    frame.RecordCount - rowsCompleted);

                long startedTicks = ArrowImportDiagnostics.StartProducerWork();

                using ArrowRecordBatchBuilder batchBuilder = layout.CreateBatch(rowsRemaining);

                // Writers are created anew for every batch because each one is bound to that
                // batch's builder.
                var writers = new CsvColumnWriter[Plan.Columns.Length];

                for (int index = 0; index < writers.Length; index++)
                {
                    writers[index] = CsvColumnWriter.Create(
                        Plan.Columns[index],
                        sourceColumns[index],
                        batchBuilder,
                        missing);
                }

                int rowsInBatch = 0;

                while ((rowsInBatch < rowsRemaining) && (rowsCompleted < frame.RecordCount))
                {
                    // Reaching the end of the file before the inspected row count means the file
                    // no longer parses to the same number of records.
                    bool hasRow = await dataReader.ReadAsync();

                    if (!hasRow)
                    {
                        throw new InvalidOperationException(
                            "Wrong number of rows encountered.");
                    }

                    int actualColumns = dataReader.Parser.Count;

                    for (int columnIndex = 0; columnIndex < writers.Length; columnIndex++)
                    {
                        string value = columnIndex < actualColumns
                            ? dataReader.Parser[columnIndex]
                            : null; // ragged rows: extra fields ignored, missing ones missing

                        writers[columnIndex].Append(value);
                    }

                    // A row is completed only after every column writer has appended a value,
                    // including null for missing fields.
                    batchBuilder.CompleteRow();

                    rowsInBatch++;

                    rowsCompleted++;

                    progressReporter.Report(
                        Renbetra.Data.CommandContracts.Progress.DatasetProgressPhase.Reading,
                        $"Importing data row {rowsCompleted} of {frame.RecordCount}",
                        rowsCompleted,
                        frame.RecordCount);

                    // Hitting the byte estimate ends the batch early; the outer loop then
                    // recomputes rowsRemaining from rowsCompleted, so no row is lost.
                    if (batchBuilder.EstimatedByteCount >=
                        MaximumArrowBatchByteCount)
                    {
                        break;
                    }
                }

                ArrowRecordBatchLease batch = batchBuilder.BuildLease();

                ArrowImportDiagnostics.CompleteProducerWork(startedTicks);

                await output.WriteAsync(batch, cancellationToken);

                // Example: a final batch of 1808 rows after 10,000 completed reports rows 8193 to
                // 10000.
                progressReporter.Report(
                    Renbetra.Data.CommandContracts.Progress.DatasetProgressPhase.Writing,
                    $"Writing data rows {rowsCompleted - rowsInBatch + 1} to {rowsCompleted} of {frame.RecordCount}",
                    rowsCompleted,
                    frame.RecordCount);
            }

            progressReporter.Report(
                Renbetra.Data.CommandContracts.Progress.DatasetProgressPhase.Finalizing,
                "Finalizing Parquet output",
                0,
                0,
                force: true);

            // The metadata JSON is passed as a method group, so it is produced from the current
            // Dataset whenever the output requests it, or skipped when embedding is disabled.
            await output.CompleteAsync(
                GetDataDocForEmbedding,
                cancellationToken);

            progressReporter.Report(
                Renbetra.Data.CommandContracts.Progress.DatasetProgressPhase.Completed,
                "Import complete",
                frame.RecordCount,
                frame.RecordCount,
                force: true);

            return Dataset;
        }
        finally
        {
            // Disposal runs on success, on the early return for an empty file, and when any step
            // throws, including cancellation.
            if (output is not null)
            {
                await output.DisposeAsync();
            }
        }
    }

    // Single streaming pass over the CSV: read every record, feeding one
    // CsvColumnInspector per column.
    protected override async Task<DatasetEntity> InspectSourceAsync(
        IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        // Dialect detection can append its own warnings, which end up in the plan next to the
        // ragged-row and quote warnings.
        CsvDialect dialect = CsvDialectDetector.Detect(SourceFileName, Options, warnings);
        var missing = new CsvMissingValuePolicy(Options);

        long badDataCount = 0;
        var badDataRows = new List<long>();

        // The callback runs for each bad-data event. It counts every event but keeps at most five
        // raw row numbers, using 0 when no parser is available.
        CsvHelper.Configuration.CsvConfiguration config =
            CsvDialectDetector.CreateConfiguration(dialect, Options, args =>
            {
                badDataCount++;

                if (badDataRows.Count < ProblemExampleCount)
                {
                    badDataRows.Add(args.Context.Parser?.RawRow ?? 0);
                }
            });

        // For CSV each source column becomes exactly one frame column, so the
        // frame is built up front.
        var frame = new DataFrameEntity();
        // GetParquetColumnName checks uniqueness against this set, so it is emptied to let names
        // from an earlier inspection not force suffixes.
        UsedColumnNames.Clear();

        // File length is the progress total; the parser's byte count is clamped to it so the
        // reported fraction never exceeds 1.
        long fileLength = new FileInfo(SourceFileName).Length;

        var progressReporter = new DatasetProgressReporter(progress);
        long rowCount = 0;
        long raggedCount = 0;
        var raggedRows = new List<long>();
        // Declared outside the using block so the inspectors remain available for Finish after the
        // readers are disposed.
        CsvColumnInspector[] inspectors = [];
        using (var sourceReader = new StreamReader(SourceFileName, dialect.Encoding, true))
        using (var dataReader = new CsvReader(sourceReader, config, leaveOpen: false))
        {
            string[] columnNames = ReadColumnNames(dataReader, dialect, warnings, out bool firstRowIsData);

            inspectors = CreateColumns(frame, columnNames, missing, warnings);

            if (firstRowIsData)
            {
                // Headerless file: the row already read as "the header" is data.
                InspectRow(dataReader, inspectors, ref rowCount, ref raggedCount, raggedRows);
            }

            while (await dataReader.ReadAsync())
            {
                InspectRow(dataReader, inspectors, ref rowCount, ref raggedCount, raggedRows);

                if ((rowCount % ProgressRowInterval) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progressReporter.Report(
                        Renbetra.Data.CommandContracts.Progress.DatasetProgressPhase.Inspecting,
                        $"Inspecting row {rowCount:N0}",
                        Math.Min(dataReader.Parser.ByteCount, fileLength),
                        fileLength);
                }
            }
        }

        // The write pass reads exactly this many records, so this count must match what a second
        // parse of the file yields.
        frame.RecordCount = rowCount;

        // Column plans come out in source order because inspectors were created by source index.
        CsvColumnPlan[] columns = [.. inspectors.Select(inspector => inspector.Finish())];

        if (raggedCount > 0)
        {
            warnings.Add(
                $"{raggedCount:N0} rows have a different number of fields than the header " +
                $"(first at rows {string.Join(", ", raggedRows)}). Missing fields are read as missing values and extra fields are ignored.");
        }

        if (badDataCount > 0)
        {
            warnings.Add(
                $"{badDataCount:N0} fields contain stray quotes (first at rows {string.Join(", ", badDataRows)}).");
        }

        // The plan captures everything the write pass needs, so the file is not inspected again
        // before writing.
        Plan = new CsvImportPlan(dialect, columns, rowCount, raggedCount, raggedRows, warnings, DefaultSourceLanguage);

        Plan.ApplyToFrame(frame, DefaultSourceLanguage);

        // A CSV frame carries a single language, the session's default source language.
        frame.Languages = new List<string>(1) { DefaultSourceLanguage };

        Dataset = WrapInDataset(frame);

        return Dataset;
    }

    // Reads and validates the header row (or synthesizes one for headerless
    // files, whose first row is data and must not be consumed here).
    private static string[] ReadColumnNames(
        CsvReader dataReader,
        CsvDialect dialect,
        List<string> warnings,
        out bool firstRowIsData)
    {
        firstRowIsData = false;

        bool hasFirstRecord;
        try
        {
            // A malformed first record is reported as a header-format problem, whether or not the
            // file has a header.
            hasFirstRecord = dataReader.Read();
        }
        catch (CsvHelper.BadDataException ex)
        {
            throw new InvalidDataFileException(
                "The CSV file has an invalid format in the header row",
                ex);
        }

        // A file with no records at all is rejected here, so later code can assume at least one
        // record.
        if (!hasFirstRecord)
        {
            throw new InvalidDataFileException("The CSV file is empty.");
        }

        if (!dialect.HasHeaderRow)
        {
            firstRowIsData = true;
            // Names come from the first record's field count, for example 3 fields give Column1,
            // Column2 and Column3. The record stays current so the caller can inspect it as data.
            int columnCount = dataReader.Parser.Count;

            return [.. Enumerable.Range(1, columnCount)
                .Select(number => $"Column{number}")];
        }

        try
        {
            if (!dataReader.ReadHeader())
            {
                throw new InvalidDataFileException(
                    "The CSV file does not have a header row.");
            }
        }
        catch (CsvHelper.ReaderException ex)
        {
            throw new InvalidDataFileException(
                "The CSV file does not have a header row",
                ex);
        }

        string[] columnNames = dataReader.HeaderRecord
            ?? throw new InvalidDataFileException(
                "The CSV file does not have a header row.");

        // The warning is raised only if every name looks like data; a blank name makes
        // LooksLikeData return false and suppresses it.
        if ((columnNames.Length > 0) &&
            columnNames.All(LooksLikeData))
        {
            warnings.Add("The first row looks like data rather than column names.");
        }

        return columnNames;
    }

    /// <summary>
    /// True for a non-blank name that parses as a number with either decimal style, or that matches
    /// at least one date candidate format.
    /// </summary>
    private static bool LooksLikeData(string name)
    {
        string trimmedName = name.Trim();
        if (trimmedName.Length == 0)
        {
            return false;
        }

        if (CsvNumberParser.TryParseDouble(trimmedName, CsvDecimalStyle.Point, out _) ||
            CsvNumberParser.TryParseDouble(trimmedName, CsvDecimalStyle.Comma, out _))
        {
            return true;
        }

        var dateCandidates = new CsvDateCandidateSet(includePublicDatasetFormats: false);
        dateCandidates.Update(trimmedName.AsSpan());

        return dateCandidates.Any;
    }

    // Determines the actual column name for each source column, builds the
    // frame columns in source order, and records empty and duplicate names
    // as warnings.
    private CsvColumnInspector[] CreateColumns(
        DataFrameEntity frame,
        string[] columnNames,
        CsvMissingValuePolicy missing,
        List<string> warnings)
    {
        var inspectors = new CsvColumnInspector[columnNames.Length];

        // Names are compared after trimming and without regard to case, so "Age" and " age" count
        // as duplicates. Blank names are counted separately and never enter this set.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicateNames = new List<string>();
        int emptyNameCount = 0;

        for (int index = 0; index < columnNames.Length; index++)
        {
            string sourceName = columnNames[index];

            if (string.IsNullOrWhiteSpace(sourceName))
            {
                emptyNameCount++;
            }
            else if (!seenNames.Add(sourceName.Trim()))
            {
                duplicateNames.Add(sourceName.Trim());
            }

            // Uniqueness is enforced here, not by seenNames. For example, "Age" then "age" become
            // "Age" and "age1", and each blank name becomes var1, var2 and so on.
            string columnName = GetParquetColumnName(sourceName);

            var column = new DataColumn(columnName)
            {
                OriginalName = sourceName,
                Index = index,
                OriginalIndex = index,
                // Later columns can be missing from an individual record, but
                // whole-file missing-value flag variables are added elsewhere.
                Nullable = true
            };

            frame.Columns.Add(column);

            inspectors[index] = new CsvColumnInspector(
                index,
                columnName,
                sourceName,
                Options,
                missing);
        }

        if (emptyNameCount > 0)
        {
            warnings.Add(emptyNameCount == 1
                ? "One column has no name in the header."
                : $"{emptyNameCount} columns have no name in the header.");
        }

        if (duplicateNames.Count > 0)
        {
            warnings.Add(
                "Duplicate column names were renamed: " +
                string.Join(", ", duplicateNames.Distinct()) + ".");
        }

        return inspectors;
    }

    /// <summary>
    /// Counts the record, records it as ragged when its field count differs from the column count,
    /// and passes each field to its inspector. Missing trailing fields arrive as null and extra
    /// fields are ignored.
    /// </summary>
    private static void InspectRow(
        CsvReader dataReader,
        CsvColumnInspector[] inspectors,
        ref long rowCount,
        ref long raggedCount,
        List<long> raggedRows)
    {
        rowCount++;

        int actualColumns = dataReader.Parser.Count;

        if (actualColumns != inspectors.Length)
        {
            raggedCount++;

            if (raggedRows.Count < ProblemExampleCount)
            {
                // RawRow is the parser's physical row number, so these examples can differ from
                // rowCount when there is a header or a record spans several lines.
                raggedRows.Add(dataReader.Parser.RawRow);
            }
        }

        for (int columnIndex = 0; columnIndex < inspectors.Length; columnIndex++)
        {
            inspectors[columnIndex].Update(
                columnIndex < actualColumns ? dataReader.Parser[columnIndex] : null);
        }
    }

    /// <summary>
    /// Matches on the source index and skips columns flagged for missing values, so only the data
    /// column for that source position is returned; the first match wins.
    /// </summary>
    private static DataColumn FindColumn(DataFrameEntity frame, CsvColumnPlan plan)
    {
        foreach (DataColumn column in frame.Columns)
        {
            if (!column.IsFlaggedMissingValues && (column.OriginalIndex == plan.SourceIndex))
            {
                return column;
            }
        }

        throw new InvalidDataFileException(
            $"The frame has no column for source column {plan.SourceIndex} ('{plan.Name}').");
    }

    /// <summary>
    /// Only suppresses finalization; the readers and the Parquet output are disposed inside the
    /// methods that open them.
    /// </summary>
    public override void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
