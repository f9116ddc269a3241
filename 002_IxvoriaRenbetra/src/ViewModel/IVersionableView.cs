using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A "plugin" for a view of something stored in the repository. Can 
    /// define a view to be used in the navigation or to augment an object.
    /// </summary>
    public interface IVersionableView
    {
        string Title { get; }
        int Weight { get; }
        /// <summary>
        /// The view is offered only for item types in this collection.
        /// </summary>
        Collection<Guid> ApplicableItemTypes { get; }

        /// <summary>
        /// Initialize is given the node and item; OnActivated is a separate call.
        /// </summary>
        void Initialize(Node node, IVersionable item);

        void OnActivated();
        bool IsInCustomFieldsTab { get; }
    }
}
