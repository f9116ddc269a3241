/*
 * Models a unit type whose one optional child is a defining concept, held in a single property.
 * Adding, replacing and removing children all assign through that property, so each real change
 * raises a property-changed notification. GetChildren lists the concept after whatever the base
 * returns.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Describes a generic type of unit of analysis.
    /// </summary>
    public class UnitType : DescribableBase, IVisitable
    {
        /// <inheritdoc />
        override public Guid ItemType { get { return DdiItemType.UnitType; } }

        private Concept definingConcept;

        /// <summary>
        /// Gets or sets the defining concept.
        /// </summary>
        /// <value>
        /// The defining concept.
        /// </value>
        [Display (Name ="Defining Concept", GroupName = "Basic", Order = 100)]
        public Concept DefiningConcept
        {
            get { return definingConcept; }
            set
            {
                // Object.Equals treats two nulls as equal, so clearing an already empty concept,
                // or assigning the same one again, raises no notification.
                if (Equals(definingConcept, value))
                    return;
                definingConcept = value;
                RaisePropertyChanged();
            }
        }

        /// <inheritdoc />
        override public ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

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

            // Only a concept-typed replacement can match the single concept slot. The getter and
            // setter lambdas let the helper read the current concept and assign through the
            // property, so a replacement also raises its notification.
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
            // A null or non-concept child fails the cast and is ignored without error, and a
            // second concept overwrites the first.
            var childConcept = child as Concept;
            if (childConcept != null)
                DefiningConcept = childConcept;

        }

        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.Concept,
        };

        /// <inheritdoc />
        override public Collection<Guid> ChildTypesAccepted { get { return childTypesAccepted; } }

        /// <inheritdoc />
        override public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));


            int removed = base.RemoveChild(child);


            // The base count is taken first. One is added only when the stored concept's composite
            // id matches, so clearing the concept here contributes exactly one.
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

            base.WatchProperties();

        }
    }
}
