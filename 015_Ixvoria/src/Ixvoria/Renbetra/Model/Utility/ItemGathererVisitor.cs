using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Gathers every visited item that meets all of the criteria that are set; an empty list or a
    /// null criterion places no restriction.
    /// </summary>
    public class ItemGathererVisitor : VersionableVisitorBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemGathererVisitor"/> class.
        /// </summary>
        public ItemGathererVisitor()
        {
        }

        private System.Collections.ObjectModel.Collection <Guid> typesToFind = new System.Collections.ObjectModel.Collection<Guid>();

        /// <summary>
        /// Gets the item types to gather.
        /// </summary>
        /// <value>The type to gather.</value>
        public System.Collections.ObjectModel.Collection<Guid> TypesToFind
        {
            get { return typesToFind; }
        }
        /// <summary>
        /// Gets the search terms.
        /// </summary>
        /// <value>The search terms.</value>
        public System.Collections.ObjectModel.Collection<string> SearchTerms
        {
            get { return SearchTermsField; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether population of gathered items is required.
        /// </summary>
        /// <value><c>true</c> if population is required; otherwise, <c>false</c>.</value>
        public bool RequirePopulation { get; set; }
        /// <summary>
        /// Gets or sets the item to search for references to.
        /// </summary>
        /// <value>The item to searh for references to.</value>
        public IdentifierTriple HasReferenceTo { get; set; }
        /// <summary>
        /// Gets or sets the item to search for instances of.
        /// </summary>
        /// <value>The identifier of the item to search for.</value>
        public IdentifierTriple HasIdentifier { get; set; }

        /// <summary>
        /// Gets the found items.
        /// </summary>
        /// <value>The found items.</value>
        public System.Collections.ObjectModel.Collection<IVersionable> FoundItems
        {
            get { return foundItems; }
        }

        private System.Collections.ObjectModel.Collection<IVersionable> foundItems = new System.Collections.ObjectModel.Collection<IVersionable>();

        /// <summary>
        /// Gets the found items with context.
        /// </summary>
        /// <value>The found items with context.</value>
        public System.Collections.ObjectModel.Collection<GatheredItemWithContext> FoundItemsWithContext { get; } = new System.Collections.ObjectModel.Collection<GatheredItemWithContext>();

        private System.Collections.ObjectModel.Collection<string> SearchTermsField = new System.Collections.ObjectModel.Collection<string>();

        /// <summary>
        /// Add the item to the "foundItems" Collection if it matches all criteria.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <param name="itemType">The type of the item.</param>
        void CheckItem(IVersionable item, Guid itemType)
        {
            try
            {
                bool isFound = true;
                string highlight = string.Empty;

                // The criteria are evaluated cumulatively; any single failure clears isFound, but
                // the remaining checks still run.
                if (this.RequirePopulation && !item.IsPopulated)
                {
                    isFound = false;
                }

                if (this.TypesToFind.Count > 0)
                {
                    if (!this.TypesToFind.Contains(itemType))
                    {
                        isFound = false;
                    }

                }

                // Search terms are alternatives: one matching term is enough, and the highlight
                // comes from the first term that matches.
                if (this.SearchTerms.Count > 0)
                {
                    bool foundType = false;

                    foreach (var searchTerm in this.SearchTerms)
                    {
                        if (ItemContainsString(item, searchTerm, out highlight))
                        {
                            foundType = true;
                            break;
                        }
                    }

                    if (!foundType)
                    {
                        isFound = false;
                    }
                }

                // Only direct children are compared with HasReferenceTo; the match is not searched
                // for any deeper.
                if (this.HasReferenceTo != null)
                {
                    bool foundreference = false;

                    foreach (IVersionable childItem in item.GetChildren())
                    {
                        if (childItem.CompositeId.Equals(this.HasReferenceTo))
                        {
                            foundreference = true;
                            break;
                        }
                    }

                    if (!foundreference)
                    {
                        isFound = false;
                    }
                }

                if (this.HasIdentifier != null)
                {
                    // Uses the != operator where the reference check uses Equals, so this
                    // comparison depends on how IdentifierTriple defines that operator.
                    if (item.CompositeId != this.HasIdentifier)
                    {
                        isFound = false;
                    }
                }

                if (isFound)
                {
                    // Item may appear multiple times in the traversal; just add it once
                    // by maintaining an ID list.

                    if (!this.foundIdentifiers.Contains(item.CompositeId))
                    {
                        foundIdentifiers.Add(item.CompositeId);

                        foundItems.Add(item);

                        GatheredItemWithContext gatheredItemWithContext = new GatheredItemWithContext();
                        gatheredItemWithContext.FoundItem = item;
                        // depth is a stack, so it is reversed to list the path from the root down
                        // to this item, with the item itself last.
                        gatheredItemWithContext.TraversedItems = depth.Reverse().ToList();
                        gatheredItemWithContext.Highlight = highlight;

                        this.FoundItemsWithContext.Add(gatheredItemWithContext);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Check if the item contains a given string in the label or description.
        /// </summary>
        /// <param name="item">The item to check</param>
        /// <param name="str">The string to search for</param>
        /// <param name="highlight">The highlighted portion of the successful string search</param>
        /// <returns>A value indicating whether the item contains the specified string in the label or description</returns>
        bool ItemContainsString(IVersionable item, string str, out string highlight)
        {
            // The match is case-insensitive and takes the first language value containing str,
            // whatever its language.
            string findMatch(MultilingualString mlstr)
            {
                var englishString = mlstr.Values.FirstOrDefault(s => s.ToLower().Contains(str.ToLower()));

                if (!string.IsNullOrWhiteSpace(englishString))
                {
                    return englishString;
                }

                return string.Empty;
            }

            // Check item name, label and description.
            if (item is IDescribable)
            {
                var describable = (IDescribable)item;

                var highlight1 = findMatch(describable.ItemName);

                if (!string.IsNullOrWhiteSpace(highlight1))
                {
                    highlight = highlight1;
                    return true;
                }

                 highlight1 = findMatch(describable.Label);

                if (!string.IsNullOrWhiteSpace(highlight1))
                {
                    highlight = highlight1;
                    return true;
                }

                 highlight1 = findMatch(describable.Description);

                if (!string.IsNullOrWhiteSpace(highlight1))
                {
                    highlight = highlight1;
                    return true;
                }
            }

            // Check the summary text.

            if (item is ISummaryText)
            {
                var summaryText = (ISummaryText)item;

                var highlight2 = findMatch(summaryText.Summary);

                if (!string.IsNullOrWhiteSpace(highlight2))
                {
                    highlight = highlight2;
                    return true;
                }
            }

            // Dublin core title.

            if (item is IDublinCoreDescribable)
            {
                var highlight3 = findMatch(((IDublinCoreDescribable)item).DublinCoreMetadata.Title);

                if (!string.IsNullOrWhiteSpace(highlight3))
                {
                    highlight = highlight3;
                    return true;
                }
            }

            highlight = string.Empty;

            return false;
        }

        private HashSet<IdentifierTriple> foundIdentifiers = new HashSet<IdentifierTriple>();

        /// <summary>
        /// Perform processing during forward traversing the tree.
        /// </summary>
        /// <param name="item">The current item</param>
        public override void BeginVisitItem(IVersionable item)
        {
            // The item is pushed before checking, so its own context path ends with the item
            // itself.
            depth.Push(item);

            // Do processing for each item.

            CheckItem(item, item.ItemType);
        }
    }

    /// <summary>
    /// Holds one search hit together with its traversal path and the matching text; Highlight is
    /// empty when there were no search terms.
    /// </summary>
    public class GatheredItemWithContext
    {
        public IVersionable FoundItem { get; set; }
        public List<IVersionable> TraversedItems { get; set; }
        public string Highlight { get; set; }
    }
}
