/*
 * Compares two quality statements. The generic field changes are recorded first. Then the
 * compliance items on each side are keyed by compliance concept identifier and matched up.
 * Concepts only on the new side become Added, concepts only on the old side become Removed, and
 * matched concepts whose descriptions differ become Modified. All of these are collected under one
 * "Compliance statements" field change.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    public class QualityStatementFieldComparer : IFieldComparer
    {
        public void Compare(Renbetra.Comparison.ChangeNode node, Ixvoria.Renbetra.Model.IVersionable oldItem, Ixvoria.Renbetra.Model.IVersionable newItem)
        {
            GenericFieldComparer.Instance.Compare(node, oldItem, newItem);

            QualityStatement? oldStatement = oldItem as QualityStatement;
            QualityStatement? newStatement = newItem as QualityStatement;
            // If either side is not a QualityStatement, only the generic result remains.
            if (oldStatement is null || newStatement is null)
            {
                return;
            }

            Dictionary<Guid, QualityStatementItem> oldByConcept = IndexByConcept(oldStatement);
            Dictionary<Guid, QualityStatementItem> newByConcept = IndexByConcept(newStatement);
            List<OptionChange> optionChanges = new();

            foreach (var pair in newByConcept)
            {
                // A concept missing from the old statement is new, so only NewLabel is filled.
                if (!oldByConcept.TryGetValue(pair.Key, out var oldItemValue))
                {
                    optionChanges.Add(new OptionChange
                    {
                        Kind = FieldChangeKind.Added,
                        Value = GetConceptLabel(pair.Value),
                        NewLabel = GetDescription(pair.Value),
                    });
                    continue;
                }

                string oldDescription = GetDescription(oldItemValue);
                string newDescription = GetDescription(pair.Value);
                // The comparison is ordinal, so a difference only in letter case still counts as a
                // modification.
                if (!string.Equals(oldDescription, newDescription, StringComparison.Ordinal))
                {
                    optionChanges.Add(new OptionChange
                    {
                        Kind = FieldChangeKind.Modified,
                        Value = GetConceptLabel(pair.Value),
                        OldLabel = oldDescription,
                        NewLabel = newDescription,
                    });
                }
            }

            // This second pass finds concepts dropped from the new side. Matched concepts were
            // handled in the first loop, so none is reported twice.
            foreach (var pair in oldByConcept)
            {
                if (!newByConcept.ContainsKey(pair.Key))
                {
                    optionChanges.Add(new OptionChange
                    {
                        Kind = FieldChangeKind.Removed,
                        Value = GetConceptLabel(pair.Value),
                        OldLabel = GetDescription(pair.Value),
                    });
                }
            }

            // One Modified field change wraps every option change. With none, no row is added, so
            // an unchanged statement adds nothing.
            if (optionChanges.Count > 0)
            {
                ComparisonValues.AddFieldChange(
                    node.FieldChanges,
                    "Compliance statements",
                    FieldChangeKind.Modified,
                    style: FieldChangeStyle.Options).OptionChanges.AddRange(optionChanges);
            }
        }

        private static Dictionary<Guid, QualityStatementItem> IndexByConcept(QualityStatement statement)
        {
            Dictionary<Guid, QualityStatementItem> results = new();

            foreach (QualityStatementItem item in statement.Items)
            {
                // Null items and items without a compliance concept are skipped, so they never
                // appear as changes.
                if (item?.ComplianceConcept is null)
                {
                    continue;
                }

                // When two items share a concept identifier, the first one wins. For example,
                // items A and B both on concept X index only A, and B's description is never
                // compared.
                if (!results.ContainsKey(item.ComplianceConcept.Identifier))
                {
                    results.Add(item.ComplianceConcept.Identifier, item);
                }
            }

            return results;
        }

        private static string GetConceptLabel(QualityStatementItem item)
        {
            if (item.ComplianceConcept is null)
            {
                return string.Empty;
            }

            return ComparisonValues.NormalizeText(item.ComplianceConcept.DisplayLabel);
        }

        private static string GetDescription(QualityStatementItem item)
        {
            return ComparisonValues.GetBestPlainText(item.ComplianceDescription);
        }
    }
}
