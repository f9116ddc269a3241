using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Commands.History
{
    /// <summary>
    /// The history of an item.
    /// </summary>
    public class HistoryInformation
    {
        /// <summary>
        /// Gets or sets the history entries.
        /// </summary>
        public ObservableCollection<HistoryEntry> History { get; set; } = new ObservableCollection<HistoryEntry>();

        /// <summary>
        /// Gets the identifiers of the visualization columns.
        /// </summary>
        public List<string> VisualizationColumnIdentifiers { get; } = new List<string>();
    }
}
