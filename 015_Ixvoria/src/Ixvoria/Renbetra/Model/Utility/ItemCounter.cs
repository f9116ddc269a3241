/*
 * Counts the items a visitor traversal reaches, grouped by item type. The base class's HaveVisited
 * and RegisterVisit make sure an item reached by several paths is counted once. Read the results
 * from CountsByType, or from SortedCounts for the highest counts first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Counts the visited items by item type.
    /// </summary>
    public class ItemCounter : VersionableVisitorBase
    {
        public Dictionary<Guid, int> CountsByType
        {
            get
            {
                return countsByTypeField;
            }
        }

        public IOrderedEnumerable<KeyValuePair<Guid, int>> SortedCounts
        {
            get
            {
                // The ordering is recomputed lazily on every read, so it reflects counts added
                // after an earlier read.
                return CountsByType.OrderByDescending(kvp => kvp.Value);
            }
        }

        private Dictionary<Guid, int> countsByTypeField = new Dictionary<Guid,int>();

        /// <summary>
        /// Any exception while counting is swallowed, so a failure on one item does not stop the
        /// traversal.
        /// </summary>
        private void CountItem(IVersionable item)
        {
            try
            {
                if (!HaveVisited(item))
                {
                    RegisterVisit(item);
                    Guid itemType = item.ItemType;
                    if (CountsByType.ContainsKey(itemType))
                    {
                        CountsByType[itemType] += 1;
                    }
                    else
                    {
                        CountsByType.Add(itemType, 1);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pushes onto depth directly instead of calling the base method, then counts the item.
        /// </summary>
        public override void BeginVisitItem(IVersionable item)
        {
            depth.Push(item);
            CountItem(item);
        }
    }
}
