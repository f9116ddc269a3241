using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Ixvoria.Renbetra.AppModel;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A service for interacting with the GUI in high-level terms.
    /// </summary>
    [Export()]
    public class GuiService
    {
        /// <summary>
        /// Gets or sets the versionable views.
        /// </summary>
        /// <value>
        /// The versionable views.
        /// </value>
        [ImportMany()]
        Collection<IVersionableView> VersionableViews { get; set; }

        /// <summary>
        /// Gets or sets the root node providers.
        /// </summary>
        /// <value>
        /// The root node providers.
        /// </value>
        [ImportMany()]
        public Collection<IRootNodeProvider> RootNodeProviders { get; set; }

        /// <summary>
        /// Gets or sets the options editors.
        /// </summary>
        /// <value>
        /// The options editors.
        /// </value>
        [ImportMany()]
        public Collection<IAddinOptionsEditor> OptionsEditors { get; set; }

        /// <summary>
        /// Gets the extra root nodes.
        /// </summary>
        /// <value>
        /// The extra root nodes.
        /// </value>
        public Collection<Node> ExtraRootNodes
        {
            get
            {
                // Each access asks every provider for a new node, so callers get new instances
                // rather than a cached list.
                return new Collection<Node>(RootNodeProviders.Select(x => x.CreateNode()).ToList());
            }
        }
        
        /// <summary>
        /// Gets the views for the given item type.
        /// </summary>
        /// <param name="itemType">Type of the item.</param>
        /// <param name="inCustomFieldsTab">if set to <c>true</c> [in custom fields tab].</param>
        /// <returns></returns>
        public Collection<IVersionableView> GetViewsForType(Guid itemType, bool inCustomFieldsTab)
        {
            // A view with no applicable types counts for every item type, but it must still match
            // the custom-fields flag exactly.
            return new Collection<IVersionableView>(VersionableViews
                .Where(v => (v.ApplicableItemTypes.Count == 0 || v.ApplicableItemTypes.Contains(itemType)) && v.IsInCustomFieldsTab == inCustomFieldsTab)
                .ToList());
        }
    }
}
