/*
 * Flags data-frame columns that have no label set yet hold between one and ten distinct values,
 * which suggests an unlabelled category set. PerformCheckAsync first narrows the context's columns
 * to candidates. It then queries the Parquet file through DuckDB in chunks of up to sixteen
 * columns, with one COUNT(DISTINCT) per column in a single result row. Each count in range becomes
 * a finding, while a chunk whose query raises a DuckDB error adds its column names to a failure
 * list and the loop continues. If every candidate failed, the method throws; otherwise the
 * failures become one extra finding.
 */
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using DuckDB.NET.Data;
using Serilog;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Variables whose distinct values suggest a fixed category set, for which no
/// label set exists.
/// </summary>
public class CategoricalVariableDetection : IDataCurationCheck
{
    /// <summary>
    /// A variable with more distinct values than this does not look
    /// categorical.
    /// </summary>
    private const int MaxDistinctValuesForCategorical = 10;

    /// <summary>
    /// Distinct-value counts per DuckDB query.
    /// </summary>
    private const int ColumnsPerQuery = 16;

    public int Id => 111;
    public string Name => "Categorical variable detection";
    public string Description => "Variables that look categorical but lack a label set";
    public CurationCheckGroup Group => CurationCheckGroup.Data;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Issue;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => ["https://datadocumentation.org/ns/datadoc#DataColumn"];
    public IReadOnlyList<string> DependsOnPropertyUris =>
    [
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues",
        "https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier"
    ];

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        DataCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();
        await using var connection = await CurationCheckHelpers.OpenDataConnectionAsync(cancellationToken);

        // Only variables that are not flagged as missing values and have no
        // label set are candidates.
        var candidates = request.Context.Columns
            .Where(column => !column.GetIsFlaggedMissingValues(request.Context.MetadataContext))
            .Where(column =>
            {
                var labelsIdentifier = column.GetValueLabelsIdentifier(request.Context.MetadataContext);
                // A label identifier of Guid.Empty is treated the same as a missing one, so such
                // columns stay candidates.
                return labelsIdentifier is null || labelsIdentifier == Guid.Empty;
            })
            .ToList();

        // The path is quoted as a SQL string literal so DuckDB can read the Parquet file directly
        // in the FROM clause.
        var parquetSource = CurationCheckHelpers.SqlStringLiteral(request.ParquetFilePath);
        var itemsExamined = 0;
        var processedColumns = 0;
        var failedColumnNames = new List<string>();
        Exception? lastError = null;
        // For example, 40 candidates are split into queries of 16, 16 and 8 columns.
        foreach (var chunk in candidates.Chunk(ColumnsPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(processedColumns, candidates.Count);
            var names = chunk
                .Select(column => column.GetName(request.Context.MetadataContext))
                .ToArray();
            // The count expressions follow the order of names, so reader ordinal i matches
            // names[i] and chunk[i].
            var distinctCountColumns = string.Join(", ", names.Select(name =>
                $"COUNT(DISTINCT {CurationCheckHelpers.SqlIdentifier(name)})"));
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT {distinctCountColumns} FROM {parquetSource}";
                try
                {
                    // The query's completed fraction is turned into a column count; with 16
                    // columns already processed, an 8-column chunk at fraction 0.5 reports 20.
                    await using var reader = await CurationCheckHelpers.ExecuteReaderAsync(
                        connection,
                        command,
                        fraction => reportProgress?.Invoke(
                            processedColumns + (int)Math.Floor(fraction * chunk.Length),
                            candidates.Count),
                        cancellationToken);
                    // The aggregate query yields a single row, and if no row is read, no column of
                    // this chunk counts as examined.
                    if (await reader.ReadAsync(cancellationToken))
                    {
                        for (var i = 0; i < chunk.Length; i++)
                        {
                            itemsExamined++;
                            var distinctCount = reader.GetInt64(i);
                            // A count of zero, as for a column whose values are all NULL, falls
                            // outside the range and is not reported.
                            if (distinctCount > 0 && distinctCount <= MaxDistinctValuesForCategorical)
                            {
                                findings.Add(new CurationFinding
                                {
                                    Id = CurationCheckHelpers.MakeId(Id, names[i]),
                                    CheckId = Id,
                                    Location = names[i],
                                    Summary = $"{distinctCount} distinct values",
                                    Body = $"{names[i]} holds {distinctCount} distinct values and no label set. " +
                                        "If the values are categories, attach a label set; if not, dismiss this suggestion.",
                                    NavigationTargets = [CurationCheckHelpers.VariableTarget(chunk[i])]
                                });
                            }
                        }
                    }
                }
                catch (DuckDB.NET.Data.DuckDBException exception)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter catches DuckDB errors only while the operation is not cancelled,
                    // so a failure caused by cancellation propagates instead of being recorded
                    // here.
                    failedColumnNames.AddRange(names);
                    lastError = exception;
                    Log.Error(exception,
                        "Error counting distinct values for columns {ColumnNames} in parquet file {ParquetFileName}",
                        names, request.ParquetFilePath);
                }
            }

            // The counter advances even for a failed chunk, so the final progress report reaches
            // candidates.Count.
            processedColumns += chunk.Length;
            reportProgress?.Invoke(processedColumns, candidates.Count);
        }

        await connection.CloseAsync();

        // With no candidates this condition is false and an empty outcome is returned; the inner
        // exception is the error from the last failed chunk.
        if (candidates.Count > 0 && failedColumnNames.Count == candidates.Count)
        {
            throw new InvalidOperationException(
                "Could not count distinct values for any variable.",
                lastError);
        }

        if (failedColumnNames.Count > 0)
        {
            findings.Add(CurationCheckHelpers.MakeQueryFailureFinding(Id, failedColumnNames));
        }

        // itemsExamined counts only columns from chunks whose query returned a row, so it can be
        // smaller than the candidate count.
        return new CurationCheckOutcome(findings, itemsExamined, "No unlabeled categorical candidates.");
    }
}
