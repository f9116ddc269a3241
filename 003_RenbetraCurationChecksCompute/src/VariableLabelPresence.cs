/*
 * Reports each data column that has no non-blank label in any language. Columns flagged as
 * missing-value columns are skipped and not counted as examined. Each reported column gets one
 * finding with a fix that asks the user to type a label in the request's default language.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

public class VariableLabelPresence : IEntityCurationCheck
{
    public int Id => 100;
    public string Name => "Variable label presence";
    public string Description => "Every variable should carry a human-readable label";
    public CurationCheckGroup Group => CurationCheckGroup.Structure;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => ["https://datadocumentation.org/ns/datadoc#DataColumn"];
    public IReadOnlyList<string> DependsOnPropertyUris => ["https://datadocumentation.org/ns/datadoc#label", "https://datadocumentation.org/ns/datadoc#name", "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues"];

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();
        var examined = 0;

        var columns = CurationCheckHelpers.GetColumns(request);
        var total = columns.Count;
        var done = 0;
        foreach (var column in columns)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress shows columns already handled. It is reported only before each column, and
            // the count advances before the skip test, so skipped columns still move it forward.
            reportProgress?.Invoke(done, total);
            done++;

            // Missing value rows have no use for a label of their own.
            if (column.GetIsFlaggedMissingValues(request.MetadataContext))
            {
                continue;
            }

            examined++;
            var name = column.GetName(request.MetadataContext);
            var labels = column.GetLabel(request.MetadataContext);
            // A null label map, an empty one, or one whose entries are all blank all count as
            // missing. One real label in any language is enough to pass.
            var hasAnyLabel = labels is not null && labels.Any(pair => !string.IsNullOrWhiteSpace(pair.Value));
            if (hasAnyLabel)
            {
                continue;
            }

            // At most one finding per column, keyed by check id and column name.
            findings.Add(new CurationFinding
            {
                Id = CurationCheckHelpers.MakeId(Id, name),
                CheckId = Id,
                Location = name,
                Summary = "Missing label",
                Body = $"{name} has no label. Every variable needs one for codebooks and exports.",
                NavigationTargets = [CurationCheckHelpers.VariableTarget(column)],
                Fixes =
                [
                    new SetVariableLabelFix
                    {
                        // No label is proposed, so the fix needs the user's input and writes it in
                        // the default language.
                        ActionLabel = "Apply label",
                        IsPrimary = true,
                        RequiresInput = true,
                        InputPrompt = $"Label for {name}...",
                        ColumnId = column.Id,
                        Language = request.DefaultLanguage,
                    },
                ],
            });
        }

        await Task.CompletedTask;
        // The count names only examined columns: 10 columns with 2 flagged as missing values, all
        // labeled, gives "All 8 variables are labeled."
        var summary = findings.Count == 0
            ? $"All {examined} variables are labeled."
            : null;
        return new CurationCheckOutcome(findings, examined, summary);
    }
}
