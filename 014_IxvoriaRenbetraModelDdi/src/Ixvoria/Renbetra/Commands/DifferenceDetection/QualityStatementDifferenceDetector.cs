/*
 * Compares two versions of a quality statement, first its simple properties through the generic
 * detector and then its items, keyed by the composite identifier of each item's compliance
 * concept. Keys found on one side only give removed or added entries with a blank item label and
 * property name, and their version responsibility and rationale come from the new statement. Items
 * present on both sides are compared property by property.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.DifferenceDetection;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using System.Linq;

namespace Ixvoria.Renbetra.Commands.DifferenceDetection
{
    public class QualityStatementDifferenceDetector
    {
        public DifferenceResult DetectDifferences(QualityStatement oldQS, QualityStatement newQS)
        {
            DifferenceResult differences = new DifferenceResult();

            // Compare simple properties of the quality statement.
            var instrumentDiffs = new GenericDifferenceDetector().DetectDifferences(oldQS, newQS, newQS.DisplayLabel, true).Diffs;
            foreach (Difference diff in instrumentDiffs)
            {
                differences.Diffs.Add(diff);
            }

            // Except yields distinct keys, so two items sharing one compliance concept produce a
            // single added or removed entry, and the lookups below take the first item with that
            // key.
            var oldIdentifiers = oldQS.Items.Select(x => x.ComplianceConcept.CompositeId).ToList();
            var newIdentifiers = newQS.Items.Select(x => x.ComplianceConcept.CompositeId).ToList();

            var removed = oldIdentifiers.Except(newIdentifiers);
            var added = newIdentifiers.Except(oldIdentifiers);

            foreach (IdentifierTriple removedIdentifier in removed)
            {
                // The old item is looked up again by key to get its concept's display label for
                // the entry.
                QualityStatementItem remove = oldQS.Items.FirstOrDefault(x => x.ComplianceConcept.CompositeId == removedIdentifier);

                Difference diff = new Difference
                {
                    ItemLabel = string.Empty,
                    DifferenceType = DifferenceType.Removed,
                    PropertyName = string.Empty,
                    OldValue = remove.ComplianceConcept.DisplayLabel,
                    VersionResponsibility = newQS.VersionResponsibility,
                    VersionRationale = newQS.VersionRationale
                };

                differences.Diffs.Add(diff);
            }

            foreach (IdentifierTriple addedIdentifier in added)
            {
                QualityStatementItem add = newQS.Items.FirstOrDefault(x => x.ComplianceConcept.CompositeId == addedIdentifier);

                Difference diff = new Difference
                {
                    ItemLabel = string.Empty,
                    DifferenceType = DifferenceType.Added,
                    PropertyName = string.Empty,
                    NewValue = add.ComplianceConcept.DisplayLabel,
                    VersionResponsibility = newQS.VersionResponsibility,
                    VersionRationale = newQS.VersionRationale
                };

                differences.Diffs.Add(diff);
            }

            // Items are paired by concept key; the generic detector labels each difference with
            // the concept's display label, which is kept unchanged.
            foreach (QualityStatementItem newItem in newQS.Items)
            {
                QualityStatementItem? oldItem = oldQS.Items.FirstOrDefault(x => x.ComplianceConcept.CompositeId == newItem.ComplianceConcept.CompositeId);
                if (oldItem is { })
                {
                    var detector = new GenericDifferenceDetector();
                    var itemDiffs = detector.DetectDifferences(oldItem, newItem, newItem.ComplianceConcept.DisplayLabel, true).Diffs;
                    foreach (Difference diff in itemDiffs)
                    {
                        diff.ItemLabel = $"{diff.ItemLabel}";
                        differences.Diffs.Add(diff);
                    }
                }
            }

            return differences;
        }
    }
}
