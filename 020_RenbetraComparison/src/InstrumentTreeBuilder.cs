/*
 * Converts a survey instrument into a tree of InstrumentComparisonNode objects by walking its
 * activity hierarchy. Build creates the Survey root and hands the top sequence to
 * AddSequenceChildren, which sends each activity through ProcessActivity. There, nested sequences
 * become Section nodes, single-child composites become Loop nodes, if/else activities go to
 * ProcessIfElse, and the rest become typed leaves through AddNode. A path set of identifiers on
 * the current route stops cycles, and nodes are registered in the index of the tree field.
 * Single-branch conditions can be flattened so their content hangs under the enclosing node, with
 * the branch condition as display logic and the absorbed identifiers kept as wrapper ids.
 */
using Ixvoria.Renbetra.Commands.DifferenceDetection;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
	internal class InstrumentTreeBuilder
	{
		/// <summary>
		/// Set by Build and used by AddNode and ProcessIfElse for indexing, so an instance builds
		/// one tree at a time.
		/// </summary>
		private ComparisonTree tree;

		public ComparisonTree Build(Instrument instrument)
		{
			tree = new ComparisonTree();

			var root = new InstrumentComparisonNode
			{
				Key = instrument.Identifier,
				Item = instrument,
				NodeType = "Survey",
				TypeLabel = GetTypeLabel("Survey"),
				DisplayLabel = ComparisonValues.GetBestPlainText(instrument.ItemName),
				MatchName = instrument.Sequence != null ? ActivityNameComparer.GetNameForConstruct(instrument.Sequence) : string.Empty,
				IsContainer = true,
			};

			tree.Root = root;
			// Direct assignment is enough because the index is still empty here.
			tree.Index[root.Key] = root;

			if (instrument.Sequence != null)
			{
				// The top sequence gets no node of its own; its identifier is kept on the root as
				// a wrapper, and its children hang directly under the Survey node.
				root.WrapperIds.Add(instrument.Sequence.Identifier);
				var path = new HashSet<Guid>();
				path.Add(instrument.Sequence.Identifier);
				AddSequenceChildren(root, instrument.Sequence, null, path);
			}

			return tree;
		}

		/// <summary>
		/// inheritedLogic and wrapperIds are passed unchanged to every direct child; null entries
		/// in Activities are skipped.
		/// </summary>
		private void AddSequenceChildren(InstrumentComparisonNode parent, CustomSequenceActivity sequence, Condition inheritedLogic, HashSet<Guid> path, List<Guid> wrapperIds = null)
		{
			foreach (var child in sequence.Activities)
			{
				if (child == null)
				{
					continue;
				}

				ProcessActivity(parent, child, inheritedLogic, path, wrapperIds);
			}
		}

		private void ProcessActivity(InstrumentComparisonNode parent, ActivityBase activity, Condition displayLogic, HashSet<Guid> path, List<Guid> wrapperIds = null)
		{
			// An activity already on the current route would recurse without end, so it is dropped
			// entirely.
			if (path.Contains(activity.Identifier))
			{
				return;
			}

			var ifElse = activity as CustomIfElseActivity;
			if (ifElse != null)
			{
				ProcessIfElse(parent, ifElse, displayLogic, path, wrapperIds);
				return;
			}

			var sequenceActivity = activity as CustomSequenceActivity;
			if (sequenceActivity != null)
			{
				var node = AddNode(parent, sequenceActivity, "Section", displayLogic, wrapperIds);
				path.Add(sequenceActivity.Identifier);
				// Section children start with no inherited display logic and no wrapper ids; these
				// flow only through flattened conditions.
				AddSequenceChildren(node, sequenceActivity, null, path);
				path.Remove(sequenceActivity.Identifier);
				return;
			}

			var composite = activity as CompositeWithSingleChildActivityBase;
			if (composite != null)
			{
				var node = AddNode(parent, composite, "Loop", displayLogic, wrapperIds);
				// A loop whose child sequence is already on the route still gets its node, just
				// with no children.
				if (composite.ChildSequence != null && !path.Contains(composite.ChildSequence.Identifier))
				{
					// The child sequence is folded into the loop node, so its identifier is
					// recorded as a wrapper.
					node.WrapperIds.Add(composite.ChildSequence.Identifier);
					path.Add(composite.Identifier);
					path.Add(composite.ChildSequence.Identifier);
					AddSequenceChildren(node, composite.ChildSequence, null, path);
					path.Remove(composite.ChildSequence.Identifier);
					path.Remove(composite.Identifier);
				}

				return;
			}

			AddNode(parent, activity, GetLeafType(activity), displayLogic, wrapperIds);
		}

		private void ProcessIfElse(InstrumentComparisonNode parent, CustomIfElseActivity ifElse, Condition displayLogic, HashSet<Guid> path, List<Guid> wrapperIds)
		{
			// Flattening needs exactly one branch; zero or several branches produce a Condition
			// node below.
			var singleBranch = ifElse.Branches.Count == 1 ? ifElse.Branches[0] : null;
			if (singleBranch != null && singleBranch.ChildSequence != null)
			{
				// Child-container content is attached straight to the parent, with the branch
				// condition as display logic, and both identifiers are added to each resulting
				// node's wrappers. Example: incoming wrappers [W] on if/else X with sequence S
				// give [W, X, S].
				if (IsChildContainer(singleBranch.ChildSequence))
				{
					var extended = Extend(wrapperIds, ifElse.Identifier);
					extended.Add(singleBranch.ChildSequence.Identifier);
					path.Add(ifElse.Identifier);
					// If S is already on the route its content is skipped, but X is still popped.
					if (path.Add(singleBranch.ChildSequence.Identifier))
					{
						AddSequenceChildren(parent, singleBranch.ChildSequence, singleBranch.Condition, path, extended);
						path.Remove(singleBranch.ChildSequence.Identifier);
					}

					path.Remove(ifElse.Identifier);
					return;
				}

				path.Add(ifElse.Identifier);
				// A plain sequence under a single branch becomes its own Section node carrying the
				// branch condition, with the if/else identifier appended to its wrappers.
				ProcessActivity(parent, singleBranch.ChildSequence, singleBranch.Condition, path, Extend(wrapperIds, ifElse.Identifier));
				path.Remove(ifElse.Identifier);
				return;
			}

			// Otherwise the if/else is a visible Condition node, and each branch gets a
			// ConditionBranch child keyed by its child sequence's identifier.
			var node = AddNode(parent, ifElse, "Condition", displayLogic, wrapperIds);
			path.Add(ifElse.Identifier);
			foreach (var branch in ifElse.Branches)
			{
				// Branches without a sequence, or whose sequence is already on the route, are left
				// out.
				if (branch == null || branch.ChildSequence == null || path.Contains(branch.ChildSequence.Identifier))
				{
					continue;
				}

				var branchNode = new InstrumentComparisonNode
				{
					Key = branch.ChildSequence.Identifier,
					Item = branch.ChildSequence,
					NodeType = "ConditionBranch",
					TypeLabel = GetTypeLabel("ConditionBranch"),
					DisplayLabel = ComparisonValues.NormalizeText(branch.Header),
					MatchName = ActivityNameComparer.GetNameForConstruct(branch.ChildSequence),
					Parent = node,
					Branch = branch,
				};
				node.Children.Add(branchNode);
				if (!tree.Index.ContainsKey(branchNode.Key))
				{
					tree.Index.Add(branchNode.Key, branchNode);
				}

				path.Add(branch.ChildSequence.Identifier);
				// Branch content starts with no inherited logic; the branch itself is kept on the
				// node's Branch property.
				AddSequenceChildren(branchNode, branch.ChildSequence, null, path);
				path.Remove(branch.ChildSequence.Identifier);
			}

			path.Remove(ifElse.Identifier);
		}

		/// <summary>
		/// Creates and attaches the node for one activity; the first node for an identifier owns
		/// the index entry, and later duplicates are attached but not indexed.
		/// </summary>
		private InstrumentComparisonNode AddNode(InstrumentComparisonNode parent, ActivityBase activity, string type, Condition displayLogic, List<Guid> wrapperIds = null)
		{
			var node = new InstrumentComparisonNode
			{
				Key = activity.Identifier,
				Item = activity,
				NodeType = type,
				TypeLabel = GetTypeLabel(type),
				DisplayLabel = GetNodeLabel(type, activity),
				MatchName = ActivityNameComparer.GetNameForConstruct(activity),
				IsContainer = IsContainerType(type),
				Parent = parent,
				DisplayLogic = displayLogic,
			};

			if (wrapperIds != null)
			{
				// Copied in so each node carries the identifiers folded above it.
				node.WrapperIds.AddRange(wrapperIds);
			}
			parent.Children.Add(node);
			if (!tree.Index.ContainsKey(node.Key))
			{
				tree.Index.Add(node.Key, node);
			}

			return node;
		}

		/// <summary>
		/// Returns a new list rather than appending, so sibling calls never see each other's
		/// additions.
		/// </summary>
		private static List<Guid> Extend(List<Guid> wrapperIds, Guid id)
		{
			var result = new List<Guid>();
			if (wrapperIds != null)
			{
				result.AddRange(wrapperIds);
			}
			result.Add(id);
			return result;
		}

		internal static bool IsChildContainer(CustomSequenceActivity sequence)
		{
			// A sequence counts as a child container when any TypeOfSequence code equals
			// TypeChildContainer; null codes are ignored.
			foreach (var code in sequence.TypeOfSequence)
			{
				if (code != null && code.Value == CustomSequenceActivity.TypeChildContainer)
				{
					return true;
				}
			}

			return false;
		}

		private static bool IsContainerType(string type)
		{
			// Only Survey and Section are containers; Loop, Condition and branch nodes are not.
			return type == "Survey" || type == "Section";
		}

		internal static string GetLeafType(ActivityBase activity)
		{
			var question = activity as QuestionActivity;
			if (question != null)
			{
				// Only a question with no Question and a grid is a QuestionGrid; one with Question
				// set is a Question even if a grid is also set.
				if (question.Question == null && question.QuestionGrid != null)
				{
					return "QuestionGrid";
				}

				return "Question";
			}

			if (activity is StatementActivity)
			{
				return "Statement";
			}

			var action = activity as ActionActivity;
			if (action != null)
			{
				// Flags are checked in order, so an action that is both a goto and an edit check
				// is typed Goto; an action with none of these flags is a Computation.
				if (action.IsGoto)
				{
					return "Goto";
				}

				if (action.IsEditCheck)
				{
					return "EditCheck";
				}

				if (action.IsBlaise5DataLookup)
				{
					return "Lookup";
				}

				return "Computation";
			}

			// Activities of any other kind become generic Item leaves.
			return "Item";
		}

		internal static string GetTypeLabel(string type)
		{
			// Maps node types to display names; Goto shows as Skip, and unknown types fall back to
			// Item.
			switch (type)
			{
				case "Survey": return "Survey";
				case "Section": return "Section";
				case "Question": return "Question";
				case "QuestionGrid": return "Grid question";
				case "Statement": return "Statement";
				case "Computation": return "Computation";
				case "EditCheck": return "Edit check";
				case "Goto": return "Skip";
				case "Lookup": return "Lookup";
				case "Condition": return "Condition";
				case "ConditionBranch": return "Branch";
				case "Loop": return "Loop";
				default: return "Item";
			}
		}

		private static string GetNodeLabel(string type, ActivityBase activity)
		{
			if (activity == null)
			{
				return string.Empty;
			}

			// Questions and statements prefer their plain text; blank text, another type or a
			// failed cast falls through to the normalised display label.
			switch (type)
			{
				case "Question":
				case "QuestionGrid":
					var question = activity as QuestionActivity;
					if (question != null)
					{
						if (question.Question != null)
						{
							var questionText = ComparisonValues.GetBestPlainText(question.Question.QuestionText);
							if (!string.IsNullOrWhiteSpace(questionText))
							{
								return questionText;
							}
						}
						else if (question.QuestionGrid != null)
						{
							var gridText = ComparisonValues.GetBestPlainText(question.QuestionGrid.QuestionText);
							if (!string.IsNullOrWhiteSpace(gridText))
							{
								return gridText;
							}
						}
					}
					break;
				case "Statement":
					var statement = activity as StatementActivity;
					if (statement != null)
					{
						var statementText = ComparisonValues.GetBestPlainText(statement.StatementText);
						if (!string.IsNullOrWhiteSpace(statementText))
						{
							return statementText;
						}
					}
					break;
			}

			return ComparisonValues.NormalizeText(activity.DisplayLabel);
		}
	}
}
