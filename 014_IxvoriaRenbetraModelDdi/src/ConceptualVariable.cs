/*
 * Links one variable to at most one Concept, one Universe and one UnitType. Each is held in a
 * property that raises a change notification only when the value changes. The child-item methods
 * treat these three references as the variable's children. GetChildren lists the ones that are
 * set, RemoveChild clears any whose CompositeId matches, and ReplaceChild hands the matching slot
 * to the base class's TryReplaceChild as a getter and setter pair.
 */
using System;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ConceptualVariable : DescribableBase
    {
        private Concept concept;
        public Concept Concept {
            get
            {
                return this.concept;
            }
            set
            {
                // Equality is by object.Equals, so setting the same reference or an equal value
                // raises no event; the other two setters follow the same pattern.
                if (object.Equals(this.concept, value))
                {
                    return;
                }

                this.concept = value;
                this.RaisePropertyChanged("Concept");
            }
        }

        private Universe universe;
        public Universe Universe {
            get
            {
                return this.universe;
            }
            set
            {
                if (object.Equals(this.universe, value))
                {
                    return;
                }

                this.universe = value;
                this.RaisePropertyChanged("Universe");
            }
        }

        private UnitType unitType;
        public UnitType UnitType {
            get
            {
                return this.unitType;
            }
            set
            {
                if (object.Equals(this.unitType, value))
                {
                    return;
                }

                this.unitType = value;
                this.RaisePropertyChanged("UnitType");
            }
        }

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.ConceptualVariable;
            }
        }

        /// <summary>
        /// Null references are skipped, so a variable with only a Concept set returns the base
        /// children plus that one concept.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();

            if (this.Concept != null)
            {
                result.Add(this.Concept);
            }
            if (this.Universe != null)
            {
                result.Add(this.Universe);
            }
            if (this.UnitType != null)
            {
                result.Add(this.UnitType);
            }

            return result;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int removals = base.RemoveChild(child);

            // Each slot is checked on its own, so if two slots hold items with the same
            // CompositeId both are cleared and removals grows by two. Clearing goes through the
            // setters, so change notifications fire.
            if (this.Concept != null && this.Concept.CompositeId == child)
            {
                this.Concept = null;
                removals++;
            }
            if (this.Universe != null && this.Universe.CompositeId == child)
            {
                this.Universe = null;
                removals++;
            }
            if (this.UnitType != null && this.UnitType.CompositeId == child)
            {
                this.UnitType = null;
                removals++;
            }

            return removals;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int replacements = base.ReplaceChild(toReplace, child);

            // The child's ItemType picks which slot to try; TryReplaceChild gets lambdas to read
            // and write that slot, and its returned count is added.
            if (child.ItemType == DdiItemType.Concept)
            {
                replacements += TryReplaceChild(
                    () => this.Concept, 
                    x => this.Concept = x, 
                    toReplace, 
                    child);
            }

            if (child.ItemType == DdiItemType.Universe)
            {
                replacements += TryReplaceChild(
                    () => this.Universe, 
                    x => this.Universe = x, 
                    toReplace, 
                    child);
            }
            if (child.ItemType == DdiItemType.UnitType)
            {
                replacements += TryReplaceChild(
                    () => this.UnitType, 
                    x => this.UnitType = x, 
                    toReplace, 
                    child);
            }

            return replacements;
        }

        /// <summary>
        /// Has no properties of its own to watch; it only skips base watching when tracking is
        /// disabled.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
            {
                return;
            }

            base.WatchProperties();
        }
    }
}
