using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A service for populating items.
    /// </summary>
    [Export()]
    public class PopulationService
    {
        /// <summary>
        /// Gets or sets the populators.
        /// </summary>
        /// <value>
        /// The populators.
        /// </value>
        [ImportMany()]
        Collection<IItemPopulator> Populators { get; set; }

        /// <summary>
        /// Gets or sets the full model populator.
        /// </summary>
        /// <value>
        /// The full model populator.
        /// </value>
        [Import()]
        IFullModelPopulator FullModelPopulator { get; set; }
        
        /// <summary>
        /// Populates the item for display from the local database.
        /// </summary>
        /// <returns>A list of unfound child item composite identifiers.</returns>
        public List<UnfoundChild> PopulateLocalItemForDisplay(IVersionable item)
        {
            return PopulateItemForDisplay(item, null, true);
        }

        /// <summary>
        /// Populates the item for display.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="client">The client.</param>
        /// <returns>A list of unfound child item composite identifiers.</returns>
        public List<UnfoundChild> PopulateItemForDisplay(IVersionable item, RepositoryClientBase client)
        {
            return PopulateItemForDisplay(item, client, false);
        }

        /// <summary>
        /// Populates the item for display.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="client">The client.</param>
        /// <param name="isLocal">if set to <c>true</c> [is local].</param>
        /// <returns>A list of unfound child item composite identifiers.</returns>
        List<UnfoundChild> PopulateItemForDisplay(IVersionable item, RepositoryClientBase client, bool isLocal)
        {
            // Only the first populator registered for the item type is used; with none, an empty
            // list is returned and the item is left as is.
            IItemPopulator populator = Populators.Where(x => x.ItemType == item.ItemType).FirstOrDefault();
            if (populator != null)
            {
                if (isLocal)
                {
                    // The local path passes no client, and the client is null here.
                    return populator.PopulateLocalItem(item);
                }
                return populator.PopulateItem(item, client);
            }
            return new List<UnfoundChild>();
        }

        /// <summary>
        /// Populates the items in a list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="client">The client.</param>
        /// <param name="unfound">The unfound.</param>
        public static void PopulateList(IList list, RepositoryClientBase client, List<UnfoundChild> unfound)
        {
            foreach (IVersionable item in list.OfType<IVersionable>())
            {
                // Items that are already populated are skipped, so a list that was filled in
                // earlier costs no further fetches.
                if (!item.IsPopulated)
                {
                    // It's possible the child failed to populate for some random reason. Just catch the exception.
                    try
                    {
                        var result = client.PopulateItem(item, false);
                        // Only results missing children from the local database add unfound
                        // entries; other incomplete results add nothing.
                        if (result.Completion == PopulationCompletion.IncompleteLocalDatabaseMissingChildren)
                        {
                            unfound.AddRange(result.UnfoundChildren);
                        }
                    }
                    catch (Exception)
                    {
                        // A failing child is recorded as unfound with its list, so callers can
                        // still report or retry it.
                        unfound.Add(new UnfoundChild(item.CompositeId, list, () => item, item.ItemType));
                    }
                }
            }
        }
        
        /// <summary>
        /// Handles the result of a population operation.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="unfound">The unfound.</param>
        public static void HandlePopulationResult(PopulationResult result, List<UnfoundChild> unfound)
        {
            // Check to see if some of the children weren't found. Add them to the list.
            if (result.Completion == PopulationCompletion.IncompleteLocalDatabaseMissingChildren
                && result.UnfoundChildren.Count > 0)
            {
                unfound.AddRange(result.UnfoundChildren);
            }
        }

        
        /// <summary>
        /// Populates the full model.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="node">The node.</param>
        public void PopulateFullModel(IVersionable item, Ixvoria.Renbetra.Navigator.NodeTypes.Node node)
        {
            // The full-model populator import may be empty, and then this call does nothing.
            if (FullModelPopulator != null)
            {
                FullModelPopulator.Populate(item, node);
            }
        }
    }
}
