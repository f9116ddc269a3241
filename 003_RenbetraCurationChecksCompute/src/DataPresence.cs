/*
 * Checks, for each variable not flagged as having missing values, whether its column in a Parquet
 * file holds at least one non-NULL value. It asks DuckDB for COUNT(*) plus one COUNT(column) per
 * variable. Columns are queried in batches, and each batch's counts become "No data" findings; a
 * failing batch is logged and remembered instead of stopping the run. After all batches, if every
 * column failed an exception is raised, a partial failure adds one query-failure finding, and the
 * findings are returned with the number of variables examined.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;
using DuckDB.NET.Data;
using Serilog;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Flags variables that contain no data values at all (every cell is <c>NULL</c>).
/// </summary>
/// <remarks>
/// Variables flagged as having missing values are skipped.
/// </remarks>
public class DataPresence : IDataCurationCheck
{
    /// <summary>
    /// Upper bound on COUNT expressions in one SELECT; for example, 150 columns give three queries
    /// of 64, 64 and 22 columns.
    /// </summary>
    private const int ColumnsPerQuery = 64;

    /// <inheritdoc />
    public int Id => 113;

    /// <inheritdoc />
    public string Name => "Data presence";

    /// <inheritdoc />
    public string Description => "Every variable should contain at least one value";

    /// <inheritdoc />
    public CurationCheckGroup Group => CurationCheckGroup.Data;

    /// <inheritdoc />
    public CurationCheckSeverity Severity => CurationCheckSeverity.Issue;

    /// <inheritdoc />
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;

    /// <inheritdoc />
    public IReadOnlyList<string> TargetShapeUris => new[]
    {
        "https://datadocumentation.org/ns/datadoc#DataFrame",
        "https://datadocumentation.org/ns/datadoc#DataColumn",
    };

    /// <inheritdoc />
    public IReadOnlyList<string> DependsOnPropertyUris => new[]
    {
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues",
    };

    /// <inheritdoc />
    public async Task<CurationCheckOutcome> PerformCheckAsync(
        DataCheckRequest request, Action<int, int>? reportProgress, CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();

        using var connection = await CurationCheckHelpers.OpenDataConnectionAsync(cancellationToken);

        // Variables flagged as having missing values are skipped.
        var columns = request.Context.Columns
            .Where(column => !column.GetIsFlaggedMissingValues(request.Context.MetadataContext))
            .ToList();

        // The file path is embedded as a SQL string literal, so the FROM clause reads the Parquet
        // file directly.
        var parquetSource = CurationCheckHelpers.SqlStringLiteral(request.ParquetFilePath);
        var itemsExamined = 0;
        var processedColumns = 0;
        var failedColumnNames = new List<string>();
        Exception? lastError = null;

        foreach (var chunk in columns.Chunk(ColumnsPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is measured in columns, not chunks, against the count left after filtering
            // out flagged variables.
            reportProgress?.Invoke(processedColumns, columns.Count);

            var names = chunk.Select(column => column.GetName(request.Context.MetadataContext)).ToArray();
            // COUNT(column) counts only non-NULL cells, so a zero means every cell is NULL; each
            // name passes through SqlIdentifier before entering the SQL text.
            var countList = string.Join(", ", names.Select(name => $"COUNT({CurationCheckHelpers.SqlIdentifier(name)})"));

            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*), {countList} FROM {parquetSource}";

            try
            {
                // The callback scales the query's completion fraction to the chunk: with 128
                // columns already done, a 64-column chunk at 0.5 reports 160.
                using var reader = await CurationCheckHelpers.ExecuteReaderAsync(
                    connection, command,
                    fraction => reportProgress?.Invoke(
                        processedColumns + (int)Math.Floor(fraction * chunk.Length), columns.Count),
                    cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    // Column 0 holds COUNT(*); the per-variable counts follow at index + 1, in the
                    // same order as names.
                    var totalRows = reader.GetInt64(0);
                    for (var index = 0; index < chunk.Length; index++)
                    {
                        itemsExamined++;
                        var valuesPresent = reader.GetInt64(index + 1);
                        // A file with no rows produces no findings, since totalRows must be
                        // positive before a zero count is flagged.
                        if (totalRows > 0 && valuesPresent <= 0)
                        {
                            findings.Add(new CurationFinding
                            {
                                Id = CurationCheckHelpers.MakeId(Id, names[index]),
                                CheckId = Id,
                                Location = names[index],
                                Summary = "No data",
                                Body = $"{names[index]} contains no valid data.",
                                FixNote = "This fix requires editing the data. Support for data edits will be available in a future version of this application.",
                                NavigationTargets = new[]
                                {
                                    CurationCheckHelpers.VariableTarget(chunk[index]),
                                },
                            });
                        }
                    }
                }
            }
            catch (DuckDBException error) when (!cancellationToken.IsCancellationRequested)
            {
                // The whole chunk is recorded as failed because one query covers all its columns;
                // the exception filter lets errors raised after cancellation propagate instead.
                failedColumnNames.AddRange(names);
                lastError = error;
                Log.Error(error, "Error checking data presence for columns {ColumnNames} in parquet file {ParquetFileName}", names, request.ParquetFilePath);
            }

            // Advanced after a failure too, so progress still reaches the total.
            processedColumns += chunk.Length;
            reportProgress?.Invoke(processedColumns, columns.Count);
        }

        await connection.CloseAsync();

        // If every column failed, the check could not proceed at all, so report that as an error
        // rather than silently returning no findings.
        if (columns.Count > 0 && failedColumnNames.Count == columns.Count)
        {
            // Only the most recent DuckDB error is attached as the inner exception.
            throw new InvalidOperationException("Could not check data presence for any variable.", lastError);
        }

        if (failedColumnNames.Count > 0)
        {
            findings.Add(CurationCheckHelpers.MakeQueryFailureFinding(Id, failedColumnNames));
        }

        // itemsExamined counts only columns whose query succeeded, so failed columns are not
        // included in the pass note's number.
        return new CurationCheckOutcome(findings, itemsExamined,
            PassNote: $"All {itemsExamined} variables contain data.");
    }
}
