/*
 * Flags columns whose values are complete and all distinct, and suggests them as identifier
 * variables. It opens one data connection and counts the records in the Parquet file. It then
 * keeps only the columns that are neither flagged for missing values nor already identifiers. For
 * each batch of those columns it runs a COUNT(DISTINCT) query and compares each result with the
 * record count. A batch that fails is logged and its columns are collected; the run throws only
 * when every candidate failed, and otherwise lists the failed names in one extra finding beside
 * the matches.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;
using DuckDB.NET.Data;
using Serilog;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Finds variables that appear to be unique identifiers (complete, unique) but
/// are not yet marked.
/// </summary>
public class KeyVariableDetection : IDataCurationCheck
{
    public int Id => 110;
    public string Name => "Key/identifier variable detection";
    public string Description => "Complete, unique variables that look like identifiers";
    public CurationCheckGroup Group => CurationCheckGroup.Structure;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Issue;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => ["https://datadocumentation.org/ns/datadoc#DataColumn"];
    public IReadOnlyList<string> DependsOnPropertyUris => [
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues",
        "https://datadocumentation.org/ns/datadoc#variableRole"];

    /// <summary>Columns checked per query, which bounds each query's scan memory.</summary>
    private const int ColumnsPerQuery = 16;

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        DataCheckRequest request, Action<int, int>? reportProgress, CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();

        using var connection = await CurationCheckHelpers.OpenDataConnectionAsync(cancellationToken);
        var parquetSource = CurationCheckHelpers.SqlStringLiteral(request.ParquetFilePath);

        var recordCount = 0L;
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM " + parquetSource;
            // Cancelling the token also aborts the running count query, not only the awaits around
            // it.
            using var registration = cancellationToken.Register(command.Cancel);
            recordCount = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));
        }
        catch (DuckDBException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException("Could not read the data file.", exception);
        }

        // A dataset of at most one record has no identifier worth finding.
        if (recordCount <= 1)
        {
            return new CurationCheckOutcome([], 0, "No unmarked identifier candidates.");
        }

        // Columns flagged as holding missing values, and columns already marked as identifier,
        // never become candidates, so a marked column is not suggested again.
        var candidates = request.Context.Columns
            .Where(column => !column.GetIsFlaggedMissingValues(request.Context.MetadataContext))
            .Where(column => column.GetVariableRole(request.Context.MetadataContext) != VariableRole.Identifier)
            .ToList();

        var itemsExamined = 0;
        var processedColumns = 0;
        var failedColumnNames = new List<string>();
        Exception? lastError = null;
        foreach (var chunk in candidates.Chunk(ColumnsPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(processedColumns, candidates.Count);
            var columnNames = chunk.Select(column => column.GetName(request.Context.MetadataContext)).ToArray();
            // The select list keeps chunk order, so reader ordinal index lines up with both
            // chunk[index] and columnNames[index].
            var selectList = string.Join(", ", columnNames.Select(name =>
                "COUNT(DISTINCT " + CurationCheckHelpers.SqlIdentifier(name) + ")"));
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
                        var distinctCount = reader.GetInt64(index);
                        // COUNT(DISTINCT) skips NULLs, so equality with the record count means
                        // there are no empty cells and no repeats: 1000 records with 1000 distinct
                        // values match, while 999 distinct values plus one NULL do not.
                        if (distinctCount == recordCount)
                        {
                            findings.Add(new CurationFinding
                            {
                                Id = CurationCheckHelpers.MakeId(Id, columnNames[index]),
                                CheckId = Id,
                                Location = columnNames[index],
                                Summary = "All values unique",
                                Body = $"{columnNames[index]} has all unique values ({distinctCount} distinct in {recordCount} records) " +
                                    "and may be the identifier for this file.",
                                NavigationTargets = [CurationCheckHelpers.VariableTarget(chunk[index])],
                                Fixes = [new MarkIdentifierVariableFix
                                {
                                    ActionLabel = "Mark as identifier variable", IsPrimary = true, ColumnId = chunk[index].Id,
                                }],
                            });
                        }
                    }
                }
            }
            catch (DuckDBException exception) when (!cancellationToken.IsCancellationRequested)
            {
                failedColumnNames.AddRange(columnNames);
                lastError = exception;
                Log.Error(exception, "Error checking uniqueness for columns {ColumnNames} in parquet file {ParquetFileName}",
                    columnNames, request.ParquetFilePath);
            }
            // Advanced whether the batch succeeded or failed, so the final progress report reaches
            // the candidate total.
            processedColumns += chunk.Length;
            reportProgress?.Invoke(processedColumns, candidates.Count);
        }
        await connection.CloseAsync();
        // The Count > 0 guard stops an empty candidate list from being treated as total failure;
        // with no candidates the run returns no findings.
        if (candidates.Count > 0 && failedColumnNames.Count == candidates.Count)
        {
            throw new InvalidOperationException("Could not check uniqueness for any variable.", lastError);
        }
        if (failedColumnNames.Count > 0)
        {
            // Partial failure still returns the matches found, plus one finding that names the
            // columns that could not be checked.
            findings.Add(CurationCheckHelpers.MakeQueryFailureFinding(Id, failedColumnNames));
        }
        return new CurationCheckOutcome(findings, itemsExamined, "No unmarked identifier candidates.");
    }
}
