/*
 * Groups navigation modes under a shared name and weight. When an item is edited, it collects the
 * items whose version was raised so the caller can save them. PropagateVersionChange first bumps
 * the items reported by the DirtyItemGatherer. It then walks up the tree through repository-item
 * parents, bumping each item and replacing its reference in the parent. The view is never reported
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Navigator.Modes
{
    public class NavigationModeGroupBase : INavigationModeGroup
    {
        public string Name { get; set; }
        public int Weight { get; set; }

        private List<Ixvoria.Renbetra.Navigator.INavigationMode> modes = new List<INavigationMode>();
        public List<INavigationMode> Modes { get { return modes; } }

        public NavigationModeGroupBase(string name, int weight, INavigationMode[] modes)
        {
            this.Name = name;
            this.Weight = weight;
            // The modes array is copied into the list in order; a null array throws.
            foreach (var mode in modes)
            {
                this.Modes.Add(mode);
            }
        }

        /// <summary>Propagates version changes.</summary>
        public virtual Collection<IVersionable> PropagateVersionChange(Node editedNode, IVersionable editedItem,
            MultilingualString logMessage)
        {
            var itemsToSave = new Collection<IVersionable>();

            // change the version of the item being modified
            var dirtyItemGatherer = new DirtyItemGatherer();
            editedItem.Accept(dirtyItemGatherer);
            foreach (var item in dirtyItemGatherer.DirtyItems)
            {
                // The edited item is skipped here because the upward walk below bumps it when
                // editedNode is not null; bumping it twice would skip a version.
                if (item.CompositeId == editedItem.CompositeId)
                {
                    continue;
                }
                item.Version = item.Version + 1;
                itemsToSave.Add(item);
            }

            // bubble the version update up through the navigation tree
            Node currentNode = editedNode;
            IVersionable currentItem = editedItem;
            while (currentNode != null && currentItem != null)
            {
                // Read before the version bump, so ReplaceChild receives the identifier as it was
                // before this step.
                var originalTriple = currentItem.CompositeId;

                currentItem.Version = currentItem.Version + 1;
                currentItem.VersionRationale.Copy(logMessage);
                itemsToSave.Add(currentItem);
                // The walk stops at the first parent that is not a RepositoryItemNode, or whose
                // GetVersionable returns null.
                var parentRepoNode = currentNode.Parent as RepositoryItemNode;
                IVersionable parentItem = null;
                if (parentRepoNode != null)
                {
                    parentItem = parentRepoNode.GetVersionable();
                    if (parentItem != null)
                    {
                        parentItem.ReplaceChild(originalTriple, currentItem);
                    }
                }

                currentNode = parentRepoNode;
                currentItem = parentItem;
            }

            // Items are not de-duplicated, so an item added in both loops appears twice.
            return itemsToSave;
        }

        /// <summary>Determines whether view should be read only.</summary>
        /// <param name="node">The node.</param>
        /// <param name="tags">The tags.</param>
        /// <returns>false.</returns>
        public virtual bool ShouldViewBeReadOnly(RepositoryItemNode node, ObservableCollection<string> tags)
        {
            return false;
        }
    }


}
