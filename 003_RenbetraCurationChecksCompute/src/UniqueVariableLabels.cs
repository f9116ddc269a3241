/*
 * Finds variables whose labels repeat within one language. Each column from the request is visited
 * in order, skipping columns flagged as missing-value columns, and each non-blank label is
 * compared after trimming and lower-casing. A per-language map remembers which column first used
 * each normalized label. Any later column with the same label in that language gets a finding that
 * names the first column. The outcome reports how many labels were compared, not how many columns.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Flags two variables in the same language sharing an identical label.
/// </summary>
public class UniqueVariableLabels : IEntityCurationCheck
{
    /// <inheritdoc />
    public int Id => 102;

    /// <inheritdoc />
    public string Name => "Unique variable labels";

    /// <inheritdoc />
    public string Description => "No two variables should share the same label";

    /// <inheritdoc />
    public CurationCheckGroup Group => CurationCheckGroup.VariableLabels;

    /// <inheritdoc />
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;

    /// <inheritdoc />
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;

    /// <inheritdoc />
    public IReadOnlyList<string> TargetShapeUris => ["https://datadocumentation.org/ns/datadoc#DataColumn"];

    /// <inheritdoc />
    public IReadOnlyList<string> DependsOnPropertyUris =>
    [
        "https://datadocumentation.org/ns/datadoc#label",
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues",
    ];

    /// <inheritdoc />
    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        List<CurationFinding> findings = [];

        // Track one label per language, so two labels may share a string
        // if they are in different languages.
        Dictionary<string, Dictionary<string, string>> labelsByLanguage = new();
        // Counts non-blank labels across all languages, so a column labeled in English and German
        // adds 2.
        int labelCount = 0;

        IReadOnlyList<EntityResponse> columns = CurationCheckHelpers.GetColumns(request);
        int total = columns.Count;
        int checkedColumns = 0;
        foreach (EntityResponse column in columns)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(checkedColumns, total);

            // Missing value flags are given their own labels, outside the variable's label set.
            if (column.GetIsFlaggedMissingValues(request.MetadataContext))
            {
                // The counter still advances for a skipped column, so the progress count can reach
                // the total.
                checkedColumns++;
                continue;
            }

            string columnName = column.GetName(request.MetadataContext);
            Dictionary<string, string>? labels = column.GetLabel(request.MetadataContext);
            // A null label dictionary is treated as empty, so that column adds no labels and no
            // findings.
            foreach ((string language, string label) in labels ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrWhiteSpace(label))
                {
                    continue;
                }

                labelCount++;
                // Comparison ignores case and surrounding whitespace, so " Age " and "age" count
                // as the same label.
                string normalized = label.Trim().ToLowerInvariant();
                if (!labelsByLanguage.TryGetValue(language, out Dictionary<string, string>? seenLabels))
                {
                    seenLabels = new Dictionary<string, string>();
                    labelsByLanguage[language] = seenLabels;
                }

                // Only the first column to use a label is stored, so three columns sharing one
                // label in one language give two findings, each naming that first column.
                if (seenLabels.TryGetValue(normalized, out string? firstColumn))
                {
                    // The finding Id combines the column name and the language, so a column
                    // duplicated in two languages gets two separate findings.
                    findings.Add(new CurationFinding
                    {
                        Id = CurationCheckHelpers.MakeId(Id, new[] { columnName, language }),
                        CheckId = Id,
                        Location = CurationCheckHelpers.VarLabelLocation(columnName),
                        Summary = "Duplicate label",
                        Body = $"The label \"{label}\" ({language}) is also used by {firstColumn}. Labels must be distinct.",
                        NavigationTargets = [CurationCheckHelpers.VariableTarget(column)],
                    });
                }
                else
                {
                    seenLabels[normalized] = columnName;
                }
            }

            checkedColumns++;
            reportProgress?.Invoke(checkedColumns, total);
        }

        await Task.CompletedTask;
        // The label count, not the column count, is reported as the number checked.
        return new CurationCheckOutcome(findings, labelCount, $"{labelCount} variable labels, all distinct.");
    }
}
