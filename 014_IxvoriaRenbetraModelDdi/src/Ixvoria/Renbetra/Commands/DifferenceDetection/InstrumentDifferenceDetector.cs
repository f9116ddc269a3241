/*
 * Compares two versions of an instrument's activity tree and collects the differences into one
 * DifferenceResult. After the generic diffs on the instruments themselves, ProcessSequence handles
 * one sequence at a time. It reports activities present on only one side by identifier, then pairs
 * each new activity with an old one of the same item type and construct name and runs the generic
 * detector on the pair. It then descends into child sequences, if-else branches and loops, and
 * hands question code lists to CodeListDifferenceDetector. Responsibility and rationale on
 * sequence-level entries come from the new sequence being walked.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.DifferenceDetection;
using System.Linq;

namespace Ixvoria.Renbetra.Commands.DifferenceDetection
{
    public class InstrumentDifferenceDetector
    {
        public DifferenceResult DetectDifferences(Instrument oldInst, Instrument newInst)
        {
            DifferenceResult result = new DifferenceResult();

            var genericDetector = new GenericDifferenceDetector();
            var instDiff = genericDetector.DetectDifferences(oldInst, newInst, "");
            foreach (var diff in instDiff.Diffs)
                result.Diffs.Add(diff);

            ProcessSequence(oldInst.Sequence, newInst.Sequence, result, newInst.DisplayLabel);

            return result;
        }

        private void ProcessSequence(
            CustomSequenceActivity oldSequence,
            CustomSequenceActivity newSequence,
            DifferenceResult result,
            string itemLabel)
        {
            var oldActivities = oldSequence.Activities;
            var newActivities = newSequence.Activities;

            // Added and removed activities are decided by type and Identifier, while the matching
            // loop below pairs activities by item type and name. An activity whose identifier
            // changed but whose name did not is therefore listed as both removed and added, and is
            // also compared as a pair.
            var removed = oldActivities.Except(newActivities, new IdentifiableComparer());
            var added = newActivities.Except(oldActivities, new IdentifiableComparer());

            // Only activities that implement IDescribable are listed, because each entry uses
            // their DisplayLabel.
            foreach (var remItem in removed.OfType<IDescribable>())
            {
                Difference d = new Difference
                {
                    ItemLabel = itemLabel,
                    DifferenceType = DifferenceType.Removed,
                    PropertyName = DdiItemStrings.CustomSequenceActivity_Singular,
                    OldValue = remItem.DisplayLabel,
                    VersionResponsibility = newSequence.VersionResponsibility,
                    VersionRationale = newSequence.VersionRationale
                };
                result.Diffs.Add(d);
            }

            foreach (var addItem in added.OfType<IDescribable>())
            {
                // AddedItem is null when the added activity is not IVersionable.
                Difference d = new Difference
                {
                    ItemLabel = itemLabel,
                    DifferenceType = DifferenceType.Added,
                    PropertyName = DdiItemStrings.CustomSequenceActivity_Singular,
                    NewValue = addItem.DisplayLabel,
                    AddedItem = addItem as IVersionable,
                    VersionResponsibility = newSequence.VersionResponsibility,
                    VersionRationale = newSequence.VersionRationale
                };
                result.Diffs.Add(d);
            }

            // Match activity
            foreach (var newItem in newActivities)
            {
                // If several old activities share the item type and name, the first one becomes
                // the pair. New activities with no match get no pairwise comparison here.
                var oldItem = oldActivities.FirstOrDefault(x =>
                    x.ItemType == newItem.ItemType &&
                    ActivityNameComparer.GetNameForConstruct(x) == ActivityNameComparer.GetNameForConstruct(newItem)
                );

                if (oldItem != null)
                {
                    var genericDetector = new GenericDifferenceDetector();
                    var actDiff = genericDetector.DetectDifferences(oldItem, newItem, newItem.DisplayLabel);
                    foreach (var diff in actDiff.Diffs) result.Diffs.Add(diff);

                    if (oldItem is CustomSequenceActivity oldSub && newItem is CustomSequenceActivity newSub)
                    {
                        ProcessSequence(oldSub, newSub, result, newSub.DisplayLabel);
                    }
                    else if (oldItem is QuestionActivity oldQActivity && newItem is QuestionActivity newQActivity)
                    {
                        var oldQuestion = oldQActivity.Question;
                        // Only the first code domain among each question's response domains is
                        // compared. A missing question or code domain on either side skips the
                        // code list comparison.
                        var oldCodeList = oldQuestion?.ResponseDomains.OfType<CodeDomain>().FirstOrDefault()?.Codes;
                        var newQuestion = newQActivity.Question;
                        var newCodeList = newQuestion?.ResponseDomains.OfType<CodeDomain>().FirstOrDefault()?.Codes;
                        if (oldCodeList != null && newCodeList != null)
                        {
                            var codeListDetector = new CodeListDifferenceDetector();
                            var codeCodeLIstDiff = codeListDetector.DetectDifferences(oldCodeList, newCodeList);
                            foreach (var diff in codeCodeLIstDiff.Diffs)
                            {
                                // Overwrites each code list diff's label with the new code list's
                                // DisplayLabel, including the labels of diffs from the generic
                                // detector.
                                diff.ItemLabel = newCodeList.DisplayLabel;
                                result.Diffs.Add(diff);
                            }
                        }
                    }
                    else if(oldItem is CustomIfElseActivity oldIf && newItem is CustomIfElseActivity newIf)
                    {
                        // Only if-else activities with exactly one branch on both sides are
                        // compared further; continue moves on to the next new activity.
                        if (oldIf.Branches.Count != 1 || newIf.Branches.Count != 1) continue;

                        var oldBranch = oldIf.Branches[0];
                        var newBranch = newIf.Branches[0];

                        // The condition is compared as source code text, so any textual change,
                        // even in whitespace, is reported as Changed and labelled with the
                        // branch's child sequence.
                        if (oldBranch.Condition.CurrentSourceCode.Code != newBranch.Condition.CurrentSourceCode.Code)
                        {
                            result.Diffs.Add(new Difference 
                            {
                                ItemLabel = newBranch.ChildSequence.DisplayLabel,
                                DifferenceType = DifferenceType.Changed,
                                PropertyName = "Condition",
                                OldValue = oldBranch.Condition.CurrentSourceCode.Code,
                                NewValue = newBranch.Condition.CurrentSourceCode.Code,
                                VersionResponsibility = newIf.VersionResponsibility,
                                VersionRationale = newIf.VersionRationale
                            });
                        }
                        ProcessSequence(oldBranch.ChildSequence, newBranch.ChildSequence, result, newBranch.ChildSequence.DisplayLabel);
                    }
                    else if (oldItem is CustomLoopActivity oldLoop && newItem is CustomLoopActivity newLoop)
                    {
                        // Unlike branches, loop contents are labelled with the loop's own
                        // DisplayLabel rather than the label of its child sequence.
                        ProcessSequence(oldLoop.ChildSequence, newLoop.ChildSequence, result, newLoop.DisplayLabel);
                    }
                }
            }
        }
    }
}
