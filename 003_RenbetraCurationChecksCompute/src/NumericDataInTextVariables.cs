/*
 * Finds text-typed columns whose every non-null value parses as a number, by querying the Parquet
 * file through DuckDB. Candidate columns are those typed String and not flagged for missing
 * values. They are processed in chunks, one aggregate SELECT per chunk returning two counts per
 * column. A chunk whose query throws a DuckDBException is recorded, and progress still advances
 * past it. The failures become one query-failure finding, or an exception if every candidate
 * failed.
 */
using Renbetra.CurationChecks.Compute;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;
using DuckDB.NET.Data;
using Serilog;

namespace Renbetra.CurationChecks.Compute;

public class NumericDataInTextVariables : IDataCurationCheck
{
    public int Id => 112;
    public string Name => "Numeric data in text variables";
    public string Description => "Text variables whose values are entirely numeric";
    public CurationCheckGroup Group => CurationCheckGroup.Data;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => new[] { "https://datadocumentation.org/ns/datadoc#DataColumn" };
    public IReadOnlyList<string> DependsOnPropertyUris => new[]
    {
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues",
        "https://datadocumentation.org/ns/datadoc#dataType"
    };

    /// <summary>Maximum number of columns inspected by a single DuckDB query.</summary>
    private const int ColumnsPerQuery = 32;

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        DataCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();

        // Columns flagged for missing values are excluded: their missing value codes (999, -1,
        // "N/A", and the like) are often numeric even though the underlying variable is text.
        var candidates = request.Context.Columns
            .Where(column => !column.GetIsFlaggedMissingValues(request.Context.MetadataContext))
            .Where(column => column.GetDataType(request.Context.MetadataContext) == global::Renbetra.Catalog.Domain.DataType.String)
            .ToList();

        using var connection = await CurationCheckHelpers.OpenDataConnectionAsync(cancellationToken);
        var parquetSource = CurationCheckHelpers.SqlStringLiteral(request.ParquetFilePath);

        // Only columns from chunks whose query succeeded and returned a row are counted here,
        // while processedColumns advances for every chunk, failed or not.
        var itemsExamined = 0;
        var processedColumns = 0;
        var failedColumnNames = new List<string>();
        Exception? lastError = null;
        // Chunk yields arrays of up to ColumnsPerQuery columns, so 70 candidates become chunks of
        // 32, 32 and 6, which means three queries.
        foreach (var chunk in candidates.Chunk(ColumnsPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(processedColumns, candidates.Count);

            var names = chunk.Select(column => column.GetName(request.Context.MetadataContext)).ToArray();

            // For each column, counts the non-missing (non-null) rows and those that parse as a
            // number. A column is reported when every non-null row is numeric.
            var countColumns = string.Join(", ", names.Select(name =>
            {
                var quoted = CurationCheckHelpers.SqlIdentifier(name);
                // COUNT ignores NULLs and TRY_CAST yields NULL when a value does not cast, so the
                // second count is the number of numeric rows. Each column therefore takes two
                // result columns, in order.
                return $"COUNT({quoted}), COUNT(TRY_CAST({quoted} AS DOUBLE))";
            }));

            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {countColumns} FROM {parquetSource}";
            try
            {
                // Progress inside a chunk scales the query's completed fraction to the chunk
                // length: with 32 columns already done, fraction 0.5 and a chunk of 32, it reports
                // 48 of candidates.Count.
                using var reader = await CurationCheckHelpers.ExecuteReaderAsync(
                    connection,
                    command,
                    fraction => reportProgress?.Invoke(processedColumns + (int)Math.Floor(fraction * chunk.Length), candidates.Count),
                    cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    for (var columnIndex = 0; columnIndex < chunk.Length; columnIndex++)
                    {
                        itemsExamined++;
                        // Ordinals follow the pairs built above: the column at chunk index 3 reads
                        // its total from ordinal 6 and its numeric count from ordinal 7.
                        var totalCount = reader.GetInt64(2 * columnIndex);
                        var numericCount = reader.GetInt64(2 * columnIndex + 1);
                        // The non-zero test keeps all-null or empty columns out, since for them 0
                        // == 0 would otherwise flag the column.
                        if (totalCount != 0 && numericCount == totalCount)
                        {
                            var column = chunk[columnIndex];
                            var columnName = names[columnIndex];
                            findings.Add(new CurationFinding
                            {
                                Id = CurationCheckHelpers.MakeId(Id, columnName),
                                CheckId = Id,
                                Location = columnName,
                                Summary = "All values numeric",
                                Body = $"{columnName} is typed as text but every value is numeric. Consider a numeric type.",
                                FixNote = "This fix requires editing the data. Support for data edits will be available in a future version of this application.",
                                NavigationTargets = [CurationCheckHelpers.VariableTarget(column)]
                            });
                        }
                    }
                }
            }
            catch (DuckDBException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // One query covers the whole chunk, so every name in it is marked failed. The when
                // filter lets cancellation-time errors propagate instead of being recorded.
                failedColumnNames.AddRange(names);
                lastError = exception;
                Log.Error(exception, "Error checking numeric data in text variables {ColumnNames} in parquet file {ParquetFileName}",
                    names, request.ParquetFilePath);
            }
            processedColumns += chunk.Length;
            reportProgress?.Invoke(processedColumns, candidates.Count);
        }

        await connection.CloseAsync();

        // The check throws only when every candidate failed. With no candidates it returns
        // normally with zero items examined.
        if (candidates.Count > 0 && failedColumnNames.Count == candidates.Count)
        {
            throw new InvalidOperationException("Could not check any text variable.", lastError);
        }

        if (failedColumnNames.Count > 0)
        {
            // A partial failure is reported as one finding that lists the failed column names,
            // next to the findings from the chunks that succeeded.
            findings.Add(CurationCheckHelpers.MakeQueryFailureFinding(Id, failedColumnNames));
        }

        return new CurationCheckOutcome(findings, itemsExamined, "No text variables contain purely numeric values.");
    }
}
