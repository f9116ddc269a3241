/*
 * Computes summary statistics for the columns of one Parquet file by running generated DuckDB SQL
 * against an in-memory database, and stores the results in a caller-supplied dictionary keyed by
 * column name. Compute resets all per-run state and opens the connection. ComputeWindowsAsync then
 * reads the file schema and runs five passes in order: counts, numeric descriptives, numeric
 * histograms, temporal ranges and histograms, and category frequencies. Each pass works in batches
 * whose columns are summarized in one scan. Later passes depend on earlier ones: numeric
 * histograms need the minimum and maximum written by the descriptives pass, and temporal summaries
 * only update columns that already have a statistics entry. A failing batch is recorded and
 * skipped while cancellation stops the whole run, and the result carries the file's identity only
 * when the file did not change during the run.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using DuckDB.NET.Data;
using Serilog;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;

namespace ZentaNex.Commands;

/// <summary>
/// Instances keep per-run state in fields that Compute clears at its start and fills as it goes, so
/// one instance serves one run at a time.
/// </summary>
public class StatisticsComputer
{
    /// <summary>
    /// Path given to every read_parquet call and checked with FileInfo before and after a run, so a
    /// rewrite of the file during the run can be noticed.
    /// </summary>
    private readonly string parquetFileName;
    private readonly IReadOnlyList<DataColumn> columns;
    /// <summary>
    /// Caller-owned output map that Compute clears. Passes add entries with TryAdd, so the first
    /// pass to reach a column creates its object and later passes set fields on that same object.
    /// </summary>
    private readonly ConcurrentDictionary<string, SummaryStatistics> columnStatistics;
    /// <summary>
    /// Progress callback that receives the batch's start and end index within the current pass, the
    /// running processed-job count, the job total and the pass label.
    /// </summary>
    private readonly Func<int, int, int, int, string, Task> reportProgress;
    private readonly Func<int, int, Task>? reportCompletedColumns;
    /// <summary>
    /// Token of the current Compute call. Every command registers its Cancel on it, and RunSqlQuery
    /// reuses whatever value the last Compute stored.
    /// </summary>
    private CancellationToken operationCancellation;
    /// <summary>
    /// Alias of the COUNT(*) column in count and descriptive queries; each column's invalid count
    /// is this row total minus its non-null count.
    /// </summary>
    private const string RowCountAlias = "__rowcount";
    /// <summary>
    /// Denominator for progress reports, fixed before the passes start, while processedColumnJobs
    /// grows after each batch and also for histogram columns skipped for lack of a range.
    /// </summary>
    private int totalColumnJobs;
    private int processedColumnJobs;
    /// <summary>
    /// Number of equal-width bins in every numeric histogram; it also fixes how many output columns
    /// each histogram query has per column.
    /// </summary>
    private const int HistogramBinCount = 20;
    /// <summary>
    /// FROM target of every statistics query. PrepareWindowAsync sets it to either the read_parquet
    /// call or the cached statistics_window table.
    /// </summary>
    private string statisticsSource = string.Empty;
    /// <summary>
    /// Batches that failed without cancellation, returned with the result so a partial run can
    /// report what is missing.
    /// </summary>
    private readonly List<StatisticsBatchFailure> failures = [];
    /// <summary>
    /// Valid and invalid counts per catalog column name, written by the count and descriptive
    /// passes and copied into CompletedColumns when the file is unchanged.
    /// </summary>
    private readonly Dictionary<string, (long Valid, long Invalid)> completedCounts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds valid-value frequencies only, since invalid frequencies are never recorded here; these
    /// are also copied into CompletedColumns.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<CategoryStatistic>> completedFrequencies =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Physical name and zero-based schema position, looked up case-insensitively so a catalog name
    /// that differs only by case still maps; among case-duplicates the first one DESCRIBE returns
    /// wins.
    /// </summary>
    private readonly Dictionary<string, (string Name, int Ordinal)> physicalColumns =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Columns whose frequency values are reparsed and rewritten in round-trip double notation.
    /// </summary>
    private readonly HashSet<string> floatingPointColumns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DuckDB type names as DESCRIBE reports them; TimestampExpression uses them to decide how a
    /// temporal column becomes a timestamp.
    /// </summary>
    private readonly Dictionary<string, string> physicalTypes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names of columns that received any statistics in the last run. Unlike the schema lookups,
    /// this set uses the default case-sensitive comparer.
    /// </summary>
    public HashSet<string> ChangedColumns { get; } = new();

    public StatisticsComputer(
        string parquetFileName,
        IReadOnlyList<DataColumn> columns,
        ConcurrentDictionary<string, SummaryStatistics> columnStatistics,
        Func<int, int, int, int, string, Task> reportProgress,
        Func<int, int, Task>? reportCompletedColumns = null)
    {
        this.parquetFileName = parquetFileName;
        this.columns = columns;
        this.columnStatistics = columnStatistics;
        this.reportProgress = reportProgress;
        this.reportCompletedColumns = reportCompletedColumns;
    }

    /// <summary>
    /// Runs every pass over the file and returns the totals and failures, plus per-column results
    /// when the file is unchanged; a token already cancelled throws before any work or state reset.
    /// </summary>
    public async Task<StatisticsComputationResult> Compute(CancellationToken cancellationToken = default)
    {
        operationCancellation = cancellationToken;
        operationCancellation.ThrowIfCancellationRequested();
        // Every per-run collection is cleared so that a reused instance reports only this run.
        failures.Clear();
        ChangedColumns.Clear();
        completedCounts.Clear();
        completedFrequencies.Clear();
        physicalColumns.Clear();
        floatingPointColumns.Clear();
        physicalTypes.Clear();
        var source = new FileInfo(parquetFileName);
        // A missing file is recorded as -1. The identity check below returns early whenever the
        // file is missing afterward, so -1 never reaches the result.
        long sourceLength = source.Exists ? source.Length : -1;
        var sourceModified = source.LastWriteTimeUtc;
        processedColumnJobs = 0;
        columnStatistics.Clear();
        // Per-run temporary directory that DuckDB uses for spill files; the finally block removes
        // it whether the run succeeds, fails or is cancelled.
        var workspace = Directory.CreateTempSubdirectory("renbetra-statistics-");
        try
        {
            using var connection = new DuckDBConnection(
                @"Data Source=:memory:");
            await connection.OpenAsync(operationCancellation);
            using (var settings = connection.CreateCommand())
            {
                // Caps DuckDB at 512MB of memory and 1GB of spill inside the workspace, and turns
                // off caching of Parquet metadata between reads.
                settings.CommandText =
                    $"SET memory_limit='512MB'; SET max_temp_directory_size='1GB'; " +
                    $"SET parquet_metadata_cache=false; SET temp_directory={SqlStringLiteral(workspace.FullName)};";
                await settings.ExecuteNonQueryAsync(operationCancellation);
            }
            var result = await ComputeWindowsAsync(connection);
            // Refresh rereads the attributes. If the file vanished or its length or write time
            // differs from the start, the result is returned without the source identity and
            // per-column entries added below.
            source.Refresh();
            if (!source.Exists || source.Length != sourceLength ||
                source.LastWriteTimeUtc != sourceModified)
                return result;
            return result with
            {
                SourcePath = source.FullName,
                SourceLength = sourceLength,
                SourceModifiedUtc = sourceModified,
                CompletedColumns = columns.Select(column =>
                {
                    // For each catalog column, counts stay null when no count or descriptive pass
                    // finished it, and a column missing from the schema gets ordinal -1 with its
                    // catalog name.
                    bool complete = completedCounts.TryGetValue(column.Name, out var count);
                    bool physical = physicalColumns.TryGetValue(column.Name, out var column2);
                    return new ComputedColumnStatistics(
                        column.Uuid,
                        physical ? column2.Ordinal : -1,
                        physical ? column2.Name : column.Name,
                        complete ? count.Valid : null,
                        complete ? count.Invalid : null,
                        completedFrequencies.GetValueOrDefault(column.Name));
                }).ToArray()
            };
        }
        catch (DuckDBException exception)
            when (operationCancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(
                "Statistics calculation was cancelled.",
                exception,
                operationCancellation);
        }
        finally
        {
            // Failures to delete because of locked or protected files are logged instead of
            // thrown, so they cannot replace the method's result or its exception.
            try
            {
                workspace.Delete(recursive: true);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                Log.Warning(exception,
                    "Could not remove statistics workspace {Workspace}",
                    workspace.FullName);
            }
        }
    }

    /// <summary>
    /// Reads the schema, decides which columns each pass covers, fixes the progress total and runs
    /// the passes in order, because pass 3 needs pass 2's minimum and maximum and pass 4 needs
    /// entries created by pass 1.
    /// </summary>
    private async Task<StatisticsComputationResult> ComputeWindowsAsync(DuckDBConnection duckDBConnection)
    {
        var window = columns.ToList();
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        {
            // The Parquet schema gives each column's physical name, position and type.
            await using var command = duckDBConnection.CreateCommand();
            // DESCRIBE yields one row per column with the name in field 0 and the type in field 1;
            // row order gives the ordinal.
            command.CommandText = $"DESCRIBE SELECT * FROM read_parquet({SqlStringLiteral(parquetFileName)})";
            using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
            await using var reader = await command.ExecuteReaderAsync(operationCancellation);
            int ordinal = 0;
            while (await reader.ReadAsync(operationCancellation))
            {
                string name = reader.GetString(0);
                available.Add(name);
                physicalColumns.TryAdd(name, (name, ordinal));
                physicalTypes.TryAdd(name, reader.GetString(1));
                ordinal++;
            }
        }
        await PrepareWindowAsync(duckDBConnection, window, available);
        var validNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var invalidNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Columns flagged as missing-values columns are excluded from every pass and from the job
        // totals.
        var statisticsCandidates = window.Where(c => !c.IsFlaggedMissingValues).ToList();
        if (statisticsCandidates.Count == 0)
            return new StatisticsComputationResult(0, 0, 0, 0, failures);
        var valueLabelCandidates = statisticsCandidates.Where(c => c.ValueLabelsIdentifier.HasValue).ToList();
        var missingValueCandidates = statisticsCandidates
            .Where(c => c.MissingValuesColumnNames?.Any() == true)
            .ToList();
        // Example: an Int32 column, a DateTime column and a third column with value labels and one
        // missing-values column. Valid non-temporal jobs are 2 + 1 + 1 = 4, invalid jobs are 2 + 1
        // = 3 and temporal jobs are 1, for 8 in total.
        int totalNonTemporalValidStatisticJobs =
            statisticsCandidates.Count(c => c.DataType != DataType.DateTime)
            + valueLabelCandidates.Count
            + missingValueCandidates.Count;
        int totalNonTemporalInvalidStatisticJobs =
            statisticsCandidates.Count(c => c.ValueLabelsIdentifier.HasValue == false)
            + missingValueCandidates.Count;
        int totalTemporalValidStatisticJobs =
            statisticsCandidates.Count(c => c.DataType == DataType.DateTime);
        totalColumnJobs = totalNonTemporalValidStatisticJobs + totalTemporalValidStatisticJobs + totalNonTemporalInvalidStatisticJobs;
        var numericTypes = new[]
        {
            DataType.Decimal, DataType.Float, DataType.Double, DataType.Int8, DataType.Int16, DataType.Int32, DataType.Int64,
            DataType.UInt8, DataType.UInt16, DataType.UInt32, DataType.UInt64
        };
        var temporalTypes = new[]
        {
            DataType.DateTime, DataType.DateOnly, DataType.TimeSpan
        };
        // Numeric and temporal columns count as valid here; other types enter validNames only
        // through value labels or missing-values columns.
        var validCountColumns = statisticsCandidates.Where(c =>
            !c.IsFlaggedMissingValues && !IsCountOnly(c, numericTypes, temporalTypes)).ToList();
        // Columns without value labels, and columns with at least one missing-values column, get
        // invalid counts.
        var invalidCountColumns = statisticsCandidates.Where(c =>
            !c.IsFlaggedMissingValues && (c.ValueLabelsIdentifier.HasValue == false ||
                (c.MissingValuesColumnNames?.Count ?? 0) > 0)).ToList();
        validNames.UnionWith(validCountColumns.Select(c => c.Name));
        validNames.UnionWith(valueLabelCandidates.Select(c => c.Name));
        validNames.UnionWith(missingValueCandidates.Select(c => c.Name));
        invalidNames.UnionWith(invalidCountColumns.Select(c => c.Name));
        // With no column to count, no pass runs and an all-zero result is returned.
        if (validNames.Count == 0 && invalidNames.Count == 0)
            return new StatisticsComputationResult(0, 0, 0, 0, failures);

        // Pass 1: counts for the non-numeric columns in validNames and invalidNames.
        await ProcessColumnsAsync(duckDBConnection, statisticsCandidates
            .Where(c => (validNames.Contains(c.Name) || invalidNames.Contains(c.Name)) &&
                !numericTypes.Contains(c.DataType)).ToList(),
            ProcessCountColumnsBatchAsync, "counts");

        // Every pass boundary drops statistics_window and rebuilds it from Parquet. A failed
        // rebuild leaves later passes reading the file directly.
        await PrepareWindowAsync(duckDBConnection, window, available);
        var frequencyCandidates = statisticsCandidates
            .Where(c => c.ValueLabelsIdentifier.HasValue || (c.MissingValuesColumnNames?.Count ?? 0) > 0)
            .ToList();
        // Only frequency columns of decimal, float or double type have their category values
        // rewritten as doubles.
        floatingPointColumns.UnionWith(frequencyCandidates.Where(c =>
            c.DataType is DataType.Decimal or DataType.Float or DataType.Double).Select(c => c.Name));

        var numericColumns = statisticsCandidates.Where(c =>
            !c.IsFlaggedMissingValues && numericTypes.Contains(c.DataType)).ToList();
        var dateColumns = statisticsCandidates.Where(c =>
            !c.IsFlaggedMissingValues && temporalTypes.Contains(c.DataType)).ToList();
        // These are types in neither array. The ones already counted in pass 1 go through the
        // count batch again in pass 4, where TryAdd keeps the existing object but completedCounts
        // takes the newer counts.
        var countOnlyColumns = statisticsCandidates.Where(c =>
            IsCountOnly(c, numericTypes, temporalTypes)).ToList();
        // Pass 2: descriptives — only for the numeric columns in validNames.
        await ProcessColumnsAsync(duckDBConnection, numericColumns.ToList(),
            ProcessNumericColumnsBatchAsync, "descriptives");

        await PrepareWindowAsync(duckDBConnection, window, available);
        // Pass 3: histograms — only for numeric columns that have min/max.
        await ProcessColumnsAsync(duckDBConnection, numericColumns.ToList(),
            ProcessNumericHistogramsAsync, "histograms");

        await PrepareWindowAsync(duckDBConnection, window, available);
        // Pass 4: ranges and moment-free temporal diagnostics.
        await ProcessColumnsAsync(duckDBConnection, dateColumns.ToList(), ProcessDateSummariesBatchAsync, "ranges");
        await ProcessColumnsAsync(duckDBConnection, countOnlyColumns.ToList(),
            ProcessCountColumnsBatchAsync, "dates");

        await PrepareWindowAsync(duckDBConnection, window, available);
        // Pass 5: value-label and missing-value frequency columns.
        await ProcessColumnsAsync(duckDBConnection, frequencyCandidates.Where(c =>
                c.ValueLabelsIdentifier.HasValue == true).ToList(),
            ProcessValidFrequencyColumnsBatchAsync, "valid frequencies");
        await ProcessColumnsAsync(duckDBConnection, frequencyCandidates.Where(c =>
                c.ValueLabelsIdentifier.HasValue == false).ToList(),
            ProcessInvalidFrequencyColumnsBatchAsync, "invalid frequencies");
        return new StatisticsComputationResult(totalColumnJobs, processedColumnJobs,
            validNames.Count, invalidNames.Count, failures);
    }

    /// <summary>
    /// Projects the columns the passes read into a temporary table so later scans read that table
    /// instead of the file. statisticsSource is reset to the read_parquet call first, so it names
    /// the table only after creation succeeds.
    /// </summary>
    private async Task PrepareWindowAsync(DuckDBConnection connection, List<DataColumn> window,
        HashSet<string> availableNames)
    {
        statisticsSource = $"read_parquet({SqlStringLiteral(parquetFileName)})";
        await using var command = connection.CreateCommand();
        using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
        command.CommandText = "DROP TABLE IF EXISTS statistics_window";
        await command.ExecuteNonQueryAsync(operationCancellation);

        // Each column's first missing-values column is included because invalid frequencies read
        // it. Names absent from the schema are dropped, and the case-insensitive Distinct keeps
        // the first spelling.
        var names = window.Select(column => column.Name)
            .Concat(window.SelectMany(column => column.MissingValuesColumnNames?.Take(1)
                ?? Array.Empty<string>()))
            .Where(availableNames.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With nothing to project, the table stays dropped and every query reads the file.
        if (names.Count == 0)
            return;
        command.CommandText = "CREATE TEMP TABLE statistics_window AS SELECT " +
            string.Join(", ", names.Select(SqlIdentifier)) + $" FROM {statisticsSource}";
        try
        {
            await command.ExecuteNonQueryAsync(operationCancellation);
            statisticsSource = "statistics_window";
        }
        catch (DuckDBException exception) when (!operationCancellation.IsCancellationRequested)
        {
            // Parquet is a safe fallback when a projection cannot be cached in the configured workspace.
            Log.Warning(exception, "Could not cache a statistics window; reading its batches from Parquet");
            // Drops whatever the failed CREATE left behind, so a stale table cannot be read by
            // mistake.
            command.CommandText = "DROP TABLE IF EXISTS statistics_window";
            await command.ExecuteNonQueryAsync(operationCancellation);
        }
    }

    /// <summary>
    /// Returns true only for types in neither array; the DateTime test is also covered by
    /// temporalTypes.
    /// </summary>
    private static bool IsCountOnly(DataColumn column, DataType[] numericTypes,
        DataType[] temporalTypes) =>
        column.DataType != DataType.DateTime && !numericTypes.Contains(column.DataType)
        && !temporalTypes.Contains(column.DataType);

    /// <summary>
    /// Splits the columns into consecutive batches of batchSize, for example 250 columns become
    /// 0–99, 100–199 and 200–249. Progress is reported after each batch whether it succeeded or
    /// not.
    /// </summary>
    private async Task ProcessColumnsAsync(DuckDBConnection duckDBConnection, List<DataColumn> columns,
        Func<DuckDBConnection, List<DataColumn>, Task> processingFunc,
        string message, int batchSize = 100)
    {
        if (!columns.Any())
            return;
        for (int i = 0; i < columns.Count; i += batchSize)
        {
            var batchColumns = columns.Skip(i).Take(batchSize).ToList();
            try
            {
                // Columns within a batch are read and summarized in one scan.
                await processingFunc(duckDBConnection, batchColumns);
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException && !operationCancellation.IsCancellationRequested)
            {
                // Preserve completed batches and continue with the remaining work.
                failures.Add(new StatisticsBatchFailure(
                    batchColumns.Select(column => column.Name).ToArray(), message, exception.Message));
                Log.Warning(exception, "Failed computing {message} for columns {columns}",
                    message, string.Join(", ", batchColumns.Select(c => c.Name)));
            }
            // Failed batches count as processed, so progress always advances by the batch size.
            processedColumnJobs += batchColumns.Count;
            await reportProgress(i, i + batchColumns.Count, processedColumnJobs, totalColumnJobs, message);
        }
    }

    /// <summary>
    /// Gets counts for a batch from one aggregate row. COUNT of a column counts its non-null values
    /// and COUNT(*) counts rows, so 1000 rows with 940 non-null values give 940 valid and 60
    /// invalid.
    /// </summary>
    private async Task ProcessCountColumnsBatchAsync(DuckDBConnection duckDBConnection, List<DataColumn> countColumns)
    {
        if (!countColumns.Any())
            return;
        var sql = new StringBuilder("SELECT ");
        foreach (var name in countColumns.Select(x => x.Name))
            sql.Append($"COUNT({SqlIdentifier(name)}) AS {SqlIdentifier($"{name}_count")}, ");
        sql.Append($"COUNT(*) AS {SqlIdentifier(RowCountAlias)}");
        string query = $"{sql} FROM {statisticsSource} ";
        await using var command = duckDBConnection.CreateCommand();
        command.CommandText = query;
        Log.Verbose("Executing SQL for text column. {sql}", query);
        using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
        await using var reader = await command.ExecuteReaderAsync(operationCancellation);
        if (await reader.ReadAsync(operationCancellation))
        {
            long total = reader.GetInt64(reader.GetOrdinal(RowCountAlias));
            foreach (var column in countColumns)
            {
                string columnName = column.Name;
                long valid = reader.GetInt64(reader.GetOrdinal($"{columnName}_count"));
                long invalid = total - valid;
                var columnStats = new SummaryStatistics
                {
                    ValidCount = valid,
                    InvalidCount = invalid
                };
                completedCounts[columnName] = (valid, invalid);
                // TryAdd keeps an object created earlier, while completedCounts always takes the
                // latest counts.
                columnStatistics.TryAdd(columnName, columnStats);
                ChangedColumns.Add(columnName);
            }
        }
    }

    /// <summary>
    /// Computes descriptives with moments first. If DuckDB reports a value "out of range", it
    /// recomputes with NULL moments so counts, range, mean, median and mode survive; other errors
    /// reach ProcessColumnsAsync.
    /// </summary>
    private async Task ProcessNumericColumnsBatchAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> numericColumns)
    {
        if (!numericColumns.Any())
            return;
        try
        {
            await ReadNumericDescriptivesAsync(duckDBConnection, numericColumns, includeMoments: true);
        }
        catch (DuckDBException exception) when (
            exception.Message.Contains("out of range", StringComparison.OrdinalIgnoreCase))
        {
            // Very large values can overflow the moment aggregates.
            Log.Warning(exception,
                "A moment overflowed for columns {columns}; keeping their counts and ranges without moments",
                string.Join(", ", numericColumns.Select(column => column.Name)));
            await ReadNumericDescriptivesAsync(duckDBConnection, numericColumns, includeMoments: false);
        }
    }

    /// <summary>
    /// Builds one statement: a centers CTE holding each column's mean over finite values, then a
    /// single aggregate row per batch. Cross joining the one-row CTE leaves the row count
    /// unchanged, so COUNT(*) still counts file rows.
    /// </summary>
    private async Task ReadNumericDescriptivesAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> numericColumns, bool includeMoments)
    {
        await using var command = duckDBConnection.CreateCommand();
        var sql = new StringBuilder();
        sql.AppendLine("WITH centers AS (SELECT ");
        foreach (var column in numericColumns)
        {
            string expression = SqlIdentifier(column.Name);
            // Centering on the mean of the finite values keeps the higher moments from overflowing.
            sql.AppendLine($"AVG({expression}) FILTER (WHERE isfinite({expression})) AS {SqlIdentifier($"{column.Name}_center")},");
        }
        // Removes the trailing comma and line break that follow the last center expression.
        sql.Length -= Environment.NewLine.Length + 1;
        sql.AppendLine($" FROM {statisticsSource})");
        sql.AppendLine($"SELECT ");
        sql.AppendLine($"COUNT(*) AS {SqlIdentifier(RowCountAlias)}, ");
        foreach (var column in numericColumns)
        {
            sql.AppendLine($"COUNT({SqlIdentifier(column.Name)}) AS {SqlIdentifier($"{column.Name}_count")}, ");
            sql.AppendLine($"MIN({SqlIdentifier(column.Name)}) AS {SqlIdentifier($"{column.Name}_min")},");
            sql.AppendLine($"MAX({SqlIdentifier(column.Name)}) AS {SqlIdentifier($"{column.Name}_max")},");
            sql.AppendLine($"AVG({SqlIdentifier(column.Name)}) AS {SqlIdentifier($"{column.Name}_mean")},");
            sql.AppendLine($"MEDIAN({SqlIdentifier(column.Name)}) AS {SqlIdentifier($"{column.Name}_median")},");
            sql.AppendLine($"MODE({SqlIdentifier(column.Name)}) AS {SqlIdentifier($"{column.Name}_mode")},");
            // Standard deviation and variance use finite values only. Kurtosis and skewness do not
            // change when a constant is subtracted, so feeding them value minus center keeps their
            // result and shrinks the powers they raise.
            if (includeMoments)
            {
                string nonMissing = $"FILTER (WHERE isfinite({SqlIdentifier(column.Name)}))";
                sql.AppendLine($"STDDEV({SqlIdentifier(column.Name)}) {nonMissing} AS {SqlIdentifier($"{column.Name}_stddev")},");
                sql.AppendLine($"VARIANCE({SqlIdentifier(column.Name)}) {nonMissing} AS {SqlIdentifier($"{column.Name}_variance")},");
                string centered = $"({SqlIdentifier(column.Name)} - centers.{SqlIdentifier($"{column.Name}_center")})";
                sql.AppendLine($"KURTOSIS({centered}) {nonMissing} AS {SqlIdentifier($"{column.Name}_kurtosis")},");
                // Append without a line break leaves the comma as the very last character, which
                // the Remove below strips after the final column.
                sql.Append($"SKEWNESS({centered}) {nonMissing} AS {SqlIdentifier($"{column.Name}_skewness")},");
            }
            else
            {
                sql.AppendLine($"CAST(NULL AS DOUBLE) AS {SqlIdentifier($"{column.Name}_stddev")},");
                sql.AppendLine($"CAST(NULL AS DOUBLE) AS {SqlIdentifier($"{column.Name}_variance")},");
                sql.AppendLine($"CAST(NULL AS DOUBLE) AS {SqlIdentifier($"{column.Name}_kurtosis")},");
                sql.Append($"CAST(NULL AS DOUBLE) AS {SqlIdentifier($"{column.Name}_skewness")},");
            }
        }
        sql.Remove(sql.Length - 1, 1);
        sql.AppendLine($" FROM {statisticsSource} CROSS JOIN centers");
        command.CommandText = sql.ToString();
        Log.Verbose("Executing SQL for descriptives for numeric column. {sql}", command.CommandText);
        using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
        await using var reader = await command.ExecuteReaderAsync(operationCancellation);
        // An aggregate without GROUP BY yields exactly one row, so the loop body runs once.
        while (await reader.ReadAsync(operationCancellation))
        {
            long total = reader.GetInt64(reader.GetOrdinal(RowCountAlias));
            foreach (var column in numericColumns)
            {
                string columnName = column.Name;
                // The mean covers every non-null value including infinities. GetFiniteDoubleOrNull
                // turns any NULL or non-finite aggregate into null.
                long valid = reader.GetInt64(reader.GetOrdinal($"{columnName}_count"));
                double? min = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_min"));
                double? max = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_max"));
                double? mean = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_mean"));
                double? median = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_median"));
                double? mode = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_mode"));
                double? stddev = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_stddev"));
                double? variance = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_variance"));
                double? kurtosis = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_kurtosis"));
                double? skewness = GetFiniteDoubleOrNull(reader, reader.GetOrdinal($"{columnName}_skewness"));
                long invalid = total - valid;
                var columnStats = new SummaryStatistics
                {
                    ValidCount = valid,
                    InvalidCount = invalid,
                    Minimum = min,
                    Maximum = max,
                    Mean = mean,
                    Median = median,
                    Mode = mode,
                    StandardDeviation = stddev,
                    Variance = variance,
                    Kurtosis = kurtosis,
                    Skewness = skewness
                };
                completedCounts[columnName] = (valid, invalid);
                columnStatistics.TryAdd(columnName, columnStats);
                ChangedColumns.Add(columnName);
            }
        }
    }

    /// <summary>
    /// Builds histograms from the minimum and maximum the descriptives pass stored. It skips
    /// columns without an entry, with a non-finite bound or with maximum ≤ minimum, as for a
    /// constant column. Example: minimum 10 and maximum 50 give a width of 2.
    /// </summary>
    private async Task ProcessNumericHistogramsAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> histogramColumns)
    {
        var targets = new List<(DataColumn Column, double Minimum, double Width)>();
        foreach (var column in histogramColumns)
        {
            if (!columnStatistics.TryGetValue(column.Name, out var stats) ||
                stats.Minimum is not double minimum || stats.Maximum is not double maximum ||
                double.IsNaN(minimum) || double.IsNaN(maximum) || double.IsInfinity(minimum) ||
                double.IsInfinity(maximum) || maximum <= minimum)
                continue;
            // The difference can overflow, as with -1e308 and 1e308, which gives an infinite width
            // and skips the column.
            double width = (maximum - minimum) / HistogramBinCount;
            if (double.IsFinite(width))
                targets.Add((column, minimum, width));
        }

        // Columns without a usable range still count toward the progress total.
        processedColumnJobs += histogramColumns.Count - targets.Count;

        // Each batch of 25 targets produces 25 × 20 = 500 output columns. A failure here is
        // recorded locally and never reaches ProcessColumnsAsync.
        for (int i = 0; i < targets.Count; i += 25)
        {
            var batch = targets.Skip(i).Take(25).ToList();
            try
            {
                await ProcessHistogramBatchAsync(duckDBConnection, batch);
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException && !operationCancellation.IsCancellationRequested)
            {
                failures.Add(new StatisticsBatchFailure(batch.Select(item => item.Column.Name).ToArray(),
                    "histograms", exception.Message));
                Log.Warning(exception, "Failed computing histograms for columns {columns}",
                    string.Join(", ", batch.Select(t => t.Column.Name)));
            }
            // Every targeted column contributes to the progress total,
            // whether or not its histogram could be computed.
            processedColumnJobs += batch.Count;
            await reportProgress(i, i + batch.Count, processedColumnJobs, totalColumnJobs, "histograms");
        }
    }

    /// <summary>
    /// The inner query builds one DuckDB histogram map of bin index to count per column. The outer
    /// query unpacks bins 0–19 into columns named h_{column}_{bin}, with COALESCE giving 0 for bins
    /// that received no value.
    /// </summary>
    private async Task ProcessHistogramBatchAsync(DuckDBConnection duckDBConnection,
        List<(DataColumn Column, double Minimum, double Width)> batch)
    {
        var sql = new StringBuilder("SELECT ");
        for (int column = 0; column < batch.Count; column++)
        {
            for (int bin = 0; bin < HistogramBinCount; bin++)
                sql.Append($"COALESCE(h_{column}[{bin}], 0) AS \"h_{column}_{bin}\", ");
        }
        sql.Length -= 2;
        sql.Append(" FROM (SELECT ");
        for (int index = 0; index < batch.Count; index++)
        {
            var (column, minimum, width) = batch[index];
            sql.Append("histogram(CASE ");
            // WHEN branches run from the highest lower bound down, so the first match is the
            // highest bin whose bound is ≤ the value. With minimum 10 and width 2, a value of 15
            // fails 48 down to 16 and matches 14, which is bin 2; the maximum 50 lands in bin 19.
            for (int bin = HistogramBinCount - 1; bin >= 0; bin--)
            {
                // Round-trip invariant formatting writes the bound as an exact SQL number with a
                // '.' separator whatever the current culture.
                string lower = (minimum + (bin * width)).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                sql.Append($"WHEN CAST({SqlIdentifier(column.Name)} AS DOUBLE) >= {lower} THEN {bin} ");
            }
            sql.Append($"END) AS h_{index}, ");
        }
        sql.Length -= 2;
        sql.Append($" FROM {statisticsSource})");
        await using var command = duckDBConnection.CreateCommand();
        command.CommandText = sql.ToString();
        Log.Verbose("Executing SQL for histogram batch. {sql}", command.CommandText);
        using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
        await using var reader = await command.ExecuteReaderAsync(operationCancellation);
        if (!await reader.ReadAsync(operationCancellation))
            return;
        for (int index = 0; index < batch.Count; index++)
        {
            // The histogram is stored on the object already in columnStatistics; a column whose
            // entry is gone is skipped.
            if (!columnStatistics.TryGetValue(batch[index].Column.Name, out var stats))
                continue;
            var counts = new double[HistogramBinCount];
            for (int bin = 0; bin < HistogramBinCount; bin++)
                counts[bin] = Convert.ToDouble(reader.GetValue(reader.GetOrdinal($"h_{index}_{bin}")));
            stats.Histogram = counts.ToList();
            ChangedColumns.Add(batch[index].Column.Name);
        }
    }

    /// <summary>
    /// Two queries over the same projection: the first reads each column's range, its 1st and 99th
    /// percentiles and its value grain; the second counts values in the bins
    /// TemporalSummary.ChooseBins picks from those.
    /// </summary>
    private async Task ProcessDateSummariesBatchAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> dateColumns)
    {
        // Epoch microseconds keep different temporal types in one comparable domain.
        var targets = dateColumns
            .Where(column => columnStatistics.ContainsKey(column.Name))
            .Select(column => (Column: column, Expression: TimestampExpression(column.Name)))
            .Where(item => item.Expression is not null)
            .Select(item => (item.Column, Expression: item.Expression!))
            .ToList();
        if (targets.Count == 0)
            return;
        // Infinite timestamps become NULL, so ranges, percentiles and bins ignore them.
        string source = $"(SELECT " +
            string.Join(", ", targets.Select((target, index) =>
                $"CASE WHEN isfinite({target.Expression}) THEN {target.Expression} END AS t_{index}")) +
            $" FROM {statisticsSource})";
        // The bulk CTE takes the discrete 1st and 99th percentiles of each column's epoch
        // microseconds.
        var sql = new StringBuilder("WITH bulk AS (SELECT ");
        for (int index = 0; index < targets.Count; index++)
        {
            sql.Append($"quantile_disc(epoch_us(t_{index}), 0.01) AS low_{index}, ");
            sql.Append($"quantile_disc(epoch_us(t_{index}), 0.99) AS high_{index}, ");
        }
        sql.Length -= 2;
        sql.Append($" FROM {source}) SELECT ");
        // The finest grain over the values is taken once for all of them and once for the bulk
        // between the percentiles, so an outlier does not decide the bin step.
        for (int index = 0; index < targets.Count; index++)
        {
            // Grain codes per value: 0 has a time of day, 1 is not the first of a month, 2 falls
            // outside January, April, July or October, 3 outside January or July, 4 outside
            // January, and 5 is 1 January. MIN keeps the finest. Example: 2020-01-01, 2020-04-01
            // and 2020-07-01 give 5, 3 and 4, so 3, a three-month step.
            string grain =
                $"MIN(CASE WHEN epoch_us(t_{index}) % 86400000000 <> 0 THEN 0 WHEN day(t_{index}) <> 1 THEN 1 " +
                $"WHEN (month(t_{index}) - 1) % 3 <> 0 THEN 2 WHEN (month(t_{index}) - 1) % 6 <> 0 THEN 3 " +
                $"WHEN month(t_{index}) <> 1 THEN 4 ELSE 5 END)";
            sql.Append($"epoch_us(MIN(t_{index})) AS r_{index}_min, epoch_us(MAX(t_{index})) AS r_{index}_max, ");
            // MIN over the cross-joined one-row bulk simply lifts its constant into the aggregate
            // row.
            sql.Append($"MIN(bulk.low_{index}) AS r_{index}_low, MIN(bulk.high_{index}) AS r_{index}_high, ");
            sql.Append($"{grain} FILTER (WHERE t_{index} IS NOT NULL) AS r_{index}_grain, ");
            sql.Append($"{grain} FILTER (WHERE epoch_us(t_{index}) BETWEEN bulk.low_{index} AND bulk.high_{index}) AS r_{index}_bulk_grain, ");
        }
        sql.Length -= 2;
        sql.Append($" FROM {source} CROSS JOIN bulk");
        var computed = new List<(int Index, SummaryStatistics Stats, TemporalBins Bins, bool HasTimeOfDay)>();
        {
            await using var command = duckDBConnection.CreateCommand();
            command.CommandText = sql.ToString();
            Log.Verbose("Executing SQL for date ranges. {sql}", command.CommandText);
            using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
            await using var reader = await command.ExecuteReaderAsync(operationCancellation);
            if (!await reader.ReadAsync(operationCancellation))
                return;
            for (int index = 0; index < targets.Count; index++)
            {
                int minOrdinal = reader.GetOrdinal($"r_{index}_min");
                int maxOrdinal = reader.GetOrdinal($"r_{index}_max");
                // An all-null column has NULL bounds and gets no range.
                if (reader.IsDBNull(minOrdinal) || reader.IsDBNull(maxOrdinal) ||
                    !columnStatistics.TryGetValue(targets[index].Column.Name, out var stats))
                    continue;
                // Values outside DateTime's range skip the column rather than aborting the whole pass.
                var representable = FromEpochMicroseconds(reader.GetInt64(minOrdinal));
                if (representable is not { } minimum ||
                    FromEpochMicroseconds(reader.GetInt64(maxOrdinal)) is not { } maximum ||
                    FromEpochMicroseconds(reader.GetInt64(reader.GetOrdinal($"r_{index}_low"))) is not { } bulkLow ||
                    FromEpochMicroseconds(reader.GetInt64(reader.GetOrdinal($"r_{index}_high"))) is not { } bulkHigh)
                    continue;
                // A whole-column grain above 0 means no value has a time of day, so values are
                // formatted as dates.
                bool wholeDays = Convert.ToInt32(reader.GetValue(reader.GetOrdinal($"r_{index}_grain"))) > 0;
                // The step comes from the values between the percentiles, so a single outlying
                // timestamp with a time of day does not force second steps.
                var localStep = Convert.ToInt32(reader.GetValue(reader.GetOrdinal($"r_{index}_bulk_grain"))) switch
                {
                    0 => TemporalStep.Second,
                    1 => TemporalStep.Day,
                    2 => TemporalStep.OfMonths(1),
                    3 => TemporalStep.OfMonths(3),
                    4 => TemporalStep.OfMonths(6),
                    _ => TemporalStep.OfMonths(12)
                };
                stats.TemporalMinimum = TemporalSummary.Format(minimum, wholeDays);
                stats.TemporalMaximum = TemporalSummary.Format(maximum, wholeDays);
                ChangedColumns.Add(targets[index].Column.Name);

                // When ChooseBins returns null, the column keeps its range and gets no histogram.
                var bins = TemporalSummary.ChooseBins(minimum, maximum, bulkLow, bulkHigh, localStep);
                if (bins is not null)
                    computed.Add((index, stats, bins, wholeDays));
            }
        }
        if (computed.Count == 0)
            return;

        // Bucket indices count whole steps from the origin, in microseconds or in months.
        var select = new StringBuilder("SELECT ");
        foreach (var (index, _, bins, _) in computed)
        {
            // Bin -1 and bin bins.Count collect values before the origin and at or past the end.
            for (int bin = -1; bin <= bins.Count; bin++)
                select.Append($"COALESCE(h_{index}[{bin}], 0) AS \"h_{index}_{bin}\", ");
        }
        select.Length -= 2;
        select.Append(" FROM (SELECT ");
        foreach (var (index, _, bins, _) in computed)
        {
            // Monthly bins count months as year × 12 + month − 1, so March 2021 is 24254.
            // Otherwise origin, end and step are converted from ticks to epoch microseconds by
            // subtracting UnixEpoch.Ticks and dividing by 10.
            bool monthly = bins.Step.Months > 0;
            string expression = monthly ? $"(year(t_{index}) * 12 + month(t_{index}) - 1)"
                : $"epoch_us(t_{index})";
            string origin = Invariant(monthly ? bins.Origin : (bins.Origin - DateTime.UnixEpoch.Ticks) / 10);
            string end = Invariant(monthly ? bins.End : (bins.End - DateTime.UnixEpoch.Ticks) / 10);
            string step = Invariant(monthly ? bins.Step.Months : bins.Step.Ticks / 10);
            // // is integer division. With a one-day step of 86,400,000,000 microseconds, a value
            // 36 hours past the origin gives 129,600,000,000 // 86,400,000,000 = 1, which is bin
            // 1.
            select.Append($"histogram(CAST(CASE WHEN {expression} < {origin} THEN -1 WHEN {expression} >= {end} THEN {bins.Count} " +
                $"ELSE ({expression} - {origin}) // {step} END AS INTEGER)) AS h_{index}, ");
        }
        select.Length -= 2;
        select.Append($" FROM {source})");
        {
            // The bins come from the timestamp pass above, so one scan serves them all.
            await using var command = duckDBConnection.CreateCommand();
            command.CommandText = select.ToString();
            Log.Verbose("Executing SQL for date histograms. {sql}", command.CommandText);
            using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
            await using var reader = await command.ExecuteReaderAsync(operationCancellation);
            if (!await reader.ReadAsync(operationCancellation))
                return;
            foreach (var (index, stats, bins, wholeDays) in computed)
            {
                // Only bins 0 to Count − 1 become the histogram, and the below and above counts
                // are stored only when positive.
                var counts = new double[bins.Count];
                for (int bin = 0; bin < bins.Count; bin++)
                    counts[bin] = Convert.ToDouble(reader.GetValue(reader.GetOrdinal($"h_{index}_{bin}")));
                long below = Convert.ToInt64(reader.GetValue(reader.GetOrdinal($"h_{index}_-1")));
                long above = Convert.ToInt64(reader.GetValue(reader.GetOrdinal($"h_{index}_{bins.Count}")));
                stats.Histogram = counts.ToList();
                // The start is written without a time when the column holds whole days or the
                // start falls at midnight.
                stats.HistogramStart = TemporalSummary.Format(bins.Start,
                    wholeDays || bins.Start.TimeOfDay == TimeSpan.Zero);
                stats.HistogramStep = bins.Step.ToString();
                stats.HistogramBelow = below > 0 ? below : null;
                stats.HistogramAbove = above > 0 ? above : null;
            }
        }
    }

    /// <summary>
    /// Chooses the SQL that turns a column into a plain timestamp from its physical type. TRY_CAST
    /// gives NULL for values that fail to convert, and a TIMESTAMP WITH TIME ZONE goes through its
    /// absolute epoch microseconds. Any other type returns null and the column gets no temporal
    /// summary.
    /// </summary>
    private string? TimestampExpression(string columnName)
    {
        string identifier = SqlIdentifier(columnName);
        return physicalTypes.GetValueOrDefault(columnName) switch
        {
            "DATE" or "TIMESTAMP" or "TIMESTAMP_S" or "TIMESTAMP_MS" or "TIMESTAMP_NS" =>
                $"TRY_CAST({identifier} AS TIMESTAMP)",
            "TIMESTAMP WITH TIME ZONE" =>
                $"make_timestamp(epoch_us({identifier}))",
            _ => null
        };
    }

    /// <summary>
    /// Checks the bounds before multiplying by 10, so the tick arithmetic cannot overflow. 0 gives
    /// 1970-01-01 and 1,000,000 gives one second later. Values outside DateTime's range return
    /// null, and the DateTime has an unspecified Kind.
    /// </summary>
    private static DateTime? FromEpochMicroseconds(long microseconds)
    {
        long minimum = (DateTime.MinValue.Ticks - DateTime.UnixEpoch.Ticks) / 10;
        long maximum = (DateTime.MaxValue.Ticks - DateTime.UnixEpoch.Ticks) / 10;
        return microseconds < minimum || microseconds > maximum ? null
            : new DateTime(DateTime.UnixEpoch.Ticks + microseconds * 10);
    }

    /// <summary>
    /// Invariant formatting keeps group separators and culture-specific signs out of SQL literals.
    /// </summary>
    private static string Invariant(long value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private async Task ProcessValidFrequencyColumnsBatchAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> columns)
    {
        await ProcessFrequencyColumnsBatchAsync(duckDBConnection, columns, isForValid: true);
    }

    private async Task ProcessInvalidFrequencyColumnsBatchAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> columns)
    {
        await ProcessFrequencyColumnsBatchAsync(duckDBConnection, columns, isForValid: false);
    }

    /// <summary>
    /// Groups target columns by the column actually read, then reads every value frequency of all
    /// those columns in one UNPIVOT query and hands each target its own copy of the list.
    /// </summary>
    private async Task ProcessFrequencyColumnsBatchAsync(DuckDBConnection duckDBConnection,
        List<DataColumn> columns, bool isForValid)
    {
        if (columns.Count == 0)
            return;

        // Invalid frequencies are read from a column's first missing-values column, which several columns may share.
        var targetsBySource = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var column in columns)
        {
            // Columns whose source name is blank, including those without missing-values columns
            // in the invalid case, are skipped.
            string? sourceName = isForValid
                ? column.Name
                : column.MissingValuesColumnNames?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(sourceName))
                continue;
            if (!targetsBySource.TryGetValue(sourceName, out var targetNames))
            {
                targetNames = [];
                targetsBySource[sourceName] = targetNames;
            }
            targetNames.Add(column.Name);
        }
        if (targetsBySource.Count == 0)
            return;

        var sourceNames = targetsBySource.Keys.ToList();
        // Casting to VARCHAR lets columns of different types share one UNPIVOT value column, and
        // the alias keeps the original name so unpivot_name matches the dictionary keys.
        string safeColumnNames = string.Join(", ", sourceNames.Select(name =>
            $"CAST({SqlIdentifier(name)} AS VARCHAR) AS {SqlIdentifier(name)}"));
        string unpivotColumns = string.Join(", ", sourceNames.Select(SqlIdentifier));
        string sql = $@"    WITH src AS (
        SELECT {safeColumnNames}
        FROM {statisticsSource}
    )
    SELECT unpivot_name, unpivot_value, COUNT(*) AS frequency
    FROM src UNPIVOT (unpivot_value FOR unpivot_name IN ({unpivotColumns}))
    WHERE unpivot_value IS NOT NULL
    GROUP BY unpivot_name, unpivot_value";

        await using var command = duckDBConnection.CreateCommand();
        command.CommandText = sql;

        Log.Verbose("Executing SQL for frequencies batch. {sql}", sql);

        var frequencies = new Dictionary<string, List<CategoryStatistic>>(StringComparer.Ordinal);
        using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
        await using (var reader = await command.ExecuteReaderAsync(operationCancellation))
        {
            while (await reader.ReadAsync(operationCancellation))
            {
                string columnName = reader.GetString(0);
                // Values are rewritten as doubles when any target sharing this source is a
                // floating-point column.
                string notation = FrequencyNotation(reader.GetValue(1)?.ToString() ?? string.Empty,
                    targetsBySource[columnName].Any(floatingPointColumns.Contains));
                long frequency = reader.GetInt64(2);

                if (!frequencies.TryGetValue(columnName, out var categoryStatistics))
                {
                    categoryStatistics = [];
                    frequencies[columnName] = categoryStatistics;
                }

                categoryStatistics.Add(new CategoryStatistic
                {
                    Notation = notation,
                    Frequency = frequency
                });
            }
        }

        // Each target gets a separate list copy, and a source with no non-null values gives an
        // empty list.
        foreach (var (sourceName, targetNames) in targetsBySource)
        {
            var sourceStatistics = frequencies.TryGetValue(sourceName, out var found)
                ? found
                : new List<CategoryStatistic>();
            foreach (var targetName in targetNames)
                StoreFrequencyStatistics(targetName, sourceStatistics.ToList(), isForValid);
        }
    }

    /// <summary>
    /// Only for floating-point columns, text that parses as a finite double is rewritten in
    /// round-trip form, so "2.50" becomes "2.5". Anything else is returned unchanged.
    /// </summary>
    private static string FrequencyNotation(string text, bool floatingPoint) =>
        floatingPoint && double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : text;

    /// <summary>
    /// Records a column's category frequencies, creating its statistics when no earlier pass has.
    /// </summary>
    private void StoreFrequencyStatistics(string columnName, List<CategoryStatistic> categoryStatistics,
        bool isForValid)
    {
        // Only valid frequencies are kept for CompletedColumns.
        if (isForValid)
            completedFrequencies[columnName] = categoryStatistics;
        ChangedColumns.Add(columnName);
        if (!columnStatistics.TryGetValue(columnName, out var riskyStats))
        {
            riskyStats = isForValid
                ? new SummaryStatistics { ValidCategoryStatistics = categoryStatistics }
                : new SummaryStatistics { InvalidCategoryStatistics = categoryStatistics };
            columnStatistics.TryAdd(columnName, riskyStats);
        }
        else if (isForValid)
            riskyStats.ValidCategoryStatistics = categoryStatistics;
        else
            riskyStats.InvalidCategoryStatistics = categoryStatistics;
    }

    private static double? GetFiniteDoubleOrNull(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return null;
        double value = Convert.ToDouble(reader.GetValue(ordinal));
        return double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// Quotes an identifier and doubles embedded double quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string SqlIdentifier(string name) => $"\"{name.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Quotes a string literal and doubles embedded single quotes, so it's becomes 'it''s'.
    /// </summary>
    internal static string SqlStringLiteral(string value) => $"'{value.Replace("'", "''")}'";

    /// <summary>
    /// Runs caller SQL on its own in-memory connection, replacing each {{data}} with a read_parquet
    /// call on the file. Any exception, cancellation included, is returned as its message text
    /// instead of thrown. The log records the SQL before that replacement.
    /// </summary>
    public async Task<string> RunSqlQuery(string sql)
    {
        var connectionString = @"Data Source=:memory:";
        using var duckDBConnection = new DuckDBConnection(connectionString);
        await duckDBConnection.OpenAsync(operationCancellation);
        using var command = duckDBConnection.CreateCommand();
        command.CommandText = sql.Replace("{{data}}", $"read_parquet({SqlStringLiteral(parquetFileName)}) ");
        Log.Debug("Executing SQL. {sql}", sql);
        try
        {
            using var cancellationRegistration = operationCancellation.Register(() => command.Cancel());
            using var queryResult = await command.ExecuteReaderAsync(operationCancellation);
            return GetQueryResultsAsString(queryResult);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Writes a header line of column names, then one line per row, with each value followed by a
    /// space and database nulls written as NULL.
    /// </summary>
    private static string GetQueryResultsAsString(DbDataReader queryResult)
    {
        StringBuilder result = new StringBuilder();
        for (int i = 0; i < queryResult.FieldCount; i++)
        {
            string name = queryResult.GetName(i);
            result.Append($"{name} ");
        }

        result.AppendLine();

        while (queryResult.Read())
        {
            for (int i = 0; i < queryResult.FieldCount; i++)
            {
                var value = queryResult.GetValue(i);
                if (value == DBNull.Value)
                    result.Append("NULL");
                else
                    result.Append(value);
                result.Append(" ");
            }

            result.AppendLine();
        }

        return result.ToString();
    }
}
