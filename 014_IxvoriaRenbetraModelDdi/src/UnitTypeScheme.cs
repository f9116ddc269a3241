/*
 * Holds a scheme's unit types and unit type groups in two observable collections and exposes them
 * as its children. Adding checks the child against the shared accepted-type list and then stores
 * it in the collection that matches its class. Removal and replacement add the counts from those
 * collections to the base count. WatchProperties hooks both collections before the base runs,
 * unless change tracking is disabled.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class UnitTypeScheme : DescribableBase, IVisitable
    {
        /// <inheritdoc />
        override public Guid ItemType { get { return DdiItemType.UnitTypeScheme; } }

        /// <summary>
        /// Created once and exposed only through a getter, so callers can change the contents but
        /// cannot swap out the collection that WatchProperties watches.
        /// </summary>
        private ObservableCollection<UnitType> UnitTypesField = new ObservableCollection<UnitType>();
        /// <summary>
        /// Gets the unit types within the scheme.
        /// </summary>
        /// <value>
        /// The unit types.
        /// </value>
        [Display(Name ="Unit Types", GroupName = "Items", Order = 500)]
        public ObservableCollection<UnitType> UnitTypes
        {
            get { return UnitTypesField; }
        }

        private ObservableCollection<UnitTypeGroup> UnitTypeGroupsField = new ObservableCollection<UnitTypeGroup>();
        /// <summary>
        /// Gets the unit type groups within the scheme.
        /// </summary>
        /// <value>
        /// The unit type groups.
        /// </value>
        [Display(Name = "Groups", GroupName = "Groups", Order = 600)]
        public ObservableCollection<UnitTypeGroup> UnitTypeGroups
        {
            get { return UnitTypeGroupsField; }
        }

        /// <inheritdoc />
        override public ChildItemCollection GetChildren()
        {
            // Children come back in a fixed order: the base's items, then every unit type, then
            // every group.
            var children = base.GetChildren();

            foreach (var child in UnitTypes)
                children.Add(child);

            foreach (var child in UnitTypeGroups)
                children.Add(child);

            return children;
        }

        /// <inheritdoc />
        override public void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            // The check uses the reported ItemType, while storage below uses the runtime class. An
            // accepted type on an object of neither class passes this check but is stored in
            // neither collection.
            if (!ChildTypesAccepted.Contains(child.ItemType))
                throw new InvalidOperationException("Unsupported child accept type");

            var child1 = child as UnitType;
            if (child1 != null)
                UnitTypes.Add(child1);

            var uniGroup = child as UnitTypeGroup;
            if (uniGroup != null)
                UnitTypeGroups.Add(uniGroup);
        }

        /// <inheritdoc />
        override public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));


            // The helper receives both collections, so a matching identifier is searched for in
            // either one. The result is the base count plus the helper's count.
            int removed = base.RemoveChild(child)
                        + IdentifiableBase.RemoveChildHelper(child, UnitTypes, UnitTypeGroups);


            return removed;

        }

        /// <inheritdoc />
        override public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int replacements = base.ReplaceChild(toReplace, child);

            // Each collection is searched only when the replacement's item type matches it, so a
            // unit type never lands in the group list.
            if (child.ItemType == DdiItemType.UnitType)
                replacements += UnitTypes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.UnitTypeGroup)
                replacements += UnitTypeGroups.ReplaceChild(toReplace, child);

            return replacements;


        }

        /// <summary>
        /// Static, so every scheme instance shares this one list, which AddChild reads to reject
        /// other item types.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.UnitType,
            DdiItemType.UnitTypeGroup,
        };

        /// <inheritdoc />
        override public Collection<Guid> ChildTypesAccepted { get { return childTypesAccepted; } }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchCollection(UnitTypes, nameof(UnitTypes));
            WatchCollection(UnitTypeGroups, nameof(UnitTypeGroups));
            base.WatchProperties();

        }
    }
}
