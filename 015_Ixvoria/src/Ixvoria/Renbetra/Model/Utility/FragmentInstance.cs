#region

using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Repository;

#endregion

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Represents a set of items that make up a fragment of the item graph, and only includes children
    /// of the top-level items.
    /// </summary>
    public class FragmentInstance
    {
        public Collection<IVersionable> Items { get; set; }
        public Collection<IVersionable> TopLevelItems { get; set; }

        /// <summary>
        /// Both collections start empty, but the public setters can replace them.
        /// </summary>
        public FragmentInstance()
        {
            this.Items = new Collection<IVersionable>();
            this.TopLevelItems = new Collection<IVersionable>();
        }
    }
}
