using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Helper methods for classification operations
    /// </summary>
    public static class ClassificationExtensions
    {
        /// <summary>
        /// Gets all classification items within a classification
        /// </summary>
        /// <param name="classification">The classification container</param>
        /// <returns>A flat list of all classification items in the hierarchy</returns>
        public static Collection<ClassificationItem> GetAllClassificationItems(this StatisticalClassification classification)
        {
            var result = new Collection<ClassificationItem>();

            var visitor = new ItemGathererVisitor();
            visitor.TypesToFind.Add(DdiItemType.ClassificationItem);
            classification.Accept(visitor);

            var items = visitor.FoundItems.OfType<ClassificationItem>().ToList();
            // A classification with no levels has no top level to walk from, so it yields nothing
            // even when items exist.
            if (items.Count == 0 || classification.LevelContexts.Count == 0)
            {
                return result;
            }
            // Group by parent
            var childLookup = new Dictionary<IdentifierTriple, List<ClassificationItem>>();

            // Items with no parent are left out of the lookup; they appear only when listed in the
            // first level context.
            foreach (var item in items)
            {
                if (item.Parent != null)
                {
                    if (childLookup.TryGetValue(item.Parent.CompositeId, out var children))
                    {
                        children.Add(item);
                    }
                    else
                    {
                        childLookup.Add(item.Parent.CompositeId, new List<ClassificationItem>() { item });
                    }
                }
            }


            var visited = new HashSet<IdentifierTriple>();
            // The walk is depth-first from the first level only. Each parent comes just before its
            // children, and an item not reached from the first level is never returned.
            foreach (var topLevelItem in classification.LevelContexts[0].Items)
            {
                GatherClassificationItems(result, childLookup, topLevelItem, visited);
            }

            return result;
        }

        /// <summary>
        /// Recursively processes the classification item hierarchy to build a flat list
        /// </summary>
        /// <param name="result">The result collection to add items to</param>
        /// <param name="childLookup">Lookup dictionary mapping parent IDs to their children</param>
        /// <param name="currentItem">The current item being processed</param>
        /// <param name="visited">Set of already visited items to prevent infinite loops</param>
        private static void GatherClassificationItems(
            Collection<ClassificationItem> result,
            Dictionary<IdentifierTriple, List<ClassificationItem>> childLookup,
            ClassificationItem currentItem,
            HashSet<IdentifierTriple> visited)
        {
            // Check for circular references
            if (visited.Contains(currentItem.CompositeId))
            {
                // An item already added is skipped, which stops cycles and keeps an item reachable
                // by two paths from showing up twice.
                return;
            }

            result.Add(currentItem);
            // Marked after adding and before going down, so a child pointing back at this item
            // stops here.
            visited.Add(currentItem.CompositeId);

            // Process children using lookup dictionary
            if (childLookup.TryGetValue(currentItem.CompositeId, out var children))
            {
                foreach (var child in children)
                {
                    GatherClassificationItems(result, childLookup, child, visited);
                }
            }
        }
    }
}
