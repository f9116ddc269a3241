using System;
using System.Collections.Generic;

namespace Renbetra.Comparison
{
    /// <summary>
    /// Maps DDI item ids to the change nodes that touch them, so a caller can ask
    /// "what changed for this item" and get correct answers for structural items.
    /// </summary>
    /// <remarks>
    /// A node's attribution is the union of its own related item ids and, for structural kinds
    /// (added, removed or moved), its parent's related item ids.
    /// </remarks>
    public class ChangeAttributionIndex
    {
        private readonly Dictionary<Guid, List<ChangeNode>> nodesByItem =
            new Dictionary<Guid, List<ChangeNode>>();

        private readonly Dictionary<ChangeNode, HashSet<Guid>> attributionByNode =
            new Dictionary<ChangeNode, HashSet<Guid>>();

        private readonly List<ChangeNode> changedNodes = new List<ChangeNode>();

        public static ChangeAttributionIndex Build(ComparisonResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var index = new ChangeAttributionIndex();
            foreach (var node in result.AllNodes)
            {
                // Copies RelatedItemIds, so adding the parent ids below never changes the node
                // itself.
                var attribution = new HashSet<Guid>(node.RelatedItemIds);
                // An added, removed or moved node also counts against its parent's items. Asking
                // what changed for a section then also returns children that were added to it or
                // removed from it.
                if (node.Parent != null && IsStructural(node.Kind))
                {
                    attribution.UnionWith(node.Parent.RelatedItemIds);
                }

                index.attributionByNode[node] = attribution;
                foreach (var itemId in attribution)
                {
                    if (!index.nodesByItem.TryGetValue(itemId, out var bucket))
                    {
                        bucket = new List<ChangeNode>();
                        index.nodesByItem[itemId] = bucket;
                    }

                    bucket.Add(node);
                }

                // Changed nodes are kept in AllNodes order. UnattributedChangedNodes reports them
                // in that same order.
                if (IsChanged(node))
                {
                    index.changedNodes.Add(node);
                }
            }

            return index;
        }

        /// <summary>
        /// Whether the node records a change worth marking on the page: a structural change
        /// (added, removed or moved) or an edited field.
        /// </summary>
        /// <remarks>
        /// Anything that only carries <see cref="ChangeNode.HasChangesInSubtree"/> is not counted;
        /// that flag means a descendant changed, not that this node did.
        /// </remarks>
        public static bool IsChanged(ChangeNode node)
        {
            // A null node counts as not changed.
            return node != null && (node.Kind != ChangeKind.Unchanged || node.HasFieldChanges);
        }

        /// <summary>
        /// Nodes whose change applies to the given item, optionally with their descendants.
        /// </summary>
        public IReadOnlyCollection<ChangeNode> NodesFor(Guid itemId, bool includeDescendants)
        {
            // Uses a set so that a node reached both directly and as a descendant of another match
            // appears only once.
            var matches = new HashSet<ChangeNode>();
            if (!nodesByItem.TryGetValue(itemId, out var bucket))
            {
                return matches;
            }

            foreach (var node in bucket)
            {
                matches.Add(node);
                if (includeDescendants)
                {
                    AddDescendants(node, matches);
                }
            }

            return matches;
        }

        /// <summary>Nodes attributed to any of the given items, in no particular order.</summary>
        public IReadOnlyCollection<ChangeNode> NodesFor(IEnumerable<Guid> itemIds)
        {
            var matches = new HashSet<ChangeNode>();
            if (itemIds == null)
            {
                return matches;
            }

            foreach (var itemId in itemIds)
            {
                if (nodesByItem.TryGetValue(itemId, out var bucket))
                {
                    matches.UnionWith(bucket);
                }
            }

            return matches;
        }

        /// <summary>
        /// Changed nodes with no attribution to any of the given ids.
        /// </summary>
        public IReadOnlyCollection<ChangeNode> UnattributedChangedNodes(ISet<Guid> knownItemIds)
        {
            var result = new List<ChangeNode>();
            foreach (var node in changedNodes)
            {
                // Every changed node was given an attribution entry in Build, so this lookup
                // cannot miss.
                var attributed = attributionByNode[node];
                // With a null set every changed node counts as unattributed.
                if (knownItemIds == null || !attributed.Overlaps(knownItemIds))
                {
                    result.Add(node);
                }
            }

            return result;
        }

        private static bool IsStructural(ChangeKind kind)
        {
            return kind == ChangeKind.Added || kind == ChangeKind.Removed || kind == ChangeKind.Moved;
        }

        /// <summary>
        /// Recursive walk. Its depth grows with the depth of the change tree.
        /// </summary>
        private static void AddDescendants(ChangeNode node, HashSet<ChangeNode> result)
        {
            foreach (var child in node.Children)
            {
                result.Add(child);
                AddDescendants(child, result);
            }
        }
    }
}
