/*
 * Holds measurements and measurement groups as a scheme and lets the item tree add, list, remove
 * and replace them. AddChild accepts only the two item types in the static accepted list and then
 * sorts a child into the collection that matches its class. GetChildren merges both collections
 * after the base children. RemoveChild and ReplaceChild run base first and add the counts found in
 * the two collections.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class MeasurementScheme : DescribableBase, IVisitable
    {
        public override Guid ItemType
        {
            get { return DdiItemType.MeasurementScheme; }
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();

            // Measurements come before groups in the returned children.
            children.Merge(Measurements);
            children.Merge(MeasurementGroups);

            return children;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // A type outside MeasurementItem and MeasurementGroup throws instead of being ignored.
            if (ChildTypesAccepted.Contains(child.ItemType) == false)
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }

            Measurement measurement = child as Measurement;

            if (measurement != null)
            {
                Measurements.Add(measurement);
                return;
            }

            // An accepted item type on an object that is neither a Measurement nor a
            // MeasurementGroup passes the check above but is added nowhere.
            MeasurementGroup measurementGroup = child as MeasurementGroup;
            if (measurementGroup != null)
            {
                MeasurementGroups.Add(measurementGroup);
            }
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int removedCount = base.RemoveChild(child);

            // A single call searches both collections and adds its total to the base count.
            removedCount += RemoveChildHelper(child, Measurements, MeasurementGroups);

            return removedCount;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int replaceCount = base.ReplaceChild(toReplace, child);

            // The two item types are exclusive, so at most one collection is searched for a given
            // child.
            if (child.ItemType == DdiItemType.MeasurementItem)
            {
                replaceCount += Measurements.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.MeasurementGroup)
            {
                replaceCount += MeasurementGroups.ReplaceChild(toReplace, child);
            }

            return replaceCount;
        }

        /// <summary>
        /// This static list is shared by all instances. ChildTypesAccepted hands out this same
        /// list, so any change made through it affects every scheme.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>() { DdiItemType.MeasurementItem, DdiItemType.MeasurementGroup };
        
        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking) { return; }

            WatchCollection(Measurements);
            WatchCollection(MeasurementGroups);

            base.WatchProperties();
        }

        /// <summary>
        /// The Display orders 500 and 600 place measurements before groups wherever these
        /// attributes are read.
        /// </summary>
        [Display(Order = 500, GroupName = "Items", Name = "Measurements")]
        public ObservableCollection<Measurement> Measurements { get; } = new ObservableCollection<Measurement>();

        [Display(Order = 600, GroupName = "Groups", Name = "Groups")]
        public ObservableCollection<MeasurementGroup> MeasurementGroups { get; } = new ObservableCollection<MeasurementGroup>();
    }
}
