/*
 * Finds variable labels that merely restate the column name, checked separately for each language.
 * Missing-value columns are skipped. A label equal to the name, ignoring case and surrounding
 * spaces, gets a fix that asks the user for a new label. A label of the form "NAME: text" or "NAME
 * - text" gets a fix offering the text after the separator. Each redundant label yields its own
 * finding.
 */
using System.Text.RegularExpressions;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

public class VariableLabelRedundancy : IEntityCurationCheck
{
    // A label that opens with its own name followed by a separator is
    // repeating the name, e.g. "AGE - Age calculated from birth date" or
    // "HH71: Number of persons in household".
    private static readonly Regex NamePrefixRegex = new(
        @"^([A-Za-z0-9_]+)\s*(?::\s*|[\-–·]\s+)(.+)$",
        RegexOptions.Compiled);

    public int Id => 101;
    public string Name => "Variable label redundancy";
    public string Description => "Labels should not restate the variable name";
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
            reportProgress?.Invoke(done, total);
            // The count advances before the missing-value skip, so skipped columns still count
            // toward progress.
            done++;

            if (column.GetIsFlaggedMissingValues(request.MetadataContext))
            {
                continue;
            }

            examined++;
            var name = column.GetName(request.MetadataContext);
            // A null label map is treated as empty, so the column is examined but can yield no
            // finding.
            var labels = column.GetLabel(request.MetadataContext) ?? new Dictionary<string, string>();
            foreach (var pair in labels)
            {
                var language = pair.Key;
                var label = pair.Value;
                if (string.IsNullOrWhiteSpace(label))
                {
                    continue;
                }

                string? proposedLabel = null;
                var isRedundant = false;
                // Trimmed, case-insensitive equality: label "age " on variable AGE is redundant,
                // with nothing left to propose.
                if (string.Equals(label.Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    isRedundant = true;
                }
                else
                {
                    var match = NamePrefixRegex.Match(label);
                    // The prefix must be this column's own name, ignoring case. "HH72: Rooms" on
                    // variable HH71 is not flagged.
                    if (match.Success && string.Equals(match.Groups[1].Value, name, StringComparison.OrdinalIgnoreCase))
                    {
                        isRedundant = true;
                        proposedLabel = match.Groups[2].Value;
                    }
                }

                if (!isRedundant)
                {
                    continue;
                }

                // When stripping the name leaves a real label, offer to
                // replace it; otherwise offer a box to write a real label.
                CurationFix fix;
                if (proposedLabel is null)
                {
                    // No usable text remains, so the user is prompted. The prompt is for the
                    // language of the offending label, not the default language.
                    fix = new SetVariableLabelFix
                    {
                        ActionLabel = "Apply label",
                        IsPrimary = true,
                        RequiresInput = true,
                        InputPrompt = $"Label for {name}...",
                        ColumnId = column.Id,
                        Language = language,
                    };
                }
                else
                {
                    // The stripped text is offered directly, so no input is needed.
                    fix = new SetVariableLabelFix
                    {
                        ActionLabel = $"Use \"{proposedLabel}\"",
                        IsPrimary = true,
                        ColumnId = column.Id,
                        Language = language,
                        ProposedLabel = proposedLabel,
                    };
                }

                findings.Add(new CurationFinding
                {
                    Id = CurationCheckHelpers.MakeId(Id, name, language),
                    CheckId = Id,
                    Location = CurationCheckHelpers.VarLabelLocation(name),
                    Summary = "Label restates the name",
                    Body = proposedLabel is null
                        ? $"The label \"{label}\" is just the variable name. A label should describe the variable in plain language."
                        : $"The label \"{label}\" restates the variable name. Codebooks already print the name next to it.",
                    NavigationTargets = [CurationCheckHelpers.VariableTarget(column)],
                    Fixes = [fix],
                });
            }
        }

        await Task.CompletedTask;
        // A summary appears only when nothing was flagged. The examined count still covers every
        // non-skipped column.
        var summary = findings.Count == 0 ? "No label restates its variable name." : null;
        return new CurationCheckOutcome(findings, examined, summary);
    }
}
