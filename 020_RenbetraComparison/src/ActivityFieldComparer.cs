/*
 * Records field-level differences between an old and a new version of a survey instrument and its
 * activities, adding them to a change node's FieldChanges list. CollectInstrumentChanges handles
 * the survey itself. CollectChanges first handles condition branches on their own, then compares
 * name and display logic, then hands off to a per-kind helper chosen by the node's type string.
 * Each helper casts both activities to its expected class and returns without adding anything when
 * either cast fails. All comparisons go through ComparisonValues helpers, called in a fixed order
 * against the same results list.
 */
using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Commands.DifferenceDetection;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison
{
    /// <summary>
    /// Field comparison for an instrument and its activities.
    /// </summary>
    internal static class ActivityFieldComparer
    {
        public static void CollectInstrumentChanges(ChangeNode node, Instrument oldInstrument, Instrument newInstrument)
        {
            // The survey name is reduced to its best plain-text form before comparing, while Title
            // and Description are passed whole to CompareMultilingual as multilingual fields.
            ComparisonValues.CompareValue("Survey name"
                , ComparisonValues.GetBestPlainText(oldInstrument.ItemName)
                , ComparisonValues.GetBestPlainText(newInstrument.ItemName)
                , node.FieldChanges);
            ComparisonValues.CompareMultilingual("Title", oldInstrument.Label, newInstrument.Label, node.FieldChanges);
            ComparisonValues.CompareMultilingual("Description"
                , oldInstrument.Description
                , newInstrument.Description
                , node.FieldChanges);
        }

        /// <summary>
        /// Both comparison nodes are dereferenced without null checks. NodeType must hold one of
        /// the ChangeNodeTypes strings for the switch below to pick a helper.
        /// </summary>
        public static void CollectChanges(ChangeNode node, InstrumentComparisonNode oldNode, InstrumentComparisonNode newNode)
        {
            var results = node.FieldChanges;
            // A branch node only compares its branch's condition, and a missing branch counts as a
            // null condition. The early return means branch nodes never get Name or Display logic
            // entries.
            if (ChangeNodeTypes.ConditionBranch == node.NodeType)
            {
                var oldCondition = oldNode.Branch == null ? null : oldNode.Branch.Condition;
                var newCondition = newNode.Branch == null ? null : newNode.Branch.Condition;
                ComparisonValues.CompareCondition("Condition", oldCondition, newCondition, results);
                return;
            }

            var oldActivity = oldNode.Activity;
            var newActivity = newNode.Activity;
            // When either side has no activity, no further fields are compared, so this method
            // adds nothing for that node beyond this point.
            if (oldActivity == null || newActivity == null)
            {
                return;
            }

            // Condition nodes skip the Name comparison. Every other activity node compares the
            // construct name built by ActivityNameComparer for each side.
            if (ChangeNodeTypes.Condition != node.NodeType)
            {
                ComparisonValues.CompareValue("Name"
                    , ActivityNameComparer.GetNameForConstruct(oldActivity)
                    , ActivityNameComparer.GetNameForConstruct(newActivity)
                    , results);
            }

            // Display logic is read from the comparison nodes rather than from the activities, and
            // it is compared for every activity node, Condition included.
            ComparisonValues.CompareCondition("Display logic", oldNode.DisplayLogic, newNode.DisplayLogic, results);

            // Node types without a case here, such as Condition or Item, stop after Name and
            // Display logic. Question and QuestionGrid share one handler and the four action kinds
            // share another. Loop passes the base activities because a loop can be one of three
            // classes.
            switch (node.NodeType)
            {
                case ChangeNodeTypes.Question:
                case ChangeNodeTypes.QuestionGrid:
                    CompareQuestionActivity(oldActivity as QuestionActivity, newActivity as QuestionActivity, results);
                    break;
                case ChangeNodeTypes.Statement:
                    CompareStatement(oldActivity as StatementActivity, newActivity as StatementActivity, results);
                    break;
                case ChangeNodeTypes.EditCheck:
                case ChangeNodeTypes.Computation:
                case ChangeNodeTypes.Goto:
                case ChangeNodeTypes.Lookup:
                    CompareAction(oldActivity as ActionActivity, newActivity as ActionActivity, results);
                    break;
                case ChangeNodeTypes.Section:
                    CompareSection(oldActivity as CustomSequenceActivity, newActivity as CustomSequenceActivity, results);
                    break;
                case ChangeNodeTypes.Loop:
                    CompareLoop(oldActivity, newActivity, results);
                    break;
            }
        }

        private static void CompareQuestionActivity(QuestionActivity oldQa, QuestionActivity newQa, List<FieldChange> results)
        {
            if (oldQa == null || newQa == null)
            {
                return;
            }

            // The kind label comes from whichever content property is set. For example, an old
            // Question and a new QuestionGrid give "Question" and "Grid", which produces one
            // "Question type" entry.
            var oldKind = GetCaptureKindLabel(oldQa);
            var newKind = GetCaptureKindLabel(newQa);
            if (oldKind != newKind)
            {
                ComparisonValues.CompareValue("Question type", oldKind, newKind, results);
            }

            // Content is compared when either side has it, so a question that exists on one side
            // only is compared against null.
            if (oldQa.Question != null || newQa.Question != null)
            {
                QuestionFieldComparer.CompareQuestionContent(oldQa.Question, newQa.Question, results);
            }

            if (oldQa.QuestionGrid != null || newQa.QuestionGrid != null)
            {
                QuestionFieldComparer.CompareQuestionGridContent(oldQa.QuestionGrid, newQa.QuestionGrid, results);
            }
        }

        private static void CompareStatement(StatementActivity oldStatement, StatementActivity newStatement, List<FieldChange> results)
        {
            if (oldStatement == null || newStatement == null)
            {
                return;
            }

            ComparisonValues.CompareMultilingual("Statement text"
                , oldStatement.StatementText
                , newStatement.StatementText
                , results);
            ComparisonValues.CompareMultilingual("Interviewer instructions"
                , oldStatement.InterviewerInstructions
                , newStatement.InterviewerInstructions
                , results);
        }

        private static void CompareAction(ActionActivity oldAction, ActionActivity newAction, List<FieldChange> results)
        {
            if (oldAction == null || newAction == null)
            {
                return;
            }

            // The skip target is compared only when at least one side is a goto. An action that
            // becomes a goto therefore shows its target change against whatever TargetName held
            // before.
            if (oldAction.IsGoto || newAction.IsGoto)
            {
                ComparisonValues.CompareValue("Skip target", oldAction.TargetName, newAction.TargetName, results);
            }

            ComparisonValues.CompareSourceCodeCollections("Source code"
                , oldAction.ActionSourceCode
                , newAction.ActionSourceCode
                , results);
            ComparisonValues.CompareMultilingual("Edit check prompt"
                , oldAction.EditCheckPrompt
                , newAction.EditCheckPrompt
                , results);

            // The enforcement level is stored as a user attribute under a fixed key. A missing
            // attribute becomes null, so adding or removing the attribute compares null against a
            // value.
            var oldLevel = oldAction.GetUserAttribute(ActionActivity.EditCheckEnforcementLevelKey);
            var newLevel = newAction.GetUserAttribute(ActionActivity.EditCheckEnforcementLevelKey);
            ComparisonValues.CompareValue("Enforcement level"
                , oldLevel == null ? null : oldLevel.Value
                , newLevel == null ? null : newLevel.Value
                , results);
        }

        private static void CompareSection(CustomSequenceActivity oldSection
            , CustomSequenceActivity newSection
            , List<FieldChange> results)
        {
            if (oldSection == null || newSection == null)
            {
                return;
            }

            ComparisonValues.CompareMultilingual("Title", oldSection.Label, newSection.Label, results);
            ComparisonValues.CompareMultilingual("Description"
                , oldSection.Description
                , newSection.Description
                , results);

            // An execution-order entry is added only when the two orders differ. Their enum names
            // are compared as the values.
            if ((oldSection.ExecutionOrder != SequenceExecutionOrder.Default
                    || newSection.ExecutionOrder != SequenceExecutionOrder.Default)
                && oldSection.ExecutionOrder != newSection.ExecutionOrder)
            {
                ComparisonValues.CompareValue("Execution order"
                    , oldSection.ExecutionOrder.ToString()
                    , newSection.ExecutionOrder.ToString()
                    , results);
            }
        }

        /// <summary>
        /// The loop condition is compared for all three loop classes. The remaining settings need
        /// both sides to be CustomLoopActivity, so a while or until loop on either side gets only
        /// the condition entry.
        /// </summary>
        private static void CompareLoop(ActivityBase oldActivity, ActivityBase newActivity, List<FieldChange> results)
        {
            var oldCondition = GetLoopCondition(oldActivity);
            var newCondition = GetLoopCondition(newActivity);
            ComparisonValues.CompareCondition("Loop condition", oldCondition, newCondition, results);

            var oldLoop = oldActivity as CustomLoopActivity;
            var newLoop = newActivity as CustomLoopActivity;
            if (oldLoop == null || newLoop == null)
            {
                return;
            }

            ComparisonValues.CompareCondition("Initial value", oldLoop.InitialValue, newLoop.InitialValue, results);
            ComparisonValues.CompareCondition("Step value", oldLoop.StepValue, newLoop.StepValue, results);
            // Each nullable setting becomes null when unset and its ToString text otherwise. For
            // example, a fixed count going from unset to 5 compares null with "5".
            ComparisonValues.CompareValue("Iteration count type"
                , oldLoop.IterationCountType.HasValue ? oldLoop.IterationCountType.Value.ToString() : null
                , newLoop.IterationCountType.HasValue ? newLoop.IterationCountType.Value.ToString() : null
                , results);
            ComparisonValues.CompareValue("Fixed iteration count"
                , oldLoop.FixedIterationCount.HasValue ? oldLoop.FixedIterationCount.Value.ToString() : null
                , newLoop.FixedIterationCount.HasValue ? newLoop.FixedIterationCount.Value.ToString() : null
                , results);
            ComparisonValues.CompareValue("Maximum iterations"
                , oldLoop.MaximumIterationsAllowed.HasValue ? oldLoop.MaximumIterationsAllowed.Value.ToString() : null
                , newLoop.MaximumIterationsAllowed.HasValue ? newLoop.MaximumIterationsAllowed.Value.ToString() : null
                , results);
            ComparisonValues.CompareValue("Roster display"
                , oldLoop.RosterDisplayStyle.HasValue ? oldLoop.RosterDisplayStyle.Value.ToString() : null
                , newLoop.RosterDisplayStyle.HasValue ? newLoop.RosterDisplayStyle.Value.ToString() : null
                , results);
            ComparisonValues.CompareMultilingual("Roster member label"
                , oldLoop.RosterMemberLabel
                , newLoop.RosterMemberLabel
                , results);
        }

        /// <summary>
        /// The three loop classes are tried in turn, and any other activity yields a null
        /// condition.
        /// </summary>
        private static Condition GetLoopCondition(ActivityBase activity)
        {
            var loop = activity as CustomLoopActivity;
            if (loop != null)
            {
                return loop.Condition;
            }

            var whileLoop = activity as CustomWhileActivity;
            if (whileLoop != null)
            {
                return whileLoop.Condition;
            }

            var untilLoop = activity as CustomUntilActivity;
            if (untilLoop != null)
            {
                return untilLoop.Condition;
            }

            return null;
        }

        /// <summary>
        /// Checks Question, then QuestionGrid, then QuestionBlock. It falls back to "Question" when
        /// none is set, so an empty activity and a plain question get the same label.
        /// </summary>
        private static string GetCaptureKindLabel(QuestionActivity activity)
        {
            if (activity.Question != null)
            {
                return "Question";
            }

            if (activity.QuestionGrid != null)
            {
                return "Grid";
            }

            if (activity.QuestionBlock != null)
            {
                return "Block";
            }

            return "Question";
        }
    }
}
