/*
 * Visitor that wraps each question, statement and measurement activity met during a walk in a
 * QuestionInInstrument. Alongside it, it records the enclosing sequences, branches and loops. The
 * enclosing constructs are read from the base visitor's depth collection at the moment the item is
 * visited, so the result depends on the base traversal maintaining it. Callers run the visit and
 * then read Questions in visit order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Utility for retrieving all the question and statement items in an instrument.
    /// </summary>
    public class InstrumentQuestionGatherer : VersionableVisitorBase
    {
        public List<QuestionInInstrument> Questions { get; protected set; }

        public InstrumentQuestionGatherer()
            : base()
        {
            this.Questions = new List<QuestionInInstrument>();
        }

        public override void BeginVisitItem(IVersionable item)
        {
            // Each of the three activity kinds is collected; every other item only passes through
            // to the base call.
            if (item is QuestionActivity || item is StatementActivity || item is MeasurementActivity)
            {
                // We encountered a question; store it.
                var qa = item as QuestionActivity;
                var sa = item as StatementActivity;
                var ma = item as MeasurementActivity;

                QuestionInInstrument qii = null;
                if (qa != null)
                {
                    qii = new QuestionInInstrument(qa);
                }
                else if (sa != null)
                {
                    qii = new QuestionInInstrument(sa);
                }
                else if (ma != null)
                {
                    qii = new QuestionInInstrument(ma);
                }

                // If this is in a loop, determine the loop level.
                int level = 0;
                // The depth collection is copied, reversed and scanned from index 2, so its first
                // two entries after reversal are never considered.
                var depthList = this.depth.ToList();
                depthList.Reverse();
                for (int i = 2; i < depthList.Count; i++)
                {
                    var controlConstruct = depthList[i];
                    bool found = true;
                    var qiic = new QuestionInInstrumentCondition();

                    // IfThenElse is a control construct, but we'll treat it specially
                    if (controlConstruct is CustomSequenceActivity)
                    {
                        var seq = controlConstruct as CustomSequenceActivity;
                        qiic.ConditionType = DdiItemType.Sequence;
                        qiic.Condition = seq.DisplayLabel;
                        qiic.Title = seq.DisplayLabel;
                    }
                    else if (controlConstruct is CustomIfElseActivity)
                    {
                        // Level counts only branches and loops. In a loop followed by an if, their
                        // conditions get levels 1 and 2, and a sequence takes the level reached
                        // before it.
                        level++;
                        qiic.ConditionType = DdiItemType.IfThenElse;
                        i++;
                        // The entry after an if-else is taken as the chosen branch's child
                        // sequence and is then skipped by the loop.
                        var seq = depthList[i];

                        var branch = (controlConstruct as CustomIfElseActivity).Branches
                            .Where(x => x.ChildSequence == seq)
                            .FirstOrDefault();

                        // If no branch has that child sequence, the entry is still recorded, with
                        // no condition text.
                        if (branch != null)
                        {
                            // Any exception while reading the description or the neutral-language
                            // synopsis is swallowed, leaving the condition to the fallback below.
                            try
                            {
                                var description = branch.Condition.Description.Best;
                                var logic = branch.Condition.GetSourceCodeForLanguage("Neutral")?.GetSynopsis();

                                // HasFormalLogic is true only for a non-blank synopsis. When both
                                // parts exist they are joined with a newline, e.g. 'Age over 18'
                                // and 'age > 18' give 'Age over 18\nage > 18'.
                                qiic.HasFormalLogic = !String.IsNullOrWhiteSpace(logic);

                                // Get a description for the condition, with the formal logic appended.
                                if (!String.IsNullOrWhiteSpace(description) && !String.IsNullOrWhiteSpace(logic))
                                    qiic.Condition = description + "\n" + logic;
                                else if (!String.IsNullOrWhiteSpace(description))
                                    qiic.Condition = description;
                                else if (!String.IsNullOrWhiteSpace(logic))
                                    qiic.Condition = logic;
                                else
                                    qiic.Condition = String.Empty;


                            }
                            catch
                            {
                                // ignored
                            }

                            // Fall back to the naive ToString
                            if (String.IsNullOrWhiteSpace(qiic.Condition))
                            {
                                // When no readable text was found, the condition's ToString is
                                // used and marked as formal logic.
                                qiic.Condition = branch.Condition.ToString();
                                qiic.HasFormalLogic = true;
                            }
                        }
                    }
                    else if (controlConstruct is CustomWhileActivity)
                    {
                        // While, until and loop constructs all raise the level, record their
                        // condition's ToString and display label, and skip the following entry.
                        level++;
                        var rc = controlConstruct as CustomWhileActivity;
                        qiic.ConditionType = DdiItemType.RepeatWhile;
                        qiic.Condition = rc.Condition.ToString();
                        qiic.Title = rc.DisplayLabel;
                        // Increment i, since we need to skip the immediately subsequent sequence.
                        i++;
                    }
                    else if (controlConstruct is CustomUntilActivity)
                    {
                        level++;
                        var rc = controlConstruct as CustomUntilActivity;
                        qiic.ConditionType = DdiItemType.RepeatUntil;
                        qiic.Condition = rc.Condition.ToString();
                        qiic.Title = rc.DisplayLabel;
                        i++;
                    }
                    else if (controlConstruct is CustomLoopActivity)
                    {
                        level++;
                        var loop = controlConstruct as CustomLoopActivity;
                        qiic.ConditionType = DdiItemType.Loop;
                        qiic.Condition = loop.Condition.ToString();
                        qiic.Title = loop.DisplayLabel;
                        i++;
                    }
                    else
                    {
                        // Other construct types are not recorded and do not change the level.
                        found = false;
                    }

                    if (found)
                    {
                        qiic.Level = level;
                        qii.Conditions.Add(qiic);
                    }
                }


                // qii cannot be null here, because the outer check guarantees that one of the
                // three casts succeeded.
                this.Questions.Add(qii);
            }

            // The base implementation is called for every item, whether or not it was collected.
            base.BeginVisitItem(item);
        }
    }
}
