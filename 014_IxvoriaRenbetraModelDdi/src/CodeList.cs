/*
 * Models a code list that owns ordered Codes and Levels and can point at a CategoryScheme for its
 * categories. GetChildren, ReplaceChild and RemoveChild each start from the base result and then
 * handle the scheme slot and every code, adding up the counts they return. GetFlattenedCodes hands
 * one result collection to each top-level code in turn. WatchProperties hooks change propagation
 * for Codes and Levels before the base watches.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Holds a list of codes.
    /// </summary>
    public class CodeList : DescribableBase, IVisitable
    {
        /// <inheritdoc />
        public override Guid ItemType
        {
            get
            {
                // Fixed type Guid, which CodeListScheme.ReplaceChild compares against to route a
                // replacement into its CodeLists collection.
                return DdiItemType.CodeList;
            }
        }

        /// <summary>
        /// Gets the collection of codes in this code list.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Code> Codes 
        { 
            get; 
        } = new System.Collections.ObjectModel.ObservableCollection<Code>();

        /// <summary>
        /// Gets the collection of levels in this code list.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Level> Levels 
        { 
            get; 
        } = new System.Collections.ObjectModel.ObservableCollection<Level>();

        /// <summary>
        /// Null means the list has no category scheme; RemoveChild sets it back to null when the
        /// scheme is removed.
        /// </summary>
        private CategoryScheme categoryScheme;

        /// <summary>
        /// Gets or sets the category scheme used for the codes' categories.
        /// </summary>
        public CategoryScheme CategoryScheme
        {
            get
            {
                return this.categoryScheme;
            }
            set
            {
                // Setting the current or an Equals-equal value returns early, so "CategoryScheme"
                // is raised only on a real change.
                if (object.Equals(this.categoryScheme, value))
                {
                    return;
                }
                this.categoryScheme = value;
                this.RaisePropertyChanged("CategoryScheme");
            }
        }

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            // The scheme is added only when set, so a list without one contributes just the base
            // children plus those of its codes.
            if (this.CategoryScheme != null)
                result.Add(this.CategoryScheme);

            foreach (var code in Codes)
            {
                // Each code's own children are merged in; the Code objects themselves are not
                // added as items here.
                result.Merge(code.GetChildren());
            }
            return result;
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            int count = base.ReplaceChild(toReplace, child);
            // A CategoryScheme is offered to the scheme slot. The setter lambda goes through the
            // property, so a successful replace also raises "CategoryScheme".
            if (child.ItemType == DdiItemType.CategoryScheme)
            {
                count += TryReplaceChild<CategoryScheme>(
                    () => { return CategoryScheme; }, 
                    x =>{ CategoryScheme = x;}, 
                    toReplace, 
                    child);
            }
            else if (child.ItemType == DdiItemType.Category && child is Category)
            {
                // Every code is asked and the counts are summed. For example, if two codes both
                // use the replaced category, count grows by 2.
                for (int i = 0; i < Codes.Count; i++)
                {
                    count += Codes[i].ReplaceChild(toReplace, child);
                }
            }
            return count;
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            int count = base.RemoveChild(child);
            // A matching scheme is cleared and counted once. The codes are still searched
            // afterwards, so one identifier can be counted in several places.
            if (CategoryScheme != null && CategoryScheme.CompositeId == child)
            {
                CategoryScheme = null;
                count++;
            }
            for (int i = 0; i < Codes.Count; i++)
            {
                count += Codes[i].RemoveChild(child);
            }
            return count;
        }

        /// <summary>
        /// Recursively adds all codes in subcodelists to Codes, and returns the flattened code collection.
        /// </summary>
        /// <returns></returns>
        public Collection<Code> GetFlattenedCodes()
        {
            // A new collection is built on every call. The same instance is passed to each
            // top-level code, in Codes order.
            var result = new Collection<Code>();
            foreach (var code in Codes)
            {
                code.GetFlattenedCodes(result);
            }
            return result;
        }

        /// <summary>
        /// Initializes the watches.
        /// </summary>
        protected override void WatchProperties()
        {
            // With change tracking disabled, nothing is watched, not even the base properties.
            if (DisableChangeTracking)
                return;
            PropagateChildChanges(Codes, "Codes");
            PropagateChildChanges(Levels, "Levels");
            base.WatchProperties();
        }
    }
}
