using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Visitor that gathers items that are dirty.
    /// </summary>
    public class DirtyItemGatherer : VersionableVisitorBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DirtyItemGatherer" /> class.
        /// </summary>
        public DirtyItemGatherer()
        {
        
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirtyItemGatherer" /> class.
        /// </summary>
        /// <param name="gatherEvenIfNotDirty">if set to <c>true</c> [gather even if not dirty].</param>
        public DirtyItemGatherer(bool gatherEvenIfNotDirty)
        {
            this.gatherEvenIfNotDirty = gatherEvenIfNotDirty;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="DirtyItemGatherer" /> class.
        /// </summary>
        /// <param name="gatherEvenIfNotDirty">if set to <c>true</c> [gather even if not dirty].</param>
        /// <param name="markParentsDirty">if set to <c>true</c> [mark parents dirty].</param>
        public DirtyItemGatherer(bool gatherEvenIfNotDirty, bool markParentsDirty)
        {
            this.gatherEvenIfNotDirty = gatherEvenIfNotDirty;
            this.markParentsDirty = markParentsDirty;
        }



        /// <summary>
        /// By default only dirty items are gathered and ancestors are left unchanged.
        /// </summary>
        private bool gatherEvenIfNotDirty = false;
        private bool markParentsDirty = false;

        Collection<IVersionable> dirtyItemsField = new Collection<IVersionable>();
        /// <summary>
        /// Gets the dirty items.
        /// </summary>
        /// <value>
        /// The dirty items.
        /// </value>
        public Collection<IVersionable> DirtyItems
        {
            get
            {
                return this.dirtyItemsField;
            }
        }

        /// <summary>
        /// Keys of gathered items, so an item is listed once even if it is reached again, including
        /// as another instance with the same composite id.
        /// </summary>
        HashSet<IdentifierTriple> dirtyIdentifiers = new HashSet<IdentifierTriple>();

        private void MarkParents()
        {
            if (!markParentsDirty)
            {
                return;
            }

            // Every item on the visitor's depth is marked dirty and listed once. Ancestors not yet
            // listed end up after the child that caused them.
            foreach (var ancestor in this.depth)
            {
                ancestor.IsDirty = true;
                if (!this.dirtyIdentifiers.Contains(ancestor.CompositeId))
                {
                    this.DirtyItems.Add(ancestor);
                    dirtyIdentifiers.Add(ancestor.CompositeId);
                }
            }

        }

        private void TouchItem(IVersionable item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Unpopulated items are never gathered, even when they are dirty or
            // gatherEvenIfNotDirty is set.
            if (item.IsPopulated)
            {
                if (item.IsDirty || this.gatherEvenIfNotDirty)
                {
                    if (!this.dirtyIdentifiers.Contains(item.CompositeId))
                    {
                        this.DirtyItems.Add(item);
                        dirtyIdentifiers.Add(item.CompositeId);
                        // Ancestors are marked only when this item is newly added, not on a repeat
                        // visit.
                        MarkParents();
                    }
                }
            }
        }

        /// <summary>
        /// Begins visit item.
        /// </summary>
        /// <param name="item">The item.</param>
        public override void BeginVisitItem(IVersionable item)
        {
            base.BeginVisitItem(item);
            
            TouchItem(item);
            
        }
    }
}
