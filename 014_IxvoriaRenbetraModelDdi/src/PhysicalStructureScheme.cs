/*
 * Holds a list of physical structures and manages them through the child-item protocol. AddChild
 * rejects a null child or an unaccepted type with an exception rather than ignoring it.
 * ReplaceChild swaps every matching physical structure in place and adds that count to the base
 * count.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class PhysicalStructureScheme : DescribableBase, IVisitable
    {
        private ObservableCollection<PhysicalStructure> PhysicalStructuresField = new ObservableCollection<PhysicalStructure>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public PhysicalStructureScheme()
        {
        }

        /// <inheritdoc />
        public override Guid ItemType => DdiItemType.PhysicalStructureScheme;

        /// <summary>
        /// Gets the physical structures.
        /// </summary>
        public ObservableCollection<PhysicalStructure> PhysicalStructures => PhysicalStructuresField;

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            // Base children first, then each physical structure in list order.
            ChildItemCollection children = base.GetChildren();
            foreach (PhysicalStructure physicalStructure in PhysicalStructures)
            {
                children.Add(physicalStructure);
            }
            return children;
        }

        /// <summary>
        /// Static and shared by all instances; PhysicalStructure is the only accepted type.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.PhysicalStructure
        };

        /// <inheritdoc />
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // Any other item type throws InvalidOperationException, e.g. passing a
            // RecordLayoutScheme.
            if (!ChildTypesAccepted.Contains(child.ItemType))
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }
            // Only an actual PhysicalStructure object is added; an item that reports the accepted
            // type but is another class passes the check and is not added.
            if (child is PhysicalStructure item)
            {
                PhysicalStructures.Add(item);
            }
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // Sum of the base removals and the removals from PhysicalStructures.
            return base.RemoveChild(child) + IdentifiableBase.RemoveChildHelper(child, PhysicalStructures);
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            int num = base.ReplaceChild(toReplace, child);
            // Every entry with the replaced composite id is overwritten, so two matching entries
            // add 2 to the base count. A child of another type leaves the list alone, and only the
            // base count is returned.
            if (child is PhysicalStructure physicalStructure)
            {
                for (int i = 0; i < PhysicalStructures.Count; i++)
                {
                    if (PhysicalStructures[i].CompositeId == toReplace)
                    {
                        PhysicalStructures[i] = physicalStructure;
                        num++;
                    }
                }
            }
            return num;
        }

        /// <inheritdoc />
        public override Collection<Guid> ChildTypesAccepted => childTypesAccepted;

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            // The structure list and the base properties are registered only while change tracking
            // is enabled.
            if (!VersionableBase.DisableChangeTracking)
            {
                WatchCollection(PhysicalStructures, "PhysicalStructures");
                base.WatchProperties();
            }
        }
    }
}
