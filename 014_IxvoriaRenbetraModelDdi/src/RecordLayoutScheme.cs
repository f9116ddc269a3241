/*
 * Keeps an ordered list of record layouts and accepts only RecordLayout as a child item type.
 * GetChildren reports the layouts after the base children. RemoveChild delegates to the shared
 * helper, and ReplaceChild swaps matching layouts in place by index so list order is kept.
 * WatchProperties registers the list unless tracking is disabled.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    using System;
    using System.Collections.ObjectModel;
    using Ixvoria.Renbetra.Model.Utility;

    public class RecordLayoutScheme : DescribableBase, IVisitable
    {
        public override Guid ItemType { get { return DdiItemType.RecordLayoutScheme; } }

        /// <summary>
        /// Gets the <see cref="RecordLayout"/> associated with the scheme.
        /// </summary>
        public ObservableCollection<RecordLayout> RecordLayouts
        {
            get { return RecordLayoutsField; }
        }
        /// <summary>
        /// Has no setter, so callers edit this instance, which is the one registered for change
        /// tracking.
        /// </summary>
        private ObservableCollection<RecordLayout> RecordLayoutsField = new ObservableCollection<RecordLayout>();

        /// <summary>
        /// Gets the child items of this instance.
        /// </summary>
        /// <returns>A collection of <see cref="IVersionable"/> items included by this instance.</returns>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            foreach (RecordLayout item in RecordLayouts)
                children.Add(item);

            return children;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int itemsFound = base.RemoveChild(child);

            // Remove
            itemsFound += RemoveChildHelper(child, RecordLayouts);

            return itemsFound;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The item type is checked first and the class second. An item whose ItemType is
            // accepted but which is not a RecordLayout passes the check and is silently not added.
            if (!ChildTypesAccepted.Contains(child.ItemType))
                throw new InvalidOperationException("Unsupported child accept type");

            RecordLayout item = child as RecordLayout;
            if (item != null)
                RecordLayouts.Add(item);
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            // Matches on runtime class rather than ItemType. A child that is not a RecordLayout
            // contributes only the base count.
            RecordLayout record = child as RecordLayout;
            if (record != null)
            {
                // Every position whose CompositeId equals toReplace is replaced and counted. For
                // example, for layouts [A, B, A] with A's identifier, positions 0 and 2 are
                // overwritten and replaced increases by 2.
                for (int index = 0; index < RecordLayouts.Count; ++index)
                {
                    if (RecordLayouts[index].CompositeId == toReplace)
                    {
                        RecordLayouts[index] = record;
                        ++replaced;
                    }
                }
            }

            return replaced;
        }

        /// <summary>
        /// This single-entry list is static and shared by every instance through
        /// ChildTypesAccepted.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
            {
                DdiItemType.RecordLayout,
            };

        public override Collection<Guid> ChildTypesAccepted { get { return childTypesAccepted; } }

        protected override void WatchProperties()
        {
            // Returning early also skips base.WatchProperties, so nothing at all is registered
            // when tracking is disabled.
            if (DisableChangeTracking)
                return;

            WatchCollection(RecordLayouts, "RecordLayouts");

            base.WatchProperties();
        }
    }
}
