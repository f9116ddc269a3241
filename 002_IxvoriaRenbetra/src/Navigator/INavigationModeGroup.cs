using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Navigator
{
    /// <summary>
    /// Modes that can only be selected as a group.
    /// </summary>
    public interface INavigationModeGroup
    {
        String Name { get; }
        int Weight { get; }
        List<INavigationMode> Modes { get; }

        /// <summary>
        /// Propagate changes from a modified item to parent items
        /// </summary>
        /// <param name="editedNode"></param>
        /// <param name="editedItem"></param>
        /// <param name="logMessage"></param>
        /// <returns>A collection of items that need to be saved</returns>
        Collection<IVersionable> PropagateVersionChange(Node editedNode, IVersionable editedItem, MultilingualString logMessage);


        bool ShouldViewBeReadOnly(RepositoryItemNode node, ObservableCollection<string> tags);
    }
}
