using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A scheme holding processing events and processing event groups, each in its own collection.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ProcessingEventScheme : DescribableBase, IDescribable
    {
        /// <summary>
        /// Shared by every instance; AddChild rejects any item type outside this list.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.ProcessingEvent, 
            DdiItemType.ProcessingEventGroup
        };

        /// <summary>
        /// Gets children of this object.
        /// </summary>
        /// <returns>A list of <see cref="IVersionable"/> objects.</returns>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            // Events are merged before groups, so they come first in the returned children.
            children.Merge(this.ProcessingEvents);
            children.Merge(this.ProcessingEventGroups);

            return children;
        }

        /// <summary>
        /// Remove a child.
        /// </summary>
        /// <param name="child">An <see cref="IVersionable"/> object.</param>
        /// <exception cref="ArgumentNullException">Child argument is null.</exception>
        /// <returns>An <see cref="Int32"/> value.</returns>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // The base count is added to the per-collection removals, so the result is the total
            // across base and both collections, and zero when nothing matched.
            var removed = base.RemoveChild(child);

            removed += IdentifiableBase.RemoveChildHelper(child,
                ProcessingEvents,
                ProcessingEventGroups);

            return removed;
        }

        /// <summary>
        /// Replace a child.
        /// </summary>
        /// <param name="toReplace">The identifier of the child to replace.</param>
        /// <param name="child">The new child, which also determines the type of child to replace.</param>
        /// <returns>The number of elements replaced.</returns>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            var replaced = base.ReplaceChild(toReplace, child);

            // The new child's item type picks the single collection searched; an item with the
            // same identifier in the other collection is left untouched.
            if (child.ItemType == DdiItemType.ProcessingEvent)
            {
                replaced += this.ProcessingEvents.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.ProcessingEventGroup)
            {
                replaced += this.ProcessingEventGroups.ReplaceChild(toReplace, child);
            }

            return replaced;
        }

        /// <summary>
        /// A collection of the supported child types.
        /// </summary>
        override public Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        /// <summary>
        /// Adds a child to a group.
        /// </summary>
        /// <param name="child">An <see cref="IVersionable"/> object.</param>
        /// <exception cref="ArgumentNullException">Child argument is null.</exception>
        /// <exception cref="InvalidOperationException">Unsupported child accept type.</exception>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // The type check comes first, so an object of an unlisted type fails here even if it
            // would match a cast below.
            if (!this.ChildTypesAccepted.Contains(child.ItemType))
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }

            // The group is tested before the event; an accepted type matching neither class falls
            // through and adds nothing.
            if (child is ProcessingEventGroup)
            {
                this.ProcessingEventGroups.Add(child as ProcessingEventGroup);
                return;
            }

            if (child is ProcessingEvent)
            {
                this.ProcessingEvents.Add(child as ProcessingEvent);
                return;
            }
        }

        private ObservableCollection<ProcessingEvent> ProcessingEventsField = new ObservableCollection<ProcessingEvent>();

        public ObservableCollection<ProcessingEvent> ProcessingEvents
        {
            get
            {
                return this.ProcessingEventsField;
            }
        }

        private ObservableCollection<ProcessingEventGroup> ProcessingEventGroupsField = new ObservableCollection<ProcessingEventGroup>();

        public ObservableCollection<ProcessingEventGroup> ProcessingEventGroups
        {
            get
            {
                return this.ProcessingEventGroupsField;
            }
        }

        public override System.Guid ItemType
        {
            get
            {
                return DdiItemType.ProcessingEventScheme;
            }
        }

        /// <summary>
        /// Override the default behavior to watch properties under this object.
        /// </summary>
        protected override void WatchProperties()
        {
            // Don't watch unless change tracking is on.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // Only collection membership is watched here; replacing the collection objects is not
            // possible because they have no setters.
            this.WatchCollection(this.ProcessingEvents, "ProcessingEvents");
            this.WatchCollection(this.ProcessingEventGroups, "ProcessingEventGroups");

            base.WatchProperties();
        }

    }
}
