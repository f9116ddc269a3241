using System.Collections.Generic;
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.Commands.History
{
    /// <summary>
    /// A single version in an item's history.
    /// </summary>
    public class HistoryEntry
    {
        /// <summary>
        /// Gets or sets the item.
        /// </summary>
        public IVersionable Item { get; set; }

        /// <summary>
        /// Gets the column states used for visualization.
        /// </summary>
        public List<HistoryEntryColumnState> ColumnStates { get; } = new List<HistoryEntryColumnState>();
    }
}
