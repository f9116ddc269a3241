/*
 * Compares two versions of a code list and gathers the changes into one DifferenceResult.
 * DetectDifferences first copies the diffs the generic detector finds on the list objects
 * themselves, then ProcessLevel walks the codes one level at a time. At each level it pairs codes
 * by Value to report removals, additions and per-code category changes, and it recurses into the
 * child codes of matched pairs. Every code-level diff carries the new list's label and its version
 * responsibility and rationale.
 */
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.DifferenceDetection;
using System.Linq;

namespace Ixvoria.Renbetra.Commands.DifferenceDetection
{
    public class CodeListDifferenceDetector
    {
        public DifferenceResult DetectDifferences(CodeList oldCodeList, CodeList newCodeList)
        {
            DifferenceResult result = new DifferenceResult();

            var genericDetector = new GenericDifferenceDetector();
            // An empty item name is passed for the list itself, while the per-code comparisons
            // below pass the code Value instead.
            var cDiff = genericDetector.DetectDifferences(oldCodeList, newCodeList, "");
            foreach (var diff in cDiff.Diffs)
                result.Diffs.Add(diff);

            // Recursion starts at the top-level codes with the new list's DisplayLabel, which
            // stays the ItemLabel for codes at every depth.
            ProcessLevel(oldCodeList.Codes, newCodeList.Codes, result, newCodeList.DisplayLabel, newCodeList);

            return result;
        }

        private void ProcessLevel(System.Collections.ObjectModel.Collection<Code> oldCodes, System.Collections.ObjectModel.Collection<Code> newCodes, DifferenceResult result, string itemLabel, CodeList newCodeList)
        {
            // Codes are keyed by Value only, and Except and Intersect treat the values as sets. If
            // one level holds two codes with the same Value, only the first one FirstOrDefault
            // finds is reported or compared. Example: old values 1,2,3 and new values 2,3,4 give 1
            // removed, 4 added, and 2 and 3 compared.
            var oldValues = oldCodes.Select(x => x.Value);
            var newValues = newCodes.Select(x => x.Value);

            foreach (var removedValue in oldValues.Except(newValues))
            {
                var oldCode = oldCodes.FirstOrDefault(x => x.Value == removedValue);
                Difference d = new Difference
                {
                    ItemLabel = itemLabel,
                    DifferenceType = DifferenceType.Removed,
                    PropertyName = "Codes",
                    OldValue = oldCode?.ToString(),
                    VersionResponsibility = newCodeList.VersionResponsibility,
                    VersionRationale = newCodeList.VersionRationale
                };
                result.Diffs.Add(d);
            }

            foreach (var addedValue in newValues.Except(oldValues))
            {
                var newCode = newCodes.FirstOrDefault(x => x.Value == addedValue);
                // Added entries also carry the new code's Category as AddedItem, whereas removed
                // entries above set only OldValue.
                Difference d = new Difference
                {
                    ItemLabel = itemLabel,
                    DifferenceType = DifferenceType.Added,
                    PropertyName = "Codes",
                    NewValue = newCode?.ToString(),
                    AddedItem = newCode?.Category,
                    VersionResponsibility = newCodeList.VersionResponsibility,
                    VersionRationale = newCodeList.VersionRationale
                };
                result.Diffs.Add(d);
            }

            foreach (var sameValue in oldValues.Intersect(newValues))
            {
                var oldCode = oldCodes.FirstOrDefault(x => x.Value == sameValue);
                var newCode = newCodes.FirstOrDefault(x => x.Value == sameValue);

                if (oldCode != null && newCode != null)
                {
                    // The code Value is passed as the item name so category diffs can be told apart
                    // between codes, for example "3" for the code with Value 3.
                    var catDiff = new GenericDifferenceDetector().DetectDifferences(oldCode.Category, newCode.Category, itemName: sameValue);
                    foreach (var dCat in catDiff.Diffs) result.Diffs.Add(dCat);

                    // Recursion happens when either side has children. If one side has none, each
                    // child Value on the other side comes out as removed or added.
                    if (oldCode.ChildCodes.Any() || newCode.ChildCodes.Any())
                    {
                        ProcessLevel(oldCode.ChildCodes, newCode.ChildCodes, result, itemLabel, newCodeList);
                    }
                }
            }
        }
    }
}
