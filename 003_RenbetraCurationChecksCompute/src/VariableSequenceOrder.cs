/*
 * Flags groups of data columns whose names share a text prefix and end in a number but whose
 * column positions do not follow that number. PerformCheckAsync gets the columns,
 * GroupVariablesByPrefix buckets them by prefix, and CheckSequenceOrder tests each bucket against
 * ascending and then descending numeric order, using FindOutOfOrderNames to compare the indexes of
 * neighbouring columns. A bucket adds one finding to the shared list only when neither order
 * matches. Progress is reported once per bucket.
 */
using System.Text.RegularExpressions;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Checks that variables with common prefixed numeric names appear in order.
/// For example, q1, q2, q10 should be listed in ascending or descending numeric order.
///
/// This check groups variables by the prefix before a trailing number.
/// All-numeric names like 1, 10, 2 form a group with an empty prefix.
/// </summary>
public class VariableSequenceOrder : IEntityCurationCheck
{
    /// <summary>
    /// The lazy prefix and the greedy digit run put the whole trailing number in group 2. For
    /// example, "q10" gives prefix "q" and digits "10", "a1b22" gives "a1b" and "22", and "7" gives
    /// an empty prefix.
    /// </summary>
    private static readonly Regex NumericSuffixRegex = new("^(.*?)(\\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// Keeps the parsed number beside its column so sorting never has to parse the name again.
    /// </summary>
    private sealed record SequencedColumn(EntityResponse Column, long Suffix);

    public int Id => 109;
    public string Name => "Variable sequence order";
    public string Description => "Sequenced variable names should be in ascending or descending numeric order";
    public CurationCheckGroup Group => CurationCheckGroup.Structure;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Issue;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;

    public IReadOnlyList<string> TargetShapeUris =>
    [
        "https://datadocumentation.org/ns/datadoc#DataColumn"
    ];

    public IReadOnlyList<string> DependsOnPropertyUris =>
    [
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#index",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues"
    ];

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();

        var columns = CurationCheckHelpers.GetColumns(request);
        var groupedColumns = GroupVariablesByPrefix(columns, request.MetadataContext);
        // Counts only buckets of two or more, so names with no trailing number and single-member
        // prefixes are left out of the progress total.
        var totalGroups = groupedColumns.Count;
        var groupsExamined = 0;
        var itemsExamined = 0;

        foreach (var group in groupedColumns)
        {
            cancellationToken.ThrowIfCancellationRequested();

            CheckSequenceOrder(group.Key, group.Value, request.MetadataContext, findings);
            // Only columns that landed in a bucket count as examined, not every column in the
            // frame.
            itemsExamined += group.Value.Count;

            groupsExamined++;
            reportProgress?.Invoke(groupsExamined, totalGroups);
        }

        // All the work above runs synchronously. Awaiting an already-completed task keeps the
        // method async without yielding.
        await Task.CompletedTask;

        return new CurationCheckOutcome(
            findings,
            itemsExamined,
            "Sequenced variable names are in order.");
    }

    private static Dictionary<string, List<SequencedColumn>> GroupVariablesByPrefix(
        IReadOnlyList<EntityResponse> columns,
        Data.Metadata.MetadataContext metadataContext)
    {
        var groups = new Dictionary<string, List<SequencedColumn>>();

        foreach (var column in columns)
        {
            // Columns flagged for missing values are left out before grouping, so they never
            // appear in a sequence.
            if (column.GetIsFlaggedMissingValues(metadataContext))
            {
                continue;
            }

            var name = column.GetName(metadataContext);
            var match = NumericSuffixRegex.Match(name);

            // TryParse fails when the digit run is too large for a long, such as twenty digits.
            // Those names are skipped instead of causing an error.
            if (!match.Success ||
                !long.TryParse(match.Groups[2].Value, out var suffix))
            {
                continue;
            }

            var prefix = match.Groups[1].Value;

            if (!groups.TryGetValue(prefix, out var groupedColumns))
            {
                groupedColumns = [];
                groups[prefix] = groupedColumns;
            }

            groupedColumns.Add(new SequencedColumn(column, suffix));
        }

        // A bucket with a single column cannot be out of order, so it is dropped here.
        return groups
            .Where(group => group.Value.Count >= 2)
            .ToDictionary(group => group.Key, group => group.Value);
    }

    private void CheckSequenceOrder(
        string prefix,
        List<SequencedColumn> columns,
        Data.Metadata.MetadataContext metadataContext,
        List<CurationFinding> findings)
    {
        // OrderBy is stable, so equal suffixes such as q1 and q01 keep their input order.
        var ascending = columns
            .OrderBy(item => item.Suffix)
            .ToList();

        var ascendingIssues = FindOutOfOrderNames(ascending, metadataContext);
        if (ascendingIssues.Count == 0)
        {
            return;
        }

        var descending = columns
            .OrderByDescending(item => item.Suffix)
            .ToList();

        var descendingIssues = FindOutOfOrderNames(descending, metadataContext);
        if (descendingIssues.Count == 0)
        {
            return;
        }

        // A tie keeps ascending order. For example, with columns placed q1, q3, q2 (indexes 0, 1,
        // 2), ascending flags q2 and q3 and descending flags q2 and q1. Both have two names, so
        // ascending is reported.
        var useDescending = descendingIssues.Count < ascendingIssues.Count;

        var expectedOrder = useDescending ? descending : ascending;
        var issues = useDescending ? descendingIssues : ascendingIssues;

        var expectedNames = string.Join(
            ", ",
            expectedOrder.Select(item => item.Column.GetName(metadataContext)));

        // Navigation points at the first column in the expected order, which need not be one of
        // the misplaced columns.
        var firstColumn = expectedOrder[0].Column;

        var label = prefix.Length == 0
            ? "Variables with all-numeric names"
            : "Variables with prefix \"" + prefix + "\"";

        findings.Add(new CurationFinding
        {
            Id = CurationCheckHelpers.MakeId(Id, [prefix]),
            CheckId = Id,
            Location = prefix.Length == 0 ? "numeric names" : prefix + "*",
            Summary = "Sequence out of order",
            Body =
                $"{label} are not in ascending or descending numeric order. " +
                $"Out of order: {string.Join(", ", issues)}. " +
                $"Correct order: {expectedNames}.",
            FixNote = "This fix requires editing the data. Support for data edits will be available in a future version of this application.",
            NavigationTargets =
            [
                CurationCheckHelpers.VariableTarget(firstColumn)
            ]
        });
    }

    private static List<string> FindOutOfOrderNames(
        List<SequencedColumn> expectedOrder,
        Data.Metadata.MetadataContext metadataContext)
    {
        var issues = new List<string>();

        // Only adjacent pairs are compared. With indexes 5, 3, 4 in expected order, the pair (5,
        // 3) fails and both names are added, while (3, 4) passes.
        for (var i = 0; i < expectedOrder.Count - 1; i++)
        {
            var current = expectedOrder[i].Column;
            var next = expectedOrder[i + 1].Column;

            if (current.GetIndex(metadataContext) > next.GetIndex(metadataContext))
            {
                var currentName = current.GetName(metadataContext);
                var nextName = next.GetName(metadataContext);

                // A name that appears in two failing pairs is listed only once, in the order it
                // was first found.
                if (!issues.Contains(currentName))
                {
                    issues.Add(currentName);
                }

                if (!issues.Contains(nextName))
                {
                    issues.Add(nextName);
                }
            }
        }

        return issues;
    }
}
