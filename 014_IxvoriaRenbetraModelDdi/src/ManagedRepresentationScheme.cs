/*
 * Gathers managed representations and representation groups into one scheme item and keeps the two
 * kinds in separate observable collections. AddChild and ReplaceChild route each child by its
 * type: the five representation item types go to ManagedRepresentations, and the group type goes
 * to ManagedRepresentationGroups. GetChildren and RemoveChild cover both lists. Each operation
 * calls the base class first, and WatchProperties hooks both collections for change tracking
 * before the base class watches its own properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Representation of values, datetimes, and text.
    /// </summary>
    public class ManagedRepresentationScheme : DescribableBase
    {
        /// <summary>
        /// Representation of values, datetimes, and text.
        /// </summary>
        public ManagedRepresentationScheme()
        {
        }

        /// <summary>
        /// The type for this object
        /// </summary>
        public override Guid ItemType { get { return DdiItemType.ManagedRepresentationScheme; } }

        /// <summary>
        /// Representation of values, datetimes, and text.
        /// </summary>
        public ObservableCollection<ManagedRepresentationBase> ManagedRepresentations
        {
            // Exposed without a setter, so the instance that WatchProperties attaches to stays the
            // one callers see. Callers change its contents instead.
            get { return ManagedRepresentationsField; }
        }
        private ObservableCollection<ManagedRepresentationBase> ManagedRepresentationsField
            = new ObservableCollection<ManagedRepresentationBase>();

        /// <summary>
        /// The classification of a representation scheme. For example, 'sensitive' and 'non-sensitive' data.
        /// </summary>
        public ObservableCollection<ManagedRepresentationGroup> ManagedRepresentationGroups
        {
            get { return ManagedRepresentationGroupsField; }
        }
        private ObservableCollection<ManagedRepresentationGroup> ManagedRepresentationGroupsField
            = new ObservableCollection<ManagedRepresentationGroup>();

        /// <summary>
        /// Get a list of children
        /// </summary>
        /// <returns></returns>
        public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
        {
            var list = base.GetChildren();

            // Representations are appended before groups, after whatever the base class returned,
            // so callers see the children in that order.
            foreach (var managedRep in ManagedRepresentations)
                list.Add(managedRep);

            foreach (var managedGroup in ManagedRepresentationGroups)
                list.Add(managedGroup);

            return list;
        }

        /// <summary>
        /// Replace a referenced item
        /// </summary>
        /// <param name="toReplace"></param>
        /// <param name="child"></param>
        /// <returns></returns>
        public override int ReplaceChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The base count is the starting total. Whichever collection matches the child's type
            // adds its count on top.
            int num = base.ReplaceChild(toReplace, child);
            
            // All five representation types share one collection, and that collection's
            // ReplaceChild result is added to the total. A child of any other type that is also
            // not a group leaves the total at the base value.
            if (
            child.ItemType == DdiItemType.ManagedMissingValuesRepresentation ||
            child.ItemType == DdiItemType.ManagedDateTimeRepresentation ||
            child.ItemType == DdiItemType.ManagedNumericRepresentation ||
            child.ItemType == DdiItemType.ManagedScaleRepresentation ||
            child.ItemType == DdiItemType.ManagedTextRepresentation
            )
                num += this.ManagedRepresentations.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.ManagedRepresentationGroup)
                num += this.ManagedRepresentationGroups.ReplaceChild(toReplace, child);

            return num;
        }

        /// <summary>
        /// Add a child
        /// </summary>
        /// <param name="child"></param>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // ManagedMissingValuesRepresentation is matched by runtime type, and the other four by
            // ItemType. A child that matches none of these and is not a group is ignored without
            // error.
            if (
                child is ManagedMissingValuesRepresentation ||
                child.ItemType == DdiItemType.ManagedDateTimeRepresentation ||
                child.ItemType == DdiItemType.ManagedNumericRepresentation ||
                child.ItemType == DdiItemType.ManagedScaleRepresentation ||
                child.ItemType == DdiItemType.ManagedTextRepresentation
                )
                this.ManagedRepresentations.Add(child as ManagedRepresentationBase);


            // Groups are matched by runtime type and added to their own collection, separate from
            // the representations.
            if (child is ManagedRepresentationGroup)
                this.ManagedRepresentationGroups.Add(child as ManagedRepresentationGroup);
        }

        /// <summary>
        /// Remove a child
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        public override int RemoveChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            
            // RemoveChildHelper receives both lists, so the identifier is looked for among
            // representations and groups alike. The result is the base count plus whatever the
            // helper reports.
            return base.RemoveChild(child) + RemoveChildHelper(child, new IList[] {
            this.ManagedRepresentations, this.ManagedRepresentationGroups
            });
        }

        /// <summary>
        /// Lists the six types that AddChild and ReplaceChild route into the two collections.
        /// Because the field is static, every scheme returns this same collection instance.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>() {
        DdiItemType.ManagedMissingValuesRepresentation,
        DdiItemType.ManagedDateTimeRepresentation,
        DdiItemType.ManagedNumericRepresentation,
        DdiItemType.ManagedScaleRepresentation,
        DdiItemType.ManagedTextRepresentation,
        DdiItemType.ManagedRepresentationGroup
        };

        /// <summary>
        /// The types of child this class can accept.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        /// <summary>
        /// Watch for property changes
        /// </summary>
        protected override void WatchProperties()
        {
            // When change tracking is disabled, the method returns early and nothing is watched,
            // including the base properties.
            if (DisableChangeTracking)
                return;

            // Both collections are watched under their property names before the base class
            // watches its own properties.
            this.WatchCollection(ManagedRepresentations, "ManagedRepresentations");
            this.WatchCollection(ManagedRepresentationGroups, "ManagedRepresentationGroups");

            base.WatchProperties();
        }

    }
}
