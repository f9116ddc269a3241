/*
 * Flags value labels that begin with their own value, such as value "1" labeled "1 - Single task".
 * Each value label set from the request is walked, and every value/label pair in it is counted as
 * examined. Each label that opens with its value followed by a non-alphanumeric character gets one
 * finding. The finding carries a fix that replaces the label with the text left after the value
 * and separators are stripped, when that text is not blank.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

public class ValueLabelRedundancy : IEntityCurationCheck
{
    /// <summary>
    /// Characters stripped after the value to build the proposed label; value "1a" with label "1a.
    /// Clerks" leaves ". Clerks", which trims to "Clerks".
    /// </summary>
    private static readonly char[] SeparatorCharacters = [' ', '\t', '.', ':', '-', '–', '·', ')', '='];

    public int Id => 104;
    public string Name => "Value label redundancy";
    public string Description => "Labels should not repeat their value's notation";
    public CurationCheckGroup Group => CurationCheckGroup.ValueLabels;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => ["https://datadocumentation.org/ns/datadoc#ValueLabels", "https://datadocumentation.org/ns/datadoc#ValueLabel"];
    public IReadOnlyList<string> DependsOnPropertyUris => ["https://datadocumentation.org/ns/datadoc#name", "https://datadocumentation.org/ns/datadoc#values"];

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();
        var examined = 0;

        var sets = CurationCheckHelpers.GetValueLabelSets(request);
        var total = sets.Count;
        var done = 0;
        foreach (var set in sets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is reported as sets completed out of the total, once before each set and
            // again after it.
            reportProgress?.Invoke(done, total);

            var setName = CurationCheckHelpers.GetSetName(set, request.MetadataContext);
            // The compact form of the set id keeps the finding id stable for a given set and
            // value.
            var setIdToken = set.Id.ToString("N");

            var lookup = set.GetValueLabelLookup(request.MetadataContext, null);
            foreach (var pair in lookup)
            {
                // Every pair counts as examined, including those skipped next for an empty value
                // or label.
                examined++;
                var value = pair.Key;
                var label = pair.Value;
                if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(label))
                {
                    continue;
                }

                // Only flag labels that literally open with the value, e.g.
                // value "1" with label "1 - Single task", or value "1a" with
                // label "1a. Clerks".
                if (!label.StartsWith(value, StringComparison.Ordinal))
                {
                    continue;
                }

                // "1" with label "10 - Ten or more" is not a prefix problem,
                // it is a different value. Require a separator after the value.
                if (label.Length > value.Length && char.IsLetterOrDigit(label[value.Length]))
                {
                    continue;
                }

                var proposedLabel = label[value.Length..].TrimStart(SeparatorCharacters);
                var fixes = new List<CurationFix>();
                // A label that is only the value plus separators, like "1" or "1 -", trims to
                // nothing, so the finding is raised with no fix.
                if (!string.IsNullOrWhiteSpace(proposedLabel))
                {
                    fixes.Add(new ReplaceFieldTextFix
                    {
                        ActionLabel = $"Use \"{proposedLabel}\"",
                        IsPrimary = true,
                        Field = new CurationFieldRef(CurationFieldKind.ValueLabel, set.Id, value, request.DefaultLanguage),
                        OldText = label,
                        NewText = proposedLabel,
                    });
                }

                findings.Add(new CurationFinding
                {
                    Id = CurationCheckHelpers.MakeId(Id, setIdToken, value),
                    CheckId = Id,
                    Location = CurationCheckHelpers.SetValueLocation(setName, value),
                    Summary = "Value repeated in label",
                    Body = $"The label \"{label}\" repeats the value {value}. Labels should describe the value, not restate it.",
                    NavigationTargets = [CurationCheckHelpers.SetTarget(set)],
                    Fixes = fixes,
                });
            }

            done++;
            reportProgress?.Invoke(done, total);
        }

        // The work is synchronous; awaiting a completed task only keeps the async signature.
        await Task.CompletedTask;
        // A summary is given only when nothing was flagged; otherwise the findings speak for
        // themselves.
        var summary = findings.Count == 0 ? "No value is repeated in its label." : null;
        return new CurationCheckOutcome(findings, examined, summary);
    }
}
