/*
 * Builds a comparison tree from any versionable item by walking the members its registry
 * descriptor lists, and compares fields between matched old and new nodes. Build starts the
 * recursive BuildNode, which shares one tree index and one set of identifiers on the current
 * route, called path. When a member type has its own provider, BuildNode grafts that provider's
 * subtree and merges its index. For comparison, pairs of instrument nodes go to
 * ActivityFieldComparer. Other items use the registry's typed field comparer, then a set
 * difference of the descriptor's reference collections, which is recorded as option changes.
 */
using Ixvoria.Renbetra.Model;

namespace Renbetra.Comparison
{
	public class GenericTreeProvider : ILogicalTreeProvider
	{
		public ComparisonTree Build(IVersionable rootItem)
		{
			if (rootItem == null)
			{
				throw new ArgumentNullException(nameof(rootItem));
			}

			var tree = new ComparisonTree();
			var path = new HashSet<Guid>();
			// Members of the root are always requested; deeper levels expand only when their
			// parent's descriptor sets RecurseMembers.
			tree.Root = BuildNode(tree, rootItem, null, path, true);
			return tree;
		}

		/// <summary>
		/// Creates the node for item, attaches it to parent and the shared index, then recurses
		/// into members, using path to guard against cycles.
		/// </summary>
		private ComparisonNode BuildNode(ComparisonTree tree, IVersionable item, ComparisonNode parent, HashSet<Guid> path, bool expandMembers)
		{
			var descriptor = ComparisonRegistry.ResolveDescriptor(item.ItemType);

			var node = new ComparisonNode
			{
				Key = item.Identifier,
				Item = item,
				NodeType = descriptor.NodeType ?? ChangeNodeTypes.ForItemType(item.ItemType),
				TypeLabel = Ixvoria.Renbetra.Model.Ddi.DdiItemType.GetLabelForItemType(item.ItemType),
				DisplayLabel = GetDisplayLabel(item),
				MatchName = GetMatchName(item, descriptor),
				IsContainer = descriptor.IsContainer,
				Parent = parent,
			};

			if (parent != null)
			{
				parent.Children.Add(node);
			}

			// The first node registered for an identifier keeps the index slot; a later duplicate
			// is still attached as a child but not indexed.
			if (!tree.Index.ContainsKey(node.Key))
			{
				tree.Index.Add(node.Key, node);
			}

			// path.Add is evaluated last, so it returns false only for an item already on the
			// route, which then stays unexpanded, and the Remove below runs only when this call
			// added the identifier.
			if (expandMembers && descriptor.Members != null && item.IsPopulated && path.Add(item.Identifier))
			{
				var members = descriptor.Members(item);
				if (members != null)
				{
					foreach (var member in members)
					{
						// Members with no identifier, members already on the route, and members
						// already indexed anywhere are skipped, so an item shared by several
						// parents appears only under the first parent reached.
						if (member == null || member.Identifier == Guid.Empty || path.Contains(member.Identifier) || tree.Index.ContainsKey(member.Identifier))
						{
							continue;
						}

						var provider = ComparisonRegistry.ResolveTreeProvider(member.ItemType);
						// A populated member whose type has another provider gets that provider's
						// subtree grafted under this node; its index entries are merged without
						// replacing existing keys.
						if (!(provider is GenericTreeProvider) && member.IsPopulated)
						{
							var childTree = provider.Build(member);
							childTree.Root.Parent = node;
							node.Children.Add(childTree.Root);
							foreach (var kvp in childTree.Index)
							{
								if (!tree.Index.ContainsKey(kvp.Key))
								{
									tree.Index.Add(kvp.Key, kvp.Value);
								}
							}

							continue;
						}

						// Whether this member expands its own members depends on the current
						// descriptor's RecurseMembers flag.
						BuildNode(tree, member, node, path, descriptor.RecurseMembers);
					}
				}

				// Popped on the way out so items elsewhere in the tree may still reference this
				// one.
				path.Remove(item.Identifier);
			}

			return node;
		}

		/// <summary>
		/// Generic field comparison: delegates to the typed IFieldComparer for scalar fields,
		/// then compares collection references (options/classification levels).
		/// </summary>
		public void CompareFields(ChangeNode node, ComparisonNode oldNode, ComparisonNode newNode)
		{
			// Instrument nodes within a logical tree get the fully typed comparer
			if (oldNode is InstrumentComparisonNode oldInstCmp && newNode is InstrumentComparisonNode newInstCmp)
			{
				// The Survey root compares the Instrument itself, and every other instrument node
				// compares as an activity; the generic comparers are then skipped.
				if (node.NodeType == "Survey")
				{
					ActivityFieldComparer.CollectInstrumentChanges(node, (Ixvoria.Renbetra.Model.Ddi.Instrument)oldInstCmp.Item,
						(Ixvoria.Renbetra.Model.Ddi.Instrument)newInstCmp.Item);
				}
				else
				{
					ActivityFieldComparer.CollectChanges(node, oldInstCmp, newInstCmp);
				}
				return;
			}

			var oldItem = oldNode.Item;
			var newItem = newNode.Item;
			// With no backing item on either side there is nothing to compare.
			if (oldItem == null || newItem == null)
			{
				return;
			}

			// The comparer is chosen from the new item's type.
			var comparer = ComparisonRegistry.ResolveFieldComparer(newItem.ItemType);
			comparer.Compare(node, oldItem, newItem);
			CompareReferenceSummaries(node, oldItem, newItem);
		}

