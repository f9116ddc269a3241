/*
 * Finds values in a data frame's Parquet data that the column's value label set, or its
 * missing-value set, does not define. PerformCheckAsync first gathers one candidate per labeled
 * column from the metadata. It then queries the data in batches through DuckDB, where an
 * approximate distinct count per column decides whether the column gets one coarse cardinality
 * finding or a grouped per-value count. The counts accumulate on each candidate object, which the
 * query methods and EmitFindings share. Findings are built only for candidates whose batch
 * finished, and query failures become one summary finding, or an exception when nothing could be
 * queried.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Serilog;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using DuckDB.NET.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.CurationChecks.Compute;

public class IncompleteValueLabeling : IDataCurationCheck
{
    /// <summary>
    /// Cap on per-value findings for one column. CountValuesAsync stores up to one value more than
    /// this, so EmitFindings can tell that more unlabeled values exist and add an overflow finding.
    /// </summary>
    private const int MaxFindingsPerVariable = 50;

    /// <summary>
    /// Number of columns that share one distinct-count query and one grouped query.
    /// </summary>
    private const int ColumnsPerQuery = 32;

    /// <summary>
    /// A column takes the coarse route when its approximate distinct count exceeds its known
    /// notation count by more than this. For example, with 10 notations the cutoff is anything
    /// above 2010.
    /// </summary>
    private const int GroupedDistinctAllowance = 2000;

    public int Id => 105;

    public string Name => "Incomplete value labeling";

    public string Description => "Values found in the data but absent from the label set";

    public CurationCheckGroup Group => CurationCheckGroup.ValueLabels;

    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;

    public CurationCheckScope Scope => CurationCheckScope.DataFrame;

    public IReadOnlyList<string> TargetShapeUris =>
    [
        "https://datadocumentation.org/ns/datadoc#DataColumn",
        "https://datadocumentation.org/ns/datadoc#ValueLabels"
    ];

    public IReadOnlyList<string> DependsOnPropertyUris =>
    [
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier",
        "https://datadocumentation.org/ns/datadoc#values",
        "https://datadocumentation.org/ns/datadoc#missingValuesColumnNames"
    ];

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        DataCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();

        var context = request.Context;
        var metadataContext = context.MetadataContext;

        // Candidates are built from metadata alone, before any connection is opened. An empty list
        // means no queries run and the outcome has no findings.
        var candidates = CollectCandidates(context, metadataContext, cancellationToken);

        using var connection = await CurationCheckHelpers.OpenDataConnectionAsync(cancellationToken);

        // The Parquet path is turned into a SQL string literal, so it can be placed directly after
        // FROM in the generated queries.
        var parquetSource = CurationCheckHelpers.SqlStringLiteral(request.ParquetFilePath);

        // Columns are queried in chunks; distinct counts above GroupedDistinctAllowance
        // beyond the known notations take the coarse route.
        var processedColumns = 0;
        var failedColumnNames = new List<string>();
        Exception? lastError = null;

        foreach (var chunk in candidates.Chunk(ColumnsPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(processedColumns, candidates.Count);

            // The count is captured so the local progress function maps fractions onto this
            // chunk's span. For example, a chunk of 32 starting at 64 reports 80 at fraction 0.5.
            var chunkStart = processedColumns;
            void ReportChunk(double fraction)
            {
                reportProgress?.Invoke(
                    chunkStart + (int)Math.Floor(Math.Clamp(fraction, 0, 1) * chunk.Length),
                    candidates.Count);
            }

            try
            {
                // The distinct-count query fills the first half of the chunk's progress range, and
                // the grouped query fills the second half.
                var distinctCounts = await CountDistinctAsync(
                    connection, parquetSource, chunk, frac => ReportChunk(frac * 0.5), cancellationToken);

                // Variables with too many distinct values for per-value grouping get
                // a coarse count-based finding instead of the row-by-row check.
                var grouped = new List<LabeledColumn>();
                foreach (var labeled in chunk)
                {
                    // A column missing from the result counts as 0 distinct values, so it always
                    // goes to the grouped query.
                    var distinct = distinctCounts.GetValueOrDefault(labeled.ColumnName);
                    if (distinct > labeled.KnownNotations.Count + GroupedDistinctAllowance)
                    {
                        labeled.ApproximateDistinctCount = distinct;
                    }
                    else
                    {
                        grouped.Add(labeled);
                    }
                }

                // When every column of the chunk took the coarse route, the grouped query is
                // skipped entirely.
                if (grouped.Count > 0)
                {
                    await CountValuesAsync(
                        connection, parquetSource, grouped, frac => ReportChunk(0.5 + frac * 0.5), cancellationToken);
                }

                // Examined is set only after both queries of the chunk succeed. Candidates of a
                // failed chunk therefore produce no findings and do not count as examined.
                foreach (var labeled in chunk)
                {
                    labeled.Examined = true;
                }
            }
            catch (DuckDBException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed query does not name the offending column, so every column
                // of the chunk is reported.
                failedColumnNames.AddRange(chunk.Select(candidate => candidate.ColumnName));
                // The last error is kept as the inner exception in case every column ends up
                // failing.
                lastError = ex;

                Log.Error(ex,
                    "Error querying distinct values for columns {ColumnNames} in parquet file {ParquetFileName}",
                    chunk.Select(candidate => candidate.ColumnName),
                    request.ParquetFilePath);
            }

            // The count advances for failed chunks as well, so progress still reaches the total.
            processedColumns += chunk.Length;
            reportProgress?.Invoke(processedColumns, candidates.Count);
        }

        await connection.CloseAsync();

        Log.Debug("Incomplete value labeling: {Total} labeled variables, {Skipped} reported from approximate counts",
            candidates.Count, candidates.Count(candidate => candidate.ApproximateDistinctCount.HasValue));

        foreach (var candidate in candidates)
        {
            // Candidates from failed chunks are skipped here; their partially filled counts are
            // never turned into findings.
            if (candidate.Examined)
            {
                EmitFindings(candidate, metadataContext, request.DefaultLanguage, findings);
            }
        }

        // The check fails outright only when there was at least one candidate and every
        // candidate's chunk failed. Partial failure instead adds one query-failure finding to the
        // findings that did succeed.
        if (candidates.Count > 0 && failedColumnNames.Count == candidates.Count)
        {
            throw new InvalidOperationException(
                "Could not query the data for any labeled variable.",
                lastError);
        }

        if (failedColumnNames.Count > 0)
        {
            findings.Add(CurationCheckHelpers.MakeQueryFailureFinding(Id, failedColumnNames));
        }

        // ItemsExamined counts only candidates from chunks that succeeded, whichever route they
        // took.
        return new CurationCheckOutcome(
            findings,
            ItemsExamined: candidates.Count(candidate => candidate.Examined),
            PassNote: "Every value in the data is labeled.");
    }

    /// <summary>
    /// Approximate distinct count per column in one query, mapped by column name.
    /// Query progress is reported to reportFraction as the query runs.
    /// </summary>
    private static async Task<Dictionary<string, long>> CountDistinctAsync(
        DuckDBConnection connection,
        string parquetSource,
        LabeledColumn[] chunk,
        Action<double> reportFraction,
        CancellationToken cancellationToken)
    {
        // Builds one approx_count_distinct expression per column, in chunk order, so result column
        // i belongs to chunk[i].
        var distinctExpressions = string.Join(", ", chunk.Select(candidate =>
            "approx_count_distinct(" + CurationCheckHelpers.SqlIdentifier(candidate.ColumnName) + ")"));

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + distinctExpressions + " FROM " + parquetSource;

        var counts = new Dictionary<string, long>();
        using var reader = await CurationCheckHelpers.ExecuteReaderAsync(
            connection, command, reportFraction, cancellationToken);
        // The aggregate query yields one row. If no row is read, the dictionary stays empty and
        // every column defaults to 0 for the caller.
        if (await reader.ReadAsync(cancellationToken))
        {
            for (var i = 0; i < chunk.Length; i++)
            {
                // A NULL count is recorded as 0. Any other numeric type the driver returns is
                // widened to long.
                counts[chunk[i].ColumnName] = reader.IsDBNull(i)
                    ? 0
                    : Convert.ToInt64(reader.GetValue(i), CultureInfo.InvariantCulture);
            }
        }

        return counts;
    }

    /// <summary>
    /// Counts every value of the given columns in one grouped query, one grouping
    /// set per column, where GROUPING() names the column and COALESCE picks its
    /// value as text. Groups are ordered by frequency within each column so each
    /// per-column cap keeps the most frequent values. Values outside the known
    /// notations are counted into the candidates' UnlabeledValueCounts. Progress is
    /// reported to reportFraction as the query runs.
    /// </summary>
    private static async Task CountValuesAsync(
        DuckDBConnection connection,
        string parquetSource,
        List<LabeledColumn> columns,
        Action<double> reportFraction,
        CancellationToken cancellationToken)
    {
        var identifiers = columns
            .Select(candidate => CurationCheckHelpers.SqlIdentifier(candidate.ColumnName))
            .ToList();

        // In each grouping set only one column is grouped, so exactly one GROUPING() test is 0 and
        // the CASE yields that column's name.
        var nameExpression = "CASE " + string.Join(" ", columns.Select((candidate, i) =>
            "WHEN GROUPING(" + identifiers[i] + ") = 0 THEN "
            + CurationCheckHelpers.SqlStringLiteral(candidate.ColumnName))) + " END";

        // The columns not in the current grouping set are NULL, so COALESCE yields the grouped
        // column's value as text. When that value is itself NULL, the whole expression is NULL,
        // and the row is skipped in the read loop below.
        var valueExpression = "COALESCE(" + string.Join(", ", identifiers.Select(identifier =>
            identifier + "::VARCHAR")) + ")";

        // Each grouping set holds a single column, giving one group per distinct value per column
        // in one pass over the file.
        var groupingSets = string.Join(", ", identifiers.Select(identifier => "(" + identifier + ")"));

        using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT {nameExpression} AS name, {valueExpression} AS value, COUNT(*) AS n " +
            $"FROM {parquetSource} " +
            $"GROUP BY GROUPING SETS ({groupingSets}) " +
            "ORDER BY 1, 3 DESC, 2";

        var byName = columns.ToDictionary(candidate => candidate.ColumnName);
        long rowsRead = 0;

        using var reader = await CurationCheckHelpers.ExecuteReaderAsync(
            connection, command, reportFraction, cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // The token is checked every 1024 rows rather than every row.
            if ((++rowsRead & 1023) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Rows with no column name, a NULL value, or a name not in this batch are ignored.
            if (reader.IsDBNull(0) || reader.IsDBNull(1)
                || !byName.TryGetValue(reader.GetString(0), out var candidate))
            {
                continue;
            }

            var value = reader.GetString(1);
            // Known values are compared by ComparisonKey with the column's numeric flag, the same
            // key used when building KnownNotations. Counts, however, are keyed by the raw text
            // that the data returned.
            if (candidate.KnownNotations.Contains(
                    CurationValueComparison.ComparisonKey(value, candidate.IsNumeric)))
            {
                continue;
            }

            var counts = candidate.UnlabeledValueCounts;
            // A text value already recorded has its count added to, even after the column's cap is
            // reached.
            if (counts.TryGetValue(value, out var existing))
            {
                counts[value] = existing + reader.GetInt64(2);
            }
            else if (counts.Count <= MaxFindingsPerVariable)
            {
                // Groups arrive most frequent first within each column, so the cap
                // keeps the values that matter rather than an arbitrary cut.
                counts[value] = reader.GetInt64(2);

                // Reading stops early once every column in the batch holds more than the cap. No
                // later row could add a new value at that point.
                if (columns.All(item => item.UnlabeledValueCounts.Count > MaxFindingsPerVariable))
                {
                    // Every column has already reported its cap's worth.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Per-column state that passes from CollectCandidates through the two queries to EmitFindings.
    /// </summary>
    private sealed class LabeledColumn
    {
        public required EntityResponse Column { get; init; }

        public required string ColumnName { get; init; }

        public required EntityResponse ValueLabelSet { get; init; }

        /// <summary>
        /// Label set notations mapped to label text. It is shared between columns that use the same
        /// set.
        /// </summary>
        public required IReadOnlyDictionary<string, string> LabelLookup { get; init; }

        /// <summary>
        /// Label set of the first missing-values column, or null. When present, it allows the
        /// mark-as-missing fix.
        /// </summary>
        public required EntityResponse? MissingSet { get; init; }

        public required bool IsNumeric { get; init; }

        /// <summary>Comparison keys of every value the label set defines, missing set included.</summary>
        public required HashSet<string> KnownNotations { get; init; }

        /// <summary>
        /// Raw value text mapped to row count for values outside KnownNotations. It holds at most
        /// MaxFindingsPerVariable + 1 entries.
        /// </summary>
        public Dictionary<string, long> UnlabeledValueCounts { get; } = [];

        /// <summary>Approximate distinct count, when above the grouped threshold.</summary>
        public long? ApproximateDistinctCount { get; set; }

        /// <summary>
        /// True only when the candidate's batch finished both queries.
        /// </summary>
        public bool Examined { get; set; }
    }

    /// <summary>
    /// One candidate per column name whose label set defines at least one value,
    /// keeping the comparison keys of the notations its label set and missing set
    /// define.
    /// </summary>
    private static List<LabeledColumn> CollectCandidates(
        DataFrameContext context,
        MetadataContext metadataContext,
        CancellationToken cancellationToken)
    {
        var results = new List<LabeledColumn>();
        // Tracks column names already taken, so a repeated name keeps only its first column.
        var seenColumnNames = new HashSet<string>();

        var labelSetsById = new Dictionary<Guid, EntityResponse>();
        foreach (var set in context.ValueLabels)
        {
            // When set ids repeat, the first set is kept.
            labelSetsById.TryAdd(set.Id, set);
        }

        var lookupsBySet = new Dictionary<Guid, IReadOnlyDictionary<string, string>>();

        // Builds each set's lookup once and caches it by id, since several columns may share a set
        // or use it as a missing set.
        IReadOnlyDictionary<string, string> LookupFor(EntityResponse set)
        {
            if (!lookupsBySet.TryGetValue(set.Id, out var lookup))
            {
                lookup = set.GetValueLabelLookup(metadataContext);
                lookupsBySet[set.Id] = lookup;
            }

            return lookup;
        }

        var columnIndex = 0;
        foreach (var column in context.Columns)
        {
            // The token is checked at column 0, 256, 512 and so on, keeping the metadata walk
            // cancellable without checking every column.
            if ((columnIndex++ & 0xFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var labelSetId = column.GetValueLabelsIdentifier(metadataContext);
            // Columns without a label set id, or whose id names no set in the context, are
            // skipped.
            if (!labelSetId.HasValue
                || !labelSetsById.TryGetValue(labelSetId.Value, out var valueLabelSet))
            {
                continue;
            }

            var labelLookup = LookupFor(valueLabelSet);
            // A set that defines no values gives nothing to compare against, so its column is
            // skipped.
            if (labelLookup.Count == 0)
            {
                continue;
            }

            var columnName = column.GetName(metadataContext);
            if (!seenColumnNames.Add(columnName))
            {
                continue;
            }

            var dataType = column.GetDataType(metadataContext);
            // The numeric flag is taken from the data type's text form and drives the
            // ComparisonKey normalization of both notations and data values.
            var isNumeric = CurationValueComparison.IsNumericType(dataType.ToString());

            var knownNotations = new HashSet<string>();
            foreach (var notation in labelLookup.Keys)
            {
                knownNotations.Add(CurationValueComparison.ComparisonKey(notation, isNumeric));
            }

            var missingSet = GetMissingValueLabelSet(column, context, labelSetsById);
            if (missingSet is not null)
            {
                // Missing-code notations count as known, so a value defined only in the missing
                // set is not reported.
                foreach (var notation in LookupFor(missingSet).Keys)
                {
                    knownNotations.Add(CurationValueComparison.ComparisonKey(notation, isNumeric));
                }
            }

            results.Add(new LabeledColumn
            {
                Column = column,
                ColumnName = columnName,
                ValueLabelSet = valueLabelSet,
                LabelLookup = labelLookup,
                MissingSet = missingSet,
                IsNumeric = isNumeric,
                KnownNotations = knownNotations
            });
        }

        return results;
    }

    private void EmitFindings(
        LabeledColumn candidate,
        MetadataContext metadataContext,
        string? defaultLanguage,
        List<CurationFinding> findings)
    {
        var columnName = candidate.ColumnName;
        var setName = CurationCheckHelpers.GetSetName(candidate.ValueLabelSet, metadataContext);

        // A coarse candidate gets exactly one cardinality finding and never per-value findings. It
        // therefore carries no fixes.
        if (candidate.ApproximateDistinctCount is { } distinctCount)
        {
            findings.Add(new CurationFinding
            {
                Id = CurationCheckHelpers.MakeId(Id, "cardinality", columnName),
                CheckId = Id,
                Location = columnName,
                Summary = $"About {distinctCount:N0} distinct values, {candidate.LabelLookup.Count:N0} labeled",
                Body = $"{columnName} has about {distinctCount:N0} distinct values but \"{setName}\" labels only {candidate.LabelLookup.Count:N0} of them, " +
                $"so the unlabeled values are not listed. If this variable is not categorical, consider removing its label set instead.",
                NavigationTargets =
                [
                    CurationCheckHelpers.SetTarget(candidate.ValueLabelSet),
                    CurationCheckHelpers.VariableTarget(candidate.Column)
                ]
            });
            return;
        }

        var emitted = 0;
        foreach (var kvp in candidate.UnlabeledValueCounts)
        {
            // This is reached only when the dictionary holds the extra stored value. At most
            // MaxFindingsPerVariable value findings are emitted, followed by one overflow finding
            // that points to the set and the variable.
            if (emitted >= MaxFindingsPerVariable)
            {
                findings.Add(new CurationFinding
                {
                    Id = CurationCheckHelpers.MakeId(Id, "overflow", columnName),
                    CheckId = Id,
                    Location = columnName,
                    Summary = "More unlabeled values",
                    Body = $"{columnName} has more unlabeled values beyond the first {MaxFindingsPerVariable} shown. " +
                           $"If this variable is not categorical, consider removing its label set instead.",
                    NavigationTargets =
                    [
                        CurationCheckHelpers.SetTarget(candidate.ValueLabelSet),
                        CurationCheckHelpers.VariableTarget(candidate.Column)
                    ]
                });
                break;
            }

            var notation = kvp.Key;

            // The add-label fix is primary and asks the user for label text, written in the
            // request's default language.
            var fixes = new List<CurationFix>
            {
                new AddValueLabelFix
                {
                    ActionLabel = "Add label",
                    IsPrimary = true,
                    RequiresInput = true,
                    InputPrompt = $"Label for value {notation}...",
                    ValueLabelSetId = candidate.ValueLabelSet.Id,
                    Notation = notation,
                    Language = defaultLanguage
                }
            };

            // The mark-as-missing fix is offered only when the column has a missing-value label
            // set to add the notation to.
            if (candidate.MissingSet is not null)
            {
                fixes.Add(new MarkValueAsMissingFix
                {
                    ActionLabel = $"Mark {notation} as a missing code",
                    ColumnId = candidate.Column.Id,
                    ValueLabelSetId = candidate.MissingSet.Id,
                    Notation = notation
                });
            }

            findings.Add(new CurationFinding
            {
                Id = CurationCheckHelpers.MakeId(Id, columnName, notation),
                CheckId = Id,
                Location = $"{columnName}: value {notation}",
                Summary = $"Value {notation} is unlabeled ({kvp.Value} cases)",
                Body = $"Value {notation} appears in {kvp.Value} row(s) of {columnName} but is not in \"{setName}\". " +
                       $"Labeled: {string.Join(", ", candidate.LabelLookup.Select(entry => entry.Key + " " + entry.Value))}.",
                NavigationTargets =
                [
                    CurationCheckHelpers.SetTarget(candidate.ValueLabelSet),
                    CurationCheckHelpers.VariableTarget(candidate.Column)
                ],
                Fixes = fixes
            });

            emitted++;
        }
    }

    private static EntityResponse? GetMissingValueLabelSet(
        EntityResponse column,
        DataFrameContext context,
        Dictionary<Guid, EntityResponse> setsById)
    {
        // Only the first listed missing-values column name is used; any others are ignored.
        var missingColumnName = column.GetMissingValuesColumnNames(context.MetadataContext)?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(missingColumnName))
        {
            return null;
        }

        var missingColumn = context.GetColumnByName(missingColumnName);
        if (missingColumn is null)
        {
            return null;
        }

        // The result is null when the missing column has no label set id, or when that id is not
        // among the context's label sets.
        var setId = missingColumn.GetValueLabelsIdentifier(context.MetadataContext);
        return setId.HasValue ? setsById.GetValueOrDefault(setId.Value) : null;
    }

}
