using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Collection of child items with the parent.
    /// </summary>
    public class ChildItemCollection : Collection<IVersionable>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChildItemCollection" /> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public ChildItemCollection(IVersionable parent = null)
        {
            // Parent may stay null. GetAllRelationships then logs "Unknown" for a null item.
            Parent = parent;
        }


        /// <summary>
        /// Gets or sets the parent.
        /// </summary>
        /// <value>
        /// The parent.
        /// </value>
        public IVersionable Parent { get; set; }


        private Collection<TypedIdTriple> nonConcreteReferences;
        /// <summary>
        /// Gets or sets the non concrete references.
        /// </summary>
        /// <value>
        /// The non concrete references.
        /// </value>
        public Collection<TypedIdTriple> NonConcreteReferences
        {
            get
            {
                // Created on first read, so reading never returns null. Assigning null just means
                // a new collection is created on the next read.
                if (nonConcreteReferences == null)
                {
                    nonConcreteReferences = new Collection<TypedIdTriple>();
                }
                return nonConcreteReferences;
            }
            set
            {
                nonConcreteReferences = value;
            }
        }

        /// <summary>
        /// Gets all relationship triples.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TypedIdTriple> GetAllRelationships()
        {
            // Lazy: nothing is logged or yielded until the sequence is enumerated. A null item is
            // logged and skipped rather than thrown.
            foreach(var item in this)
            {
                if(item == null)
                {
                    string parentType = "Unknown";
                    string parentId = "Unknown";
                    if(this.Parent != null)
                    {
                        parentType = ItemFormatPool.Instance.GetLabelForItemType(this.Parent.ItemType);
                        parentId = this.Parent.CompositeId.ToString();
                    }
                    Logger.Instance.Log.Error("GetAllRelationships has a null item. parent itemtype " + parentType + ", id " + parentId);
                    continue;
                }
                yield return new TypedIdTriple(item.CompositeId, item.ItemType);
            }
            // Reads the field, not the property, so no empty collection is created just to
            // enumerate it. Concrete children come before non-concrete references.
            if(this.nonConcreteReferences != null)
            {
                foreach(var nonConcreteRelationship in this.NonConcreteReferences)
                {
                    yield return nonConcreteRelationship;
                }
            }
        }


        /// <summary>
        /// Merges with a second collection, appending into this collection. Used primarily when dealing with RelationshipCollections.
        /// </summary>
        /// <param name="second">Collection to append to this one.</param>
        public void Merge(ChildItemCollection second)
        {
            // A null collection is ignored. Items and references are appended as they are, with no
            // duplicate check.
            if(second == null)
            {
                return;
            }

            foreach(var item in second)
            {
                this.Add(item);
            }

            if (second.nonConcreteReferences != null)
            {
                foreach (var itemRef in second.NonConcreteReferences)
                {
                    this.NonConcreteReferences.Add(itemRef);
                }
            }

        }
    }

}
