/*
 * Compares two versions of a physical instance and builds one flat list of differences. It first
 * compares the instance's own simple properties, then logical records added or removed across all
 * data relationships, then, for each pair of matching records, variables added, removed or
 * changed. Variable comparisons use the generic detector, a representation-type check and, where
 * both sides have a code list, the code list detector. Record and variable add/remove entries take
 * their label, version responsibility and rationale from the new instance.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.DifferenceDetection;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Commands.DifferenceDetection
{
    public class PhysicalInstanceDifferenceDetector
    {
        public DifferenceResult DetectDifferences(PhysicalInstance oldPi, PhysicalInstance newPi)
        {
            DifferenceResult differences = new DifferenceResult();

            // Compare simple properties of the physical instance
            var piDiffs = new GenericDifferenceDetector().DetectDifferences(oldPi, newPi, newPi.DisplayLabel, true).Diffs;
            foreach (Difference diff in piDiffs)
            {
                differences.Diffs.Add(diff);
            }

            // Assume only a single logical record, compare variables.
            IEnumerable<LogicalRecord> oldLogicalRecords = oldPi.DataRelationships.SelectMany(x => x.LogicalRecords);
            IEnumerable<LogicalRecord> newLogicalRecords = newPi.DataRelationships.SelectMany(x => x.LogicalRecords);

            // With exactly one record per side the two are treated as the same record whatever
            // their identifiers, so no record is reported as added or removed; for example, old
            // {A} and new {B} compares A's variables against B's.
            bool isSingleRecord = oldLogicalRecords.Count() == 1
                               && newLogicalRecords.Count() == 1;

            // Unless there is exactly one logical record on each side, report records that were added or removed.
            if (!isSingleRecord)
            {
                // Find items that were removed.
                var removed = oldLogicalRecords.Except(newLogicalRecords, new IdentifiableComparer());

                // Find items that were added.
                var added = newLogicalRecords.Except(oldLogicalRecords, new IdentifiableComparer());

                // Only removed records that implement IDescribable produce a difference, since the
                // reported value is their DisplayLabel.
                foreach (IDescribable item in removed.OfType<IDescribable>())
                {
                    Difference diff = new Difference
                    {
                        ItemLabel = newPi.DisplayLabel,
                        DifferenceType = DifferenceType.Removed,
                        PropertyName = DdiItemStrings.LogicalRecord_Plural,
                        OldValue = item.DisplayLabel,
                        VersionResponsibility = newPi.VersionResponsibility,
                        VersionRationale = newPi.VersionRationale
                    };

                    differences.Diffs.Add(diff);
                }

                foreach (IDescribable item in added.OfType<IDescribable>())
                {
                    // AddedItem carries the added record itself when it is IVersionable, otherwise
                    // null.
                    Difference diff = new Difference
                    {
                        ItemLabel = newPi.DisplayLabel,
                        DifferenceType = DifferenceType.Added,
                        PropertyName = DdiItemStrings.LogicalRecord_Plural,
                        NewValue = item.DisplayLabel,
                        AddedItem = item as IVersionable,
                        VersionResponsibility = newPi.VersionResponsibility,
                        VersionRationale = newPi.VersionRationale
                    };

                    differences.Diffs.Add(diff);
                }
            }

            // Example with old {A, B} and new {B, C}: A was reported as removed and C as added
            // above; here B is paired by identifier and its variables compared, while C finds no
            // old record and is skipped.
            foreach (LogicalRecord newRecord in newLogicalRecords)
            {
                // We can only compare variables if we have one record in both old and new.
                // Otherwise find the common record.
                LogicalRecord oldRecord = oldLogicalRecords.FirstOrDefault();
                if (!isSingleRecord)
                {
                    oldRecord = oldLogicalRecords.FirstOrDefault(x => x.Identifier == newRecord.Identifier);
                }

                if (oldRecord is { })
                {
                    // The added/removed sets use IdentifiableComparer, while the pairing loop
                    // further down matches variables by Identifier equality.
                    var oldVariables = oldRecord.VariablesInRecord;
                    var newVariables = newRecord.VariablesInRecord;

                    // Find variables that were removed.
                    var removed = oldVariables.Except(newVariables, new IdentifiableComparer());

                    // Find variables that were added.
                    var added = newVariables.Except(oldVariables, new IdentifiableComparer());

                    foreach (Variable item in removed.OfType<Variable>())
                    {
                        Difference diff = new Difference
                        {
                            ItemLabel = newPi.DisplayLabel,
                            DifferenceType = DifferenceType.Removed,
                            PropertyName = DdiItemStrings.Variable_Plural,
                            OldValue = item.DisplayLabel,
                            VersionResponsibility = newPi.VersionResponsibility,
                            VersionRationale = newPi.VersionRationale
                        };

                        differences.Diffs.Add(diff);
                    }

                    foreach (Variable item in added.OfType<Variable>())
                    {
                        Difference diff = new Difference
                        {
                            ItemLabel = newPi.DisplayLabel,
                            DifferenceType = DifferenceType.Added,
                            PropertyName = DdiItemStrings.Variable_Plural,
                            NewValue = item.DisplayLabel,
                            AddedItem = item as IVersionable,
                            VersionResponsibility = newPi.VersionResponsibility,
                            VersionRationale = newPi.VersionRationale
                        };

                        differences.Diffs.Add(diff);
                    }

                    // Items left are in both. Compare properties.
                    foreach (Variable newVariable in newVariables)
                    {
                        // Variables with no old counterpart were already reported as added and are
                        // skipped here.
                        var oldVariable = oldVariables.FirstOrDefault(x => x.Identifier == newVariable.Identifier);
                        if (oldVariable is { })
                        {
                            // Compare simple properties of the variable.
                            var detector = new GenericDifferenceDetector();
                            // The generic detector labels each difference with the variable's best
                            // name, and the loop then prefixes it with the instance label and the
                            // singular variable word, giving '<instance> - <variable word>: age'
                            // for a variable named age.
                            var variableDiffs = detector.DetectDifferences(oldVariable, newVariable, newVariable.ItemName.Best, true).Diffs;
                            foreach (Difference diff in variableDiffs)
                            {
                                diff.ItemLabel = $"{newPi.DisplayLabel} - {DdiItemStrings.Variable_Singular}: {diff.ItemLabel}";
                                differences.Diffs.Add(diff);
                            }

                            // Compare representation type.
                            if (oldVariable.RepresentationType != newVariable.RepresentationType)
                            {
                                // Representation type is compared outside the generic detector and
                                // reported as Updated under the fixed property name
                                // 'Representation', with responsibility and rationale taken from
                                // the new variable rather than the instance.
                                Difference diff = new Difference
                                {
                                    ItemLabel = $"{newPi.DisplayLabel} - {DdiItemStrings.Variable_Singular}: {newVariable.ItemName.Best}",
                                    DifferenceType = DifferenceType.Updated,
                                    PropertyName = "Representation",
                                    OldValue = oldVariable.RepresentationType.ToString(),
                                    NewValue = newVariable.RepresentationType.ToString(),
                                    VersionResponsibility = newVariable.VersionResponsibility,
                                    VersionRationale = newVariable.VersionRationale
                                };

                                differences.Diffs.Add(diff);
                            }

                            CodeList? oldCodeList = oldVariable.CodeRepresentation?.Codes;
                            CodeList? newCodeList = newVariable.CodeRepresentation?.Codes;

                            // Code lists are compared only when both versions of the variable have
                            // one; when only one side has a code list nothing is compared here,
                            // and the code list differences are appended without the instance
                            // prefix.
                            if (oldCodeList is { } && newCodeList is { })
                            {
                                CodeListDifferenceDetector codeListDifferenceDetector = new CodeListDifferenceDetector();
                                var codeListDifferences = codeListDifferenceDetector.DetectDifferences(oldCodeList, newCodeList);
                                foreach (Difference diff in codeListDifferences.Diffs)
                                {
                                    differences.Diffs.Add(diff);
                                }
                            }
                        }
                    }

                }
            }


            return differences;
        }
    }
}
