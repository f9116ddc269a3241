/*
 * Counts, for each column that names a missing value column, the rows where both that column and
 * its missing value column are NULL, and reports each column whose count is above zero. Candidates
 * are gathered from metadata first. One connection then runs a single aggregate query for each
 * batch of up to 32 columns against the Parquet file, and results are read by position in batch
 * order. Failed batches are logged and collected; the run throws only when all candidates failed,
 * and partial failure adds one extra finding.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;
using DuckDB.NET.Data;
using Serilog;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Finds variables that contain missing cases but whose own definitions don't
/// say so.
/// </summary>
/// <remarks>
/// Uses the first declared missing value column of each variable: a cell counts
/// as undefined when both the value and its missing value column are empty.
/// </remarks>
public class MissingValueDefinition : IDataCurationCheck
{
    public int Id => 106;
    public string Name => "Missing value definition";
    public string Description => "Variables with missing cases should define missing values";
    public CurationCheckGroup Group => CurationCheckGroup.Data;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Issue;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => [
        "https://datadocumentation.org/ns/datadoc#DataColumn",
        "https://datadocumentation.org/ns/datadoc#ValueLabels"];
    public IReadOnlyList<string> DependsOnPropertyUris => [
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues",
        "https://datadocumentation.org/ns/datadoc#missingValuesColumnNames"];

    private const int ColumnsPerQuery = 32;

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        DataCheckRequest request, Action<int, int>? reportProgress, CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();
        // Each entry keeps the entity for the navigation target, the column name, and the first
        // missing value column name.
        var candidates = new List<(EntityResponse Column, string ColumnName, string MissingColumnName)>();
        foreach (var column in request.Context.Columns)
        {
            if (column.GetIsFlaggedMissingValues(request.Context.MetadataContext)) { continue; }
            // A null list becomes empty, so FirstOrDefault yields null and the column is skipped;
            // only the first listed missing value column is used, and any later ones are ignored.
            var missingColumnName = (column.GetMissingValuesColumnNames(request.Context.MetadataContext) ?? [])
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(missingColumnName)) { continue; }
            candidates.Add((column, column.GetName(request.Context.MetadataContext), missingColumnName));
        }

        // The connection is opened even when there are no candidates; the loop then never runs,
        // and the result has no findings and zero items examined.
        using var connection = await CurationCheckHelpers.OpenDataConnectionAsync(cancellationToken);
        var parquetSource = CurationCheckHelpers.SqlStringLiteral(request.ParquetFilePath);

        var itemsExamined = 0;
        var processedColumns = 0;
        var failedColumnNames = new List<string>();
        Exception? lastError = null;
        foreach (var chunk in candidates.Chunk(ColumnsPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(processedColumns, candidates.Count);
            // A CASE without ELSE yields NULL for every other row, and COUNT skips NULLs. Each
            // term therefore counts only rows where the value and its missing value column are
            // both empty; a NULL value with a code in the missing column is not counted.
            var selectList = string.Join(", ", chunk.Select(candidate =>
                $"COUNT(CASE WHEN {CurationCheckHelpers.SqlIdentifier(candidate.ColumnName)} IS NULL " +
                $"AND {CurationCheckHelpers.SqlIdentifier(candidate.MissingColumnName)} IS NULL THEN 1 END)"));
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT " + selectList + " FROM " + parquetSource;
            try
            {
                using var reader = await CurationCheckHelpers.ExecuteReaderAsync(
                    connection, command,
                    fraction => reportProgress?.Invoke(
                        processedColumns + (int)Math.Floor(fraction * chunk.Length), candidates.Count),
                    cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    for (var index = 0; index < chunk.Length; index++)
                    {
                        itemsExamined++;
                        var missingCount = reader.GetInt64(index);
                        // Any nonzero count gives a finding that carries only a navigation target
                        // to the variable, with no action attached.
                        if (missingCount != 0)
                        {
                            findings.Add(new CurationFinding
                            {
                                Id = CurationCheckHelpers.MakeId(Id, chunk[index].ColumnName),
                                CheckId = Id,
                                Location = chunk[index].ColumnName,
                                Summary = $"{missingCount} undefined empty cells",
                                Body = $"{chunk[index].ColumnName} contains {missingCount} empty cell(s) with no user-defined missing value. " +
                                    "Define missing values on the variable so exports carry the definition.",
                                NavigationTargets = [CurationCheckHelpers.VariableTarget(chunk[index].Column)],
                            });
                        }
                    }
                }
            }
            catch (DuckDBException exception) when (!cancellationToken.IsCancellationRequested)
            {
                failedColumnNames.AddRange(chunk.Select(candidate => candidate.ColumnName));
                lastError = exception;
                Log.Error(exception, "Error checking for null values in columns {ColumnNames} in parquet file {ParquetFileName}",
                    chunk.Select(candidate => candidate.ColumnName), request.ParquetFilePath);
            }
            // Advanced after failures too, so progress still ends at the candidate total.
            processedColumns += chunk.Length;
            reportProgress?.Invoke(processedColumns, candidates.Count);
        }
        await connection.CloseAsync();
        // Only a run where every candidate failed throws; an empty candidate list passes the Count
        // > 0 guard and returns normally.
        if (candidates.Count > 0 && failedColumnNames.Count == candidates.Count)
        {
            throw new InvalidOperationException("Could not query the data for any variable with missing cases.", lastError);
        }
        if (failedColumnNames.Count > 0)
        {
            findings.Add(CurationCheckHelpers.MakeQueryFailureFinding(Id, failedColumnNames));
        }
        return new CurationCheckOutcome(findings, itemsExamined, "Every variable with missing cases defines its missing values.");
    }
}
