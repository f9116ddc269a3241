/*
 * Groups concept schemes, conceptual variable schemes and universe schemes in three observable
 * lists, plus a single Coverage object, and takes part in the base class's child-item operations.
 * GetChildren, ReplaceChild and RemoveChild first call the base class, then walk the three lists,
 * then delegate to Coverage when one is set, so coverage items also count as this component's
 * children. AddChild routes a child into the list matching its runtime type. Change tracking
 * watches the three lists and Coverage unless it is disabled.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
	public class ConceptualComponent : DescribableBase, IVisitable, IHasCoverage
	{
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.ConceptualComponent;
            }
        }
        private ObservableCollection<ConceptScheme> conceptSchemes = new ObservableCollection<ConceptScheme>();
        public ObservableCollection<ConceptScheme> ConceptSchemes
        {
            get
            {
                return conceptSchemes;
            }
        }
        private ObservableCollection<ConceptualVariableScheme> conceptualVariableSchemes = new ObservableCollection<ConceptualVariableScheme>();
        public ObservableCollection<ConceptualVariableScheme> ConceptualVariableSchemes
        {
            get
            {
                return conceptualVariableSchemes;
            }
        }
        private ObservableCollection<UniverseScheme> universeSchemes = new ObservableCollection<UniverseScheme>();
        public ObservableCollection<UniverseScheme> UniverseSchemes
        {
            get
            {
                return universeSchemes;
            }
        }
        /// <summary>
        /// Starts as a new Coverage, but the setter accepts null, and every method here that uses
        /// it checks for null first.
        /// </summary>
        private Coverage CoverageField = new Coverage();
        public Coverage Coverage
        {
            get
            {
                return CoverageField;
            }
            set
            {
                // Assigning an equal value returns early, so no event is raised and no handler is
                // attached.
                if (object.Equals(CoverageField, value)) return;
                CoverageField = value;

                // While tracking is enabled, any property change on the new coverage object is
                // re-raised as a Coverage change on this component.
                if (this.CoverageField != null && !DisableChangeTracking)
                {
                    this.CoverageField.PropertyChanged += (s, e) =>
                        {
                            this.OnPropertyChanged("Coverage");
                        };
                }
                
                // Raised even when the new value is null or tracking is disabled.
                this.OnPropertyChanged("Coverage");
            }
        }

        /// <summary>
        /// Result order: base children, concept schemes, universe schemes, variable schemes, then
        /// the coverage's own children merged in.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            foreach (ConceptScheme item in ConceptSchemes)
            {
                result.Add(item);
            }
            foreach (UniverseScheme item in UniverseSchemes)
            {
                result.Add(item);
            }
            foreach (ConceptualVariableScheme item in ConceptualVariableSchemes)
            {
                result.Add(item);
            }
            if (this.Coverage != null)
            {
                result.Merge(this.Coverage.GetChildren());
            }
            return result;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.ReplaceChild(toReplace, child);

            // Each list is tried only when the child's ItemType matches it; counts from the base,
            // the lists and the coverage add up into one total.
            if (child.ItemType == DdiItemType.ConceptScheme)
            {
                count += ConceptSchemes.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.UniverseScheme)
            {
                count += UniverseSchemes.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.ConceptualVariableScheme)
            {
                count += ConceptualVariableSchemes.ReplaceChild(toReplace, child);
            }

            // Coverage receives every replacement request, whatever the child's item type.
            if (this.Coverage != null)
            {
                count += this.Coverage.ReplaceChild(toReplace, child);
            }

            return count;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.RemoveChild(child);
            
            // The helper gets all three lists in one call; its count is added to the base count
            // before coverage removals.
            count += RemoveChildHelper(child, ConceptSchemes, UniverseSchemes, ConceptualVariableSchemes);

            if (this.Coverage != null)
            {
                count += this.Coverage.RemoveChild(child);
            }

            return count;
        }

        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.ConceptScheme,
            DdiItemType.UniverseScheme,
            DdiItemType.ConceptualVariableScheme
        };

        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }
        /// <summary>
        /// No ChildTypesAccepted check is done here: a child of none of the three types passes the
        /// null check, is not added, and raises no error. Each branch returns after one add.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            if (child is ConceptScheme)
            {
                ConceptSchemes.Add(child as ConceptScheme);
                return;
            }

            if (child is UniverseScheme)
            {
                UniverseSchemes.Add(child as UniverseScheme);
                return;
            }

            if (child is ConceptualVariableScheme)
            {
                ConceptualVariableSchemes.Add(child as ConceptualVariableScheme);
                return;
            }
        }

        /// <summary>
        /// Lists and Coverage are registered before the base properties; WatchProperty receives the
        /// Coverage instance current at this moment.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
            {
                return;
            }

            WatchCollection(ConceptSchemes, "ConceptSchemes");
            WatchCollection(ConceptualVariableSchemes, "ConceptualVariableSchemes");
            WatchCollection(UniverseSchemes, "UniverseSchemes");
            WatchProperty(this.Coverage, "Coverage");

            base.WatchProperties();

        }
	}
}
