/*
 * Collects a scheme's universes and universe groups in two observable collections and presents
 * them as its children. AddChild validates the child against the static accepted-type list before
 * sorting it into a collection by its class. RemoveChild and ReplaceChild add the counts from
 * those collections to the base's count. WatchProperties subscribes both collections and then the
 * base, and does nothing while change tracking is disabled.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a scheme of universes and universe groups.
    /// </summary>
    public class UniverseScheme : DescribableBase, IVisitable
    {
        /// <inheritdoc />
        override public Guid ItemType { get { return DdiItemType.UniverseScheme; } }
        
        /// <summary>
        /// The reference is created with the instance and has no setter, so the watched collection
        /// stays the same object for the scheme's lifetime.
        /// </summary>
        private ObservableCollection<Universe> UniversesField = new ObservableCollection<Universe>();
        /// <summary>
        /// Gets the Universes within the scheme.
        /// </summary>
        /// <value>
        /// The Universes.
        /// </value>
        [Display(GroupName = "Ungrouped items", Order = 100)]
        [UIHint("select")]
        public ObservableCollection<Universe> Universes
        {
            get { return UniversesField; }
        }


        private ObservableCollection<UniverseGroup> UniverseGroupsField = new ObservableCollection<UniverseGroup>();
        /// <summary>
        /// Gets the Universe groups within the scheme.
        /// </summary>
        /// <value>
        /// The Universe groups.
        /// </value>
        [UIHint("skip")]
        public ObservableCollection<UniverseGroup> UniverseGroups
        {
            get { return UniverseGroupsField; }
        }

        /// <inheritdoc />
        override public ChildItemCollection GetChildren()
        {
            // Order is base items, then all universes, then all groups.
            var children = base.GetChildren();

            foreach (var child in Universes)
                children.Add(child);

            foreach (var child in UniverseGroups)
                children.Add(child);

            return children;
        }

        /// <inheritdoc />
        override public void AddChild(IVersionable child)
        {
            // A null child throws before the type check runs, and a type outside the accepted list
            // throws InvalidOperationException. Nothing is added in either case.
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            if (!ChildTypesAccepted.Contains(child.ItemType))
                throw new InvalidOperationException("Unsupported child accept type");

            // Both casts run, and the object is stored in whichever collection its class fits.
            var child1 = child as Universe;
            if (child1 != null)
                Universes.Add(child1);

            var uniGroup = child as UniverseGroup;
            if (uniGroup != null)
                UniverseGroups.Add(uniGroup);
        }

        /// <inheritdoc />
        override public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));


            // Both collections go to the helper together, and the returned count is the base's
            // removals plus the helper's.
            int removed = base.RemoveChild(child)
                        + IdentifiableBase.RemoveChildHelper(child, Universes, UniverseGroups);


            return removed;

        }

        /// <inheritdoc />
        override public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int replacements = base.ReplaceChild(toReplace, child);

            // The replacement's item type selects the single collection to search, so universes
            // and groups never cross lists.
            if (child.ItemType == DdiItemType.Universe)
                replacements += Universes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.UniverseGroup)
                replacements += UniverseGroups.ReplaceChild(toReplace, child);

            return replacements;


        }

        /// <summary>
        /// Shared by all instances, and read by AddChild to reject any other item type.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.Universe,
            DdiItemType.UniverseGroup,
        };

        /// <inheritdoc />
        override public Collection<Guid> ChildTypesAccepted { get { return childTypesAccepted; } }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchCollection(Universes, nameof(Universes));
            WatchCollection(UniverseGroups, nameof(UniverseGroups));
            base.WatchProperties();

        }
    }
}
