/*
 * Holds the physical structure schemes and record layout schemes of a physical data product and
 * exposes them through the child-item protocol. GetChildren lists them after the base children,
 * and AddChild appends by item type. ReplaceChild routes by type, and RemoveChild runs over both
 * collections. Both collections are watched for changes unless change tracking is disabled.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using System;
using System.Collections;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Class to encapsulate the definition of the physical dataset.
    /// </summary>
    public class PhysicalProduct : DescribableBase, IVisitable
    {
        private ObservableCollection<PhysicalStructureScheme> PhysicalStructureSchemesField = new ObservableCollection<PhysicalStructureScheme>();

        private ObservableCollection<RecordLayoutScheme> RecordLayoutSchemesField = new ObservableCollection<RecordLayoutScheme>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public PhysicalProduct()
        {
        }

        /// <inheritdoc />
        public override Guid ItemType => DdiItemType.PhysicalDataProduct;

        /// <summary>
        /// Gets the physical structure schemes.
        /// </summary>
        public ObservableCollection<PhysicalStructureScheme> PhysicalStructureSchemes => PhysicalStructureSchemesField;

        /// <summary>
        /// Gets the record layout schemes.
        /// </summary>
        public ObservableCollection<RecordLayoutScheme> RecordLayoutSchemes => RecordLayoutSchemesField;

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            // Base children come first, then every structure scheme, then every layout scheme,
            // each in list order.
            ChildItemCollection children = base.GetChildren();
            foreach (PhysicalStructureScheme physicalStructureScheme in PhysicalStructureSchemes)
            {
                children.Add(physicalStructureScheme);
            }
            foreach (RecordLayoutScheme recordLayoutScheme in RecordLayoutSchemes)
            {
                children.Add(recordLayoutScheme);
            }
            return children;
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // A null child is rejected before the base class sees it.
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            int num = base.ReplaceChild(toReplace, child);
            // For either scheme type, the list's own replacement count is returned without the
            // base count; other types return only what the base replaced.
            if (child.ItemType == DdiItemType.PhysicalStructureScheme)
            {
                return ((IList<PhysicalStructureScheme>)PhysicalStructureSchemes).ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.RecordLayoutScheme)
            {
                return ((IList<RecordLayoutScheme>)RecordLayoutSchemes).ReplaceChild(toReplace, child);
            }
            return num;
        }

        /// <summary>
        /// Static, so every instance returns this same collection from ChildTypesAccepted, and a
        /// change made to it through one instance is seen by all.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.PhysicalStructureScheme,
            DdiItemType.RecordLayoutScheme
        };

        public override Collection<Guid> ChildTypesAccepted => childTypesAccepted;

        /// <inheritdoc />
        public override void AddChild(IVersionable child)
        {
            // Children of any other type are ignored without error.
            if (child.ItemType == DdiItemType.PhysicalStructureScheme)
            {
                PhysicalStructureSchemes.Add(child as PhysicalStructureScheme);
            }
            else if (child.ItemType == DdiItemType.RecordLayoutScheme)
            {
                RecordLayoutSchemes.Add(child as RecordLayoutScheme);
            }
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // The total is the base removals plus those the helper finds across both scheme
            // collections.
            return base.RemoveChild(child) + IdentifiableBase.RemoveChildHelper(child, PhysicalStructureSchemes, RecordLayoutSchemes);
        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            // Both scheme collections and the base properties are registered only while change
            // tracking is enabled.
            if (!VersionableBase.DisableChangeTracking)
            {
                WatchCollection(PhysicalStructureSchemes, "PhysicalStructureSchemes");
                WatchCollection(RecordLayoutSchemes, "RecordLayoutSchemes");
                base.WatchProperties();
            }
        }
    }
}
