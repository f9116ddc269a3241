/*
 * Computes a tree of changes between two versions of items of the same type. A provider chosen by
 * item type turns each version into a tree of comparison nodes with a key index. New nodes are
 * then paired with old ones in passes: root to root, equal keys, then same node type and match
 * name under already paired parents. Paired children whose sibling order broke are marked as
 * reordered. Both trees are then walked to emit Added, Removed, Modified, Moved and Unchanged
 * change nodes, which are linked to parents, flagged for changed subtrees and counted into the
 * result.
 */
using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison
{
    // Diff two trees. Nodes are matched by identifier first, then by name and node type
    // among the leftover children of a matched parent. A matched node whose parent changed,
    // or whose order among its kept siblings changed, is a Move. Nodes whose content is
    // unknown are not compared.
    public class ItemComparer
    {
        /// <summary>
        /// Reassigned at the start of every Compare and read by all helpers, so one instance holds
        /// the state of a single comparison at a time.
        /// </summary>
        private ILogicalTreeProvider provider;
        /// <summary>
        /// Key to node over the whole old tree, as built by the provider; the identifier pass looks
        /// new keys up here.
        /// </summary>
        private Dictionary<Guid, ComparisonNode> oldIndex;
        /// <summary>
        /// Key to node over the whole new tree; the identifier pass enumerates it, so it reaches
        /// nodes at any depth.
        /// </summary>
        private Dictionary<Guid, ComparisonNode> newIndex;

        // New-node key -> matched old node. Filled with identifier matches, then extended with
        // name+type matches between leftover nodes sharing a matched parent.
        private Dictionary<Guid, ComparisonNode> matchByNewKey;

        // Old-node keys consumed by matching.
        private HashSet<Guid> matchedOldKeys;

        // New-node keys of matched children that stayed under the same parent but whose
        // sibling order changed. Detected by ClassifyReordersInTree and reported as a Move.
        private HashSet<Guid> reorderedNewKeys;

        /// <summary>
        /// Construction does no work; all state is created inside Compare.
        /// </summary>
        public ItemComparer()
        {
        }

        /// <summary>
        /// Pairing the roots first lets the identifier pass skip them. The identifier pass runs
        /// before the name pass, so only leftovers are paired by name. Reorder detection runs last
        /// because it needs the final pairs. Building then reads all three sets.
        /// </summary>
        public ComparisonResult Compare(IVersionable oldItem, IVersionable newItem)
        {
            if (oldItem == null)
            {
                throw new ArgumentNullException("oldItem");
            }
            if (newItem == null)
            {
                throw new ArgumentNullException("newItem");
            }
            // Both trees must come from the single provider resolved for one item type, so items
            // of different types are rejected.
            if (oldItem.ItemType != newItem.ItemType)
            {
                throw new InvalidOperationException("Only items of the same type can be compared.");
            }

            this.provider = ComparisonRegistry.ResolveTreeProvider(newItem.ItemType);

            ComparisonTree oldTree = this.provider.Build(oldItem);
            ComparisonNode oldRoot = oldTree.Root;
            this.oldIndex = oldTree.Index;

            ComparisonTree newTree = this.provider.Build(newItem);
            ComparisonNode newRoot = newTree.Root;
            this.newIndex = newTree.Index;

            this.matchByNewKey = new Dictionary<Guid, ComparisonNode>();
            this.matchedOldKeys = new HashSet<Guid>();
            this.reorderedNewKeys = new HashSet<Guid>();

            // The roots are paired unconditionally, even when their keys differ, so the top-down
            // passes always start from a matched pair.
            AddMatch(newRoot, oldRoot);
            MatchByIdentifier();
            MatchLeftoversByNameInTree(newRoot);
            ClassifyReordersInTree(newRoot);

            ComparisonResult result = new ComparisonResult();
            result.OldItemId = oldItem.CompositeId;
            result.NewItemId = newItem.CompositeId;

            // The root flag routes the field comparison through CompareRootFields on the two items
            // instead of node-level CompareFields.
            ChangeNode root = BuildMatchedNode(oldRoot, newRoot, true);
            result.Root = root;
            // This pass also sets each change node's Parent link; Tally then lists the nodes in
            // pre-order.
            ComputeSubtreeFlags(root);
            Tally(root, result);
            return result;
        }

        // ----- Matching ------------------------------------------------------

        // An identifier match is only accepted when the two nodes are matchable.
        private void MatchByIdentifier()
        {
            // Pairs are made across the whole tree regardless of depth, so a node keeps its
            // partner even under a different parent; such pairs later classify as Moved.
            foreach (KeyValuePair<Guid, ComparisonNode> pair in this.newIndex)
            {
                ComparisonNode newNode = pair.Value;
                // Skips keys already paired, which at this point is only the new root.
                if (this.matchByNewKey.ContainsKey(pair.Key))
                {
                    continue;
                }
                ComparisonNode oldNode;
                // An equal key alone is not enough: if the types are not matchable, both nodes
                // stay unpaired and may still be paired by name later or end up Added and Removed.
                if (this.oldIndex.TryGetValue(pair.Key, out oldNode) && AreMatchable(oldNode, newNode))
                {
                    AddMatch(newNode, oldNode);
                }
            }
        }

        /// <summary>
        /// Pre-order: a parent pair is handled before its children are visited, so children paired
        /// here by name get their own children paired on the next recursion step. Unpaired new
        /// nodes are still descended because their descendants may hold identifier pairs.
        /// </summary>
        private void MatchLeftoversByNameInTree(ComparisonNode newNode)
        {
            ComparisonNode oldParent;
            if (this.matchByNewKey.TryGetValue(newNode.Key, out oldParent))
            {
                PairLeftoverChildrenByName(oldParent, newNode);
            }
            foreach (ComparisonNode newChild in newNode.Children)
            {
                MatchLeftoversByNameInTree(newChild);
            }
        }

        // Within one matched parent pair, match leftover children (not yet matched) by their
        // provider-supplied match name, restricted to the same node type.
        private void PairLeftoverChildrenByName(ComparisonNode oldParent, ComparisonNode newParent)
        {
            // Created lazily; it stays null when no old child is both free and named, and the
            // method then returns without scanning the new children.
            Dictionary<NameMatchKey, Queue<ComparisonNode>> oldByKey = null;
            foreach (ComparisonNode oldChild in oldParent.Children)
            {
                if (this.matchedOldKeys.Contains(oldChild.Key))
                {
                    continue;
                }
                string name = GetMatchName(oldChild);
                // Null names become empty in GetMatchName, so null, empty and whitespace-only
                // names never pair.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                if (oldByKey == null)
                {
                    oldByKey = new Dictionary<NameMatchKey, Queue<ComparisonNode>>();
                }
                NameMatchKey key = new NameMatchKey(oldChild.NodeType, name);
                Queue<ComparisonNode> queue;
                if (!oldByKey.TryGetValue(key, out queue))
                {
                    queue = new Queue<ComparisonNode>();
                    oldByKey.Add(key, queue);
                }
                // Queues keep old order, so duplicates pair first to first. If old children A and
                // B are both named "x" and the new side has one child C named "x", C pairs with A
                // and B stays unpaired.
                queue.Enqueue(oldChild);
            }

            if (oldByKey == null)
            {
                return;
            }

            foreach (ComparisonNode newChild in newParent.Children)
            {
                if (this.matchByNewKey.ContainsKey(newChild.Key))
                {
                    continue;
                }
                string name = GetMatchName(newChild);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                Queue<ComparisonNode> queue;
                // An empty queue means every old child with that key was taken; the new child
                // stays unpaired and is later built as Added.
                if (oldByKey.TryGetValue(new NameMatchKey(newChild.NodeType, name), out queue) && queue.Count > 0)
                {
                    AddMatch(newChild, queue.Dequeue());
                }
            }
        }

        /// <summary>
        /// The old key is recorded so later passes and BuildChildren treat that old node as used.
        /// </summary>
        private void AddMatch(ComparisonNode newNode, ComparisonNode oldNode)
        {
            this.matchByNewKey[newNode.Key] = oldNode;
            this.matchedOldKeys.Add(oldNode.Key);
        }

        // Nodes backed by items on both sides are matchable when their item types agree;
        // otherwise their node types must agree.
        private static bool AreMatchable(ComparisonNode oldNode, ComparisonNode newNode)
        {
            // Node types decide only when either side lacks an item; with items on both sides,
            // only item types are compared, even if the node types differ.
            if (oldNode.Item == null || newNode.Item == null)
            {
                return oldNode.NodeType == newNode.NodeType;
            }
            return oldNode.Item.ItemType == newNode.Item.ItemType;
        }

        private static string GetMatchName(ComparisonNode node)
        {
            return node.MatchName ?? string.Empty;
        }

        // For every matched parent pair, find the children that kept their parent but
        // changed their order relative to the other kept siblings.
        private void ClassifyReordersInTree(ComparisonNode newNode)
        {
            // Only parents that have a partner are examined; the recursion still continues below
            // unpaired nodes.
            ComparisonNode oldParent;
            if (this.matchByNewKey.TryGetValue(newNode.Key, out oldParent))
            {
                ClassifyReordersForPair(oldParent, newNode);
            }

            foreach (ComparisonNode newChild in newNode.Children)
            {
                ClassifyReordersInTree(newChild);
            }
        }

        /// <summary>
        /// Only survivors count toward order: new children whose partner is a child of this same
        /// old parent. Added, removed and moved-in children do not affect the reorder decision.
        /// </summary>
        private void ClassifyReordersForPair(ComparisonNode oldParent, ComparisonNode newParent)
        {
            // Index each old child by key: position in old order.
            Dictionary<Guid, int> oldPositionByKey = new Dictionary<Guid, int>();
            for (int i = 0; i < oldParent.Children.Count; i++)
            {
                ComparisonNode oldChild = oldParent.Children[i];
                // If a key appears twice among the old children, its first position is kept.
                if (!oldPositionByKey.ContainsKey(oldChild.Key))
                {
                    oldPositionByKey.Add(oldChild.Key, i);
                }
            }

            // Pair each surviving child (whose old counterpart is in this parent) with its old
            // position, preserving the new-order sequence.
            List<ComparisonNode> surviving = new List<ComparisonNode>();
            List<int> oldPositions = new List<int>();
            foreach (ComparisonNode newChild in newParent.Children)
            {
                ComparisonNode oldChild;
                int oldPosition;
                if (this.matchByNewKey.TryGetValue(newChild.Key, out oldChild)
                    && object.ReferenceEquals(oldChild.Parent, oldParent)
                    && oldPositionByKey.TryGetValue(oldChild.Key, out oldPosition))
                {
                    surviving.Add(newChild);
                    oldPositions.Add(oldPosition);
                }
            }

            // With zero or one survivor there is no relative order to change.
            if (surviving.Count < 2)
            {
                return;
            }

            // Survivors in the longest run that keeps the old order stay put; every other
            // survivor was reordered.
            bool[] inLis = LongestIncreasingSubsequence(oldPositions);
            for (int i = 0; i < surviving.Count; i++)
            {
                if (!inLis[i])
                {
                    this.reorderedNewKeys.Add(surviving[i].Key);
                }
            }
        }

        // Patience-sort longest increasing subsequence; returns a per-element membership mask.
        private static bool[] LongestIncreasingSubsequence(List<int> values)
        {
            int n = values.Count;
            bool[] mask = new bool[n];
            if (n == 0)
            {
                return mask;
            }

            // tails[k] holds the index of the element ending the smallest-valued increasing run of
            // length k+1 found so far; predecessors links each element to the previous one in its
            // run.
            int[] tails = new int[n];
            int[] predecessors = new int[n];
            int length = 0;
            for (int i = 0; i < n; i++)
            {
                // Binary search for the first run whose tail is not smaller than the current
                // value. The strict comparison means equal values never extend a run, so the
                // result is strictly increasing.
                int lo = 0;
                int hi = length;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (values[tails[mid]] < values[i])
                    {
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                // The element extends the run one shorter than the slot it takes, or starts a new
                // chain when it lands in slot 0.
                predecessors[i] = lo > 0 ? tails[lo - 1] : -1;
                tails[lo] = i;
                if (lo == length)
                {
                    length++;
                }
            }

            // Walks back from the tail of the longest run until the -1 sentinel. For [1, 2, 0],
            // tails ends as [2, 1] and predecessors as [-1, 0, -1], so indices 1 and 0 are marked.
            int cursor = tails[length - 1];
            while (cursor >= 0)
            {
                mask[cursor] = true;
                cursor = predecessors[cursor];
            }
            return mask;
        }

        // ----- Building ------------------------------------------------------

        private ChangeNode BuildMatchedNode(ComparisonNode oldNode, ComparisonNode newNode, bool isRoot = false)
        {
            // Shape and labels come from the new node; the old node's wrapper identifiers are
            // added so wrappers from both sides relate to the node.
            ChangeNode node = CreateNode(newNode, oldNode, newNode);
            node.RelatedItemIds.UnionWith(oldNode.WrapperIds);

            // Unknown content on either side skips both the field comparison and the children, so
            // such a node is classified only by its placement and the node's existing field-change
            // state.
            bool contentUnknown = oldNode.IsContentUnknown || newNode.IsContentUnknown;
            if (!contentUnknown)
            {
                if (isRoot)
                {
                    // The root compares through the provider's whole-item comparison.
                    this.provider.CompareRootFields(node, oldNode.Item, newNode.Item);
                }
                else
                {
                    this.provider.CompareFields(node, oldNode, newNode);
                }
            }

            // Classification must follow the field comparison because Modified depends on
            // HasFieldChanges.
            node.Kind = ClassifyMatched(oldNode, newNode, node);
            if (node.Kind == ChangeKind.Moved)
            {
                node.Move = BuildMoveInfo(oldNode, newNode);
            }

            // A field-changed node still descends, so a child edited inside it surfaces as a
            // child change of its own. Nodes with unknown content are not descended.
            if (!contentUnknown)
            {
                BuildChildren(node, oldNode, newNode);
            }

            return node;
        }

        /// <summary>
        /// Children are built in new order first, then removals are spliced in at their old
        /// positions. Unpaired new children become Added subtrees, while paired ones recurse
        /// through BuildMatchedNode.
        /// </summary>
        private void BuildChildren(ChangeNode node, ComparisonNode oldNode, ComparisonNode newNode)
        {
            LinkedList<ChangeNode> built = new LinkedList<ChangeNode>();
            Dictionary<Guid, LinkedListNode<ChangeNode>> codeByKey = new Dictionary<Guid, LinkedListNode<ChangeNode>>();

            foreach (ComparisonNode newChild in newNode.Children)
            {
                ComparisonNode oldChild;
                if (this.matchByNewKey.TryGetValue(newChild.Key, out oldChild))
                {
                    LinkedListNode<ChangeNode> placed = built.AddLast(BuildMatchedNode(oldChild, newChild));
                    // Keyed by the old child's key so the later walk over old children can find
                    // where its partner landed.
                    codeByKey[oldChild.Key] = placed;
                }
                else
                {
                    built.AddLast(BuildAddedNode(newChild));
                }
            }

            LinkedListNode<ChangeNode> anchor = null;
            foreach (ComparisonNode oldChild in oldNode.Children)
            {
                LinkedListNode<ChangeNode> code;
                if (codeByKey.TryGetValue(oldChild.Key, out code))
                {
                    anchor = code;
                    continue;
                }
                if (this.matchedOldKeys.Contains(oldChild.Key))
                {
                    // Matched elsewhere: its occurrence is handled as a Move, not a removal.
                    continue;
                }
                ChangeNode removed = BuildRemovedNode(oldChild);
                // A removal goes right after the last kept or removed old sibling seen, or first
                // when none precedes it. It then becomes the anchor, so runs of removals keep
                // their old order. With old A, X, B and new A, B, N, the first pass builds A, B,
                // N, and X is then placed after A, giving A, X, B, N.
                anchor = anchor == null ? built.AddFirst(removed) : built.AddAfter(anchor, removed);
                codeByKey[oldChild.Key] = anchor;
            }

            node.Children.AddRange(built);
        }

        private ChangeNode BuildAddedNode(ComparisonNode newChild)
        {
            // The whole new subtree is reported as Added, except descendants paired with an old
            // node. Those are built as matched nodes, and because their new parent has no partner,
            // they classify as Moved when their old node has a parent.
            ChangeNode node = CreateNode(newChild, null, newChild);
            node.Kind = ChangeKind.Added;
            foreach (ComparisonNode grandChild in newChild.Children)
            {
                ComparisonNode oldGrandChild;
                if (this.matchByNewKey.TryGetValue(grandChild.Key, out oldGrandChild))
                {
                    node.Children.Add(BuildMatchedNode(oldGrandChild, grandChild));
                }
                else
                {
                    node.Children.Add(BuildAddedNode(grandChild));
                }
            }
            return node;
        }

        private ChangeNode BuildRemovedNode(ComparisonNode oldChild)
        {
            // Descendants whose old node was paired are left out along with their subtrees; they
            // appear at their new position instead.
            ChangeNode node = CreateNode(oldChild, oldChild, null);
            node.Kind = ChangeKind.Removed;
            foreach (ComparisonNode grandChild in oldChild.Children)
            {
                if (!this.matchedOldKeys.Contains(grandChild.Key))
                {
                    node.Children.Add(BuildRemovedNode(grandChild));
                }
            }
            return node;
        }

        // shapeSource carries NodeType/IsContainer/Key; oldNode/newNode supply the backing
        // items, and the new side (or else the old side) supplies the labels.
        private ChangeNode CreateNode(ComparisonNode shapeSource, ComparisonNode oldNode, ComparisonNode newNode)
        {
            ComparisonNode primary = newNode != null ? newNode : oldNode;
            IVersionable oldItem = oldNode != null ? oldNode.Item : null;
            IVersionable newItem = newNode != null ? newNode.Item : null;
            IVersionable anyItem = newItem != null ? newItem : oldItem;

            ChangeNode node = new ChangeNode
            {
                NodeType = shapeSource.NodeType,
                ItemType = anyItem != null ? anyItem.ItemType : Guid.Empty,
                IsContainer = shapeSource.IsContainer,
                Identifier = shapeSource.Key,
                OldItem = oldItem,
                NewItem = newItem,
                OldId = oldItem != null ? oldItem.CompositeId : (IdentifierTriple)null,
                NewId = newItem != null ? newItem.CompositeId : (IdentifierTriple)null,
                TypeLabel = primary.TypeLabel,
                Name = primary.MatchName ?? string.Empty,
                DisplayLabel = primary.DisplayLabel ?? string.Empty
            };

            // The node's own key, its wrapper identifiers and the items reachable from its
            // old and new items are all related to it.
            node.RelatedItemIds.Add(shapeSource.Key);
            node.RelatedItemIds.UnionWith(shapeSource.WrapperIds);
            RelatedItemCollector.Collect(oldItem, node.RelatedItemIds);
            RelatedItemCollector.Collect(newItem, node.RelatedItemIds);
            return node;
        }

        // ----- Classification ------------------------------------------------

        private ChangeKind ClassifyMatched(ComparisonNode oldNode, ComparisonNode newNode, ChangeNode node)
        {
            // The parent check needs parents on both sides; for the two roots both are null and it
            // is skipped.
            ComparisonNode newParent = newNode.Parent;
            ComparisonNode oldParent = oldNode.Parent;
            if (newParent != null && oldParent != null)
            {
                ComparisonNode matchedParent;
                // Moved when the new parent has no partner, or when its partner is a different old
                // node than this node's old parent.
                if (!(this.matchByNewKey.TryGetValue(newParent.Key, out matchedParent) && object.ReferenceEquals(matchedParent, oldParent)))
                {
                    return ChangeKind.Moved;
                }
            }

            // Same parent, but the item's order among its kept siblings changed: a pure
            // reorder - a Move.
            if (this.reorderedNewKeys.Contains(newNode.Key))
            {
                return ChangeKind.Moved;
            }

            // Moved outranks Modified: a moved node keeps its field changes but is counted only as
            // Moved.
            if (node.HasFieldChanges)
            {
                return ChangeKind.Modified;
            }
            return ChangeKind.Unchanged;
        }

        private MoveInfo BuildMoveInfo(ComparisonNode oldNode, ComparisonNode newNode)
        {
            MoveInfo move = new MoveInfo();
            ComparisonNode oldParent = oldNode.Parent;
            ComparisonNode newParent = newNode.Parent;

            // Holds the old node paired with the new parent, to be compared with the actual old
            // parent.
            ComparisonNode matchedNewParentForOldParent = null;
            if (newParent != null)
            {
                this.matchByNewKey.TryGetValue(newParent.Key, out matchedNewParentForOldParent);
            }

            // False only for a pure reorder under the same paired parent; true as well when the
            // new parent is unpaired, such as an added parent.
            move.IsReparent = !object.ReferenceEquals(matchedNewParentForOldParent, oldParent);
            move.OldParentLabel = oldParent != null ? oldParent.DisplayLabel : string.Empty;
            move.NewParentLabel = newParent != null ? newParent.DisplayLabel : string.Empty;
            // Both indexes count all children, including added or removed siblings, and are -1
            // when there is no parent.
            move.OldIndex = oldParent != null ? oldParent.Children.IndexOf(oldNode) : -1;
            move.NewIndex = newParent != null ? newParent.Children.IndexOf(newNode) : -1;
            return move;
        }

        /// <summary>
        /// Post-order: a node is flagged when any descendant, not the node itself, is changed, so a
        /// leaf is always false. Parent links are set here, so they are only valid after this runs.
        /// </summary>
        private static void ComputeSubtreeFlags(ChangeNode node)
        {
            bool anyChange = false;
            foreach (ChangeNode child in node.Children)
            {
                child.Parent = node;
                ComputeSubtreeFlags(child);
                if (child.Kind != ChangeKind.Unchanged || child.HasChangesInSubtree)
                {
                    anyChange = true;
                }
            }
            node.HasChangesInSubtree = anyChange;
        }

        /// <summary>
        /// Pre-order listing puts each parent before its descendants in AllNodes; Unchanged nodes
        /// are listed but not counted.
        /// </summary>
        private static void Tally(ChangeNode node, ComparisonResult result)
        {
            result.AllNodes.Add(node);
            switch (node.Kind)
            {
                case ChangeKind.Added:
                    result.Summary.AddedCount++;
                    break;
                case ChangeKind.Removed:
                    result.Summary.RemovedCount++;
                    break;
                case ChangeKind.Modified:
                    result.Summary.ModifiedCount++;
                    break;
                case ChangeKind.Moved:
                    result.Summary.MovedCount++;
                    break;
            }
            foreach (ChangeNode child in node.Children)
            {
                Tally(child, result);
            }
        }

        // (node type, match name) pairing key, compared ordinally.
        private readonly struct NameMatchKey : IEquatable<NameMatchKey>
        {
            private readonly string nodeType;
            private readonly string name;

            public NameMatchKey(string nodeType, string name)
            {
                // A null node type becomes empty, so null and empty types share a key; the name is
                // kept as given and hashes to 0 when null.
                this.nodeType = nodeType ?? string.Empty;
                this.name = name;
            }

            public bool Equals(NameMatchKey other)
            {
                return string.Equals(this.nodeType, other.nodeType, StringComparison.Ordinal)
                    && string.Equals(this.name, other.name, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                if (obj is NameMatchKey)
                {
                    NameMatchKey other = (NameMatchKey)obj;
                    return this.Equals(other);
                }
                return false;
            }

            public override int GetHashCode()
            {
                return this.nodeType.GetHashCode() ^ (this.name != null ? this.name.GetHashCode() : 0);
            }
        }
    }
}
