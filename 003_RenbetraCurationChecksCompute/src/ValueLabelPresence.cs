using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Every entry in a value label set should have a label.
/// </summary>
public class ValueLabelPresence : IEntityCurationCheck
{
    /// <inheritdoc />
    public int Id => 103;

    /// <inheritdoc />
    public string Name => "Value label presence";

    /// <inheritdoc />
    public string Description => "Every entry in a value label set should have a label";

    /// <inheritdoc />
    public CurationCheckGroup Group => CurationCheckGroup.ValueLabels;

    /// <inheritdoc />
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;

    /// <inheritdoc />
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;

    /// <inheritdoc />
    public IReadOnlyList<string> TargetShapeUris =>
    [
        "https://datadocumentation.org/ns/datadoc#ValueLabels",
        "https://datadocumentation.org/ns/datadoc#ValueLabel",
    ];

    /// <inheritdoc />
    public IReadOnlyList<string> DependsOnPropertyUris =>
    [
        "https://datadocumentation.org/ns/datadoc#name",
        "https://datadocumentation.org/ns/datadoc#values",
    ];

    /// <inheritdoc />
    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        List<CurationFinding> findings = [];
        int checkedValues = 0;

        // Group the variables by the value label set they use, so each finding can list them.
        IReadOnlyList<EntityResponse> valueLabelSets = CurationCheckHelpers.GetValueLabelSets(request);
        int total = valueLabelSets.Count;
        int checkedSets = 0;
        // Built once up front so each set looks up its columns without rescanning every column;
        // columns with no value label set are left out.
        Dictionary<Guid, List<EntityResponse>> columnsBySet = new();
        foreach (EntityResponse column in CurationCheckHelpers.GetColumns(request))
        {
            Guid? valueLabelSetId = column.GetValueLabelsIdentifier(request.MetadataContext);
            if (!valueLabelSetId.HasValue)
            {
                continue;
            }

            if (!columnsBySet.TryGetValue(valueLabelSetId.Value, out List<EntityResponse>? columns))
            {
                columns = new List<EntityResponse>();
                columnsBySet[valueLabelSetId.Value] = columns;
            }

            columns.Add(column);
        }

        foreach (EntityResponse valueLabelSet in valueLabelSets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(checkedSets, total);

            string setName = CurationCheckHelpers.GetSetName(valueLabelSet, request.MetadataContext);
            // The "N" format gives 32 hex digits with no hyphens, keeping the finding id free of
            // separators.
            string setKey = valueLabelSet.Id.ToString("N");
            List<KeyValuePair<string, string>> valueLabelLookup = valueLabelSet
                .GetValueLabelLookup(request.MetadataContext, null)
                .ToList();

            CurationContextSection? variablesSection = null;

            // An index loop, not foreach, because BuildValuesSection needs the subject's position
            // to take its neighbours.
            for (int i = 0; i < valueLabelLookup.Count; i++)
            {
                // Every value is counted, labeled or not, so the outcome reports all values
                // examined.
                checkedValues++;
                KeyValuePair<string, string> valueLabel = valueLabelLookup[i];
                // A label of only spaces counts as empty, the same as a missing one.
                if (!string.IsNullOrWhiteSpace(valueLabel.Value))
                {
                    continue;
                }

                // Build the shared variables section no earlier than the first finding,
                // so no query is issued for a set with no empty labels.
                variablesSection ??= BuildVariablesSection(
                    columnsBySet.GetValueOrDefault(valueLabelSet.Id) ?? new List<EntityResponse>(),
                    request.MetadataContext,
                    request.DefaultLanguage);

                findings.Add(new CurationFinding
                {
                    Id = CurationCheckHelpers.MakeId(Id, new[] { setKey, valueLabel.Key }),
                    CheckId = Id,
                    Location = CurationCheckHelpers.SetValueLocation(setName, valueLabel.Key),
                    Summary = "Empty label",
                    Body = $"Value {valueLabel.Key} in set \"{setName}\" has an empty label.",
                    Context = variablesSection.Entries.Count > 0
                        ? [variablesSection, BuildValuesSection(valueLabelLookup, i)]
                        : [BuildValuesSection(valueLabelLookup, i)],
                    NavigationTargets = [CurationCheckHelpers.SetTarget(valueLabelSet)],
                    Fixes = [new AddValueLabelFix {
                        ActionLabel = "Add label",
                        IsPrimary = true,
                        RequiresInput = true,
                        InputPrompt = $"Label for value {valueLabel.Key}...",
                        ValueLabelSetId = valueLabelSet.Id,
                        Notation = valueLabel.Key,
                        Language = request.DefaultLanguage,
                    }],
                });
            }

            checkedSets++;
            reportProgress?.Invoke(checkedSets, total);
        }

        await Task.CompletedTask;
        return new CurationCheckOutcome(findings, checkedValues, "Every value in every referenced set is labeled.");
    }

    /// <summary>
    /// How many values each side of the subject value are shown for.
    /// </summary>
    private const int ValueContextRadius = 7;

    /// <summary>
    /// The number of variables listed above the subject value, before the rest are summarized.
    /// </summary>
    private const int MaxContextVariables = 10;

    /// <summary>
    /// The variables a value label set is applied to, shared by every finding for the set.
    /// </summary>
    private static CurationContextSection BuildVariablesSection(
        List<EntityResponse> columns,
        MetadataContext metadataContext,
        string language)
    {
        List<CurationContextEntry> entries = columns.Take(MaxContextVariables).Select(column => new CurationContextEntry(
            column.GetName(metadataContext),
            GetLabelText(column, metadataContext, language),
            false)).ToList();
        // The third argument is how many variables were not listed; e.g. 14 columns give 10
        // entries and 4 left over.
        return new CurationContextSection("Variables using this set", entries, columns.Count - entries.Count);
    }

    /// <summary>
    /// The entries of a value label set around the value that lacks its label.
    /// </summary>
    private static CurationContextSection BuildValuesSection(
        List<KeyValuePair<string, string>> entries,
        int subjectIndex)
    {
        // A window of up to 7 values either side plus the subject, so at most 15; it is clipped at
        // both ends, e.g. subject 2 of 20 shows indices 0 to 9.
        int start = Math.Max(0, subjectIndex - ValueContextRadius);
        int end = Math.Min(entries.Count, subjectIndex + ValueContextRadius + 1);

        List<CurationContextEntry> entryList = [];
        for (int i = start; i < end; i++)
        {
            entryList.Add(new CurationContextEntry(entries[i].Key, entries[i].Value.Trim(), i == subjectIndex));
        }

        // The remainder is the number of values outside the window, e.g. 20 values with 10 shown
        // gives 10.
        return new CurationContextSection("Values in this set", entryList, entries.Count - entryList.Count);
    }

    /// <summary>
    /// The label a variable has in the language the curation is run in, falling back to
    /// any language when it has no label in that one.
    /// </summary>
    private static string GetLabelText(EntityResponse column, MetadataContext metadataContext, string language)
    {
        Dictionary<string, string>? labels = column.GetLabel(metadataContext);
        if (labels is null)
        {
            return string.Empty;
        }

        // A blank label in the requested language falls through to the other languages instead of
        // being returned.
        if (labels.TryGetValue(language, out string? label) && !string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        // Takes the first non blank label in the dictionary's enumeration order; with none, an
        // empty string is shown.
        return labels.Values.FirstOrDefault(label => !string.IsNullOrWhiteSpace(label)) ?? string.Empty;
    }
}