		/// <summary>
		/// Same comparison as CompareFields, but for root items passed directly, with no instrument
		/// special case.
		/// </summary>
		public void CompareRootFields(ChangeNode root, IVersionable oldItem, IVersionable newItem)
		{
			var comparer = ComparisonRegistry.ResolveFieldComparer(newItem.ItemType);
			comparer.Compare(root, oldItem, newItem);
			CompareReferenceSummaries(root, oldItem, newItem);
		}

		/// <summary>
		/// For objects that expose collection references (options, classification levels)
		/// rather than nested members, create OptionChange entries.
		/// </summary>
		private static void CompareReferenceSummaries(ChangeNode node,
			IVersionable oldItem, IVersionable newItem)
		{
			var descriptor = ComparisonRegistry.ResolveDescriptor(newItem.ItemType);
			if (descriptor.ReferenceSummaries == null)
			{
				return;
			}

			foreach (var summary in descriptor.ReferenceSummaries)
			{
				// Each summary is compared as a set of identifiers. Example: old {A, B} and new
				// {B, C} give C Added and A Removed under a Modified field change. Old empty and
				// new {C} make the field change itself Added. Equal sets add nothing.
				var oldRefs = IndexReferences(summary.Items(oldItem));
				var newRefs = IndexReferences(summary.Items(newItem));
				var changes = new List<OptionChange>();

				foreach (var entry in newRefs)
				{
					if (!oldRefs.ContainsKey(entry.Key))
					{
						changes.Add(new OptionChange
						{
							Kind = FieldChangeKind.Added,
							Value = GetReferenceLabel(entry.Value),
							NewLabel = GetReferenceLabel(entry.Value),
						});
					}
				}

				foreach (var entry in oldRefs)
				{
					if (!newRefs.ContainsKey(entry.Key))
					{
						changes.Add(new OptionChange
						{
							Kind = FieldChangeKind.Removed,
							Value = GetReferenceLabel(entry.Value),
							OldLabel = GetReferenceLabel(entry.Value),
						});
					}
				}

				if (changes.Count > 0)
				{
					var kind = FieldChangeKind.Modified;
					if (oldRefs.Count == 0)
					{
						kind = FieldChangeKind.Added;
					}
					else if (newRefs.Count == 0)
					{
						kind = FieldChangeKind.Removed;
					}

					// One field change per summary holds every added and removed reference.
					var fc = ComparisonValues.AddFieldChange(node.FieldChanges, summary.FieldName, kind, FieldChangeStyle.Options);
					fc.OptionChanges.AddRange(changes);
				}
			}
		}

		/// <summary>
		/// A null list gives an empty map; null items, Guid.Empty identifiers and repeated
		/// identifiers are dropped, and the first occurrence is kept.
		/// </summary>
		private static Dictionary<Guid, IVersionable> IndexReferences(IEnumerable<IVersionable> items)
		{
			var result = new Dictionary<Guid, IVersionable>();
			if (items == null)
			{
				return result;
			}

			foreach (var item in items)
			{
				if (item != null && item.Identifier != Guid.Empty && !result.ContainsKey(item.Identifier))
				{
					result.Add(item.Identifier, item);
				}
			}

			return result;
		}

		private static string GetReferenceLabel(IVersionable item)
		{
			var label = GetDisplayLabel(item);
			if (!string.IsNullOrWhiteSpace(label))
			{
				return label;
			}

			// With no usable label, the identifier's string form still gives the option change a
			// value.
			return item.Identifier.ToString();
		}

		internal static string GetDisplayLabel(IVersionable item)
		{
			// Unified: prefer IDescribable.DisplayLabel, fall back to VersionableBase
			if (item is IDescribable describable)
			{
				// IDescribable is checked first, so an item that is also a VersionableBase uses
				// this label.
				return ComparisonValues.NormalizeText(describable.DisplayLabel);
			}

			if (item is VersionableBase vb)
			{
				return ComparisonValues.NormalizeText(vb.DisplayLabel);
			}

			// Any other item type yields an empty label.
			return string.Empty;
		}

		private static string GetMatchName(IVersionable item, ComparisonDescriptor descriptor)
		{
			if (descriptor.MatchName != null)
			{
				// A descriptor's MatchName delegate takes precedence; a null result becomes empty
				// rather than falling back to ItemName.
				return descriptor.MatchName(item) ?? string.Empty;
			}

			// Unified: prefer IDescribable.ItemName
			if (item is IDescribable describable)
			{
				return ComparisonValues.GetBestPlainText(describable.ItemName);
			}

			// Items with no delegate that are not describable get an empty match name.
			return string.Empty;
		}
	}
}
