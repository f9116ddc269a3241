/*
 * Models a population that can contain sub-universes, kept in an observable collection, and an
 * optional defining concept held in a single property. AddChild can add only sub-universes. The
 * concept takes part in listing, replacement and removal, but it is set directly or through
 * replacement. Each property setter raises a notification only when the value actually changes.
 * WatchProperties hooks only the sub-universe collection.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a documented population of study objects.
    /// </summary>
    public class Universe : DescribableBase, IVisitable
    {
        /// <inheritdoc />
        override public Guid ItemType { get { return DdiItemType.Universe; } }
        
        private bool isInclusive;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is inclusive.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is inclusive; otherwise, <c>false</c>.
        /// </value>
        [Display(GroupName = "Basic", Order = 1000)]
        public bool IsInclusive
        {
            get { return isInclusive; }
            set
            {
                if (isInclusive == value)
                    return;
                isInclusive = value;
                RaisePropertyChanged();
            }
        }

        private Concept definingConcept;
        /// <summary>
        /// Gets the defining concept.
        /// </summary>
        /// <value>
        /// The defining concept.
        /// </value>
        [Display(GroupName = "Basic", Order = 1100)]
        public Concept DefiningConcept
        {
            get { return definingConcept; }
            set
            {
                // Object.Equals counts two nulls as equal and otherwise defers to the concept's
                // own Equals, so an assignment that changes nothing raises no notification.
                if (Equals(definingConcept, value))
                    return;
                definingConcept = value;
                RaisePropertyChanged();
            }
        }

        
        /// <summary>
        /// Universes can nest here, so the children form a tree. GetChildren returns only the
        /// direct sub-universes.
        /// </summary>
        private ObservableCollection<Universe> SubUniversesField = new ObservableCollection<Universe>();
        /// <summary>
        /// Gets the sub-universes.
        /// </summary>
        /// <value>
        /// The sub-universes.
        /// </value>
        [Display(GroupName = "Basic", Order = 1200)]
        public ObservableCollection<Universe> SubUniverses
        {
            get { return SubUniversesField; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Universe"/> class.
        /// </summary>
        public Universe()
        {
            // Assigned through the property rather than the field. The field starts false, so this
            // is a real change and raises a property-changed notification during construction.
            IsInclusive = true;
        }

        /// <inheritdoc />
        override public ChildItemCollection GetChildren()
        {
            // Order is the base's items, then each sub-universe, then the concept when one is set.
            var children = base.GetChildren();

            foreach (var child in SubUniverses)
                children.Add(child);

            if (DefiningConcept != null)
                children.Add(DefiningConcept);

            return children;
        }

        /// <inheritdoc />
        override public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int replacements = base.ReplaceChild(toReplace, child);

            // The item type picks the target. A universe replacement searches the sub-universes,
            // and a concept replacement goes to the single concept slot through the property
            // setter. A child has one item type, so at most one branch runs.
            if (child.ItemType == DdiItemType.Universe)
                replacements += SubUniverses.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Concept)
            {
                replacements += TryReplaceChild(
                    () => DefiningConcept,
                    (x) => DefiningConcept = x,
                    toReplace,
                    child);
            }
            return replacements;



        }

        /// <inheritdoc />
        override public void AddChild(IVersionable child)
        {
            // Anything that is not a Universe, including null or a Concept, is ignored without
            // error. This matches the accepted list below, which holds only the universe type.
            var childAsUniverse = child as Universe;
            if (childAsUniverse == null)
                return;
            SubUniverses.Add(childAsUniverse);
        }

        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.Universe,
        };

        /// <inheritdoc />
        override public Collection<Guid> ChildTypesAccepted { get { return childTypesAccepted; } }

        /// <inheritdoc />
        override public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));


            int removed = base.RemoveChild(child);

            // Sub-universe removals are added to the base count, and the concept check below may
            // add one more. For example, if the helper removes one sub-universe and the concept
            // also matches, the result is the base count plus two.
            removed += IdentifiableBase.RemoveChildHelper(child, SubUniverses);


            if (DefiningConcept != null && DefiningConcept.CompositeId == child)
            {
                DefiningConcept = null;
                removed++;
            }

            return removed;

        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchCollection(SubUniverses, nameof(SubUniverses));

            base.WatchProperties();

        }
    }
}
