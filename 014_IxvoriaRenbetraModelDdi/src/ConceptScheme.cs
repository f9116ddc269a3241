/*
 * Keeps a scheme's concepts and concept groups in two observable lists and connects them to the
 * base class's generic child-item operations. GetChildren, RemoveChild and ReplaceChild each start
 * from the base class result and then work on the two lists. AddChild adds only items whose
 * ItemType is in the static accepted set. WatchProperties registers both lists for change tracking
 * unless tracking is disabled.
 */
using System;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
	public class ConceptScheme : DescribableBase, IVisitable
	{
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.ConceptScheme;
            }
        }
        #region Concept
        /// <summary>
        /// Created once with the instance and never replaced, since Concepts has no setter; callers
        /// change membership through the collection itself.
        /// </summary>
        private ObservableCollection<Concept> ConceptsField = new ObservableCollection<Concept>();

        public ObservableCollection<Concept> Concepts
        {
            get
            {
                return ConceptsField;
            }
        }
        #endregion

        #region Concept Group
        private ObservableCollection<ConceptGroup> ConceptGroupsField = new ObservableCollection<ConceptGroup>();

        public ObservableCollection<ConceptGroup> ConceptGroups
        {
            get
            {
                return ConceptGroupsField;
            }
        }
        #endregion

        /// <summary>
        /// Starts from the base class's children and appends every concept, then every group, so
        /// the order is base items, concepts, groups.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            foreach (Concept item in Concepts)
            {
                result.Add(item);
            }
            foreach (ConceptGroup item in ConceptGroups)
            {
                result.Add(item);
            }
            return result;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // The type check runs before any add, so an item whose ItemType is neither Concept nor
            // ConceptGroup throws and leaves both lists unchanged.
            if (!ChildTypesAccepted.Contains(child.ItemType))
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }

            // Neither branch returns early, so both casts are tried for every accepted child.
            if (child as Concept != null)
            {
                Concepts.Add(child as Concept);
            }

            if (child as ConceptGroup != null)
            {
                ConceptGroups.Add(child as ConceptGroup);
            }
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            // Removal counts are summed: the base class's count plus whatever the helper removes
            // from the concept and group lists.
            int removals = base.RemoveChild(child);

            removals += RemoveChildHelper(child,
            Concepts, ConceptGroups);

            return removals;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int replacements = base.ReplaceChild(toReplace, child);

            // Every concept whose CompositeId equals toReplace is swapped in place at the same
            // index, and each hit adds one, so two matching entries give the base count plus 2.
            var childAsConcept = child as Concept;
            if (childAsConcept != null)
            {
                for (int i = 0; i < Concepts.Count; i++)
                {
                    Concept currentConcept = Concepts[i];
                    if (currentConcept.CompositeId == toReplace)
                    {
                        Concepts[i] = childAsConcept;
                        replacements++;
                    }
                }
            }

            // Groups are matched by ItemType rather than by cast, and the list's ReplaceChild does
            // the lookup and returns its own count.
            if (child.ItemType == DdiItemType.ConceptGroup)
            {
                replacements += ConceptGroups.ReplaceChild(toReplace, child);
            }

            return replacements;
        }

        /// <summary>
        /// Static and shared by all instances; AddChild checks against it to reject other item
        /// types.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.Concept, DdiItemType.ConceptGroup
        };
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        /// <summary>
        /// Returns at once when tracking is disabled, so neither the lists nor the base properties
        /// are watched; otherwise the lists are registered before the base properties.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
            {
                return;
            }

            WatchCollection(Concepts, "Concepts");
            WatchCollection(ConceptGroups, "ConceptGroups");

            base.WatchProperties();

        }

    }
}
