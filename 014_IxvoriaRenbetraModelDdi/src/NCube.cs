/*
 * Describes a data cube built from universes, dimension variables and measure variables, plus
 * source and analysis units and a purpose text. GetChildren lists universes, then dimensions, then
 * measures. AddChild sorts an incoming item by its class, and an added Variable goes into
 * Dimensions. RemoveChild searches all three collections, and ReplaceChild searches both variable
 * collections for a Variable, so one variable held in both is counted twice. WatchProperties
 * registers the collections and the purpose for change tracking unless tracking is switched off.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A nCube is a key identity for a set of data. In practical terms it is a record defining a particular set of General Concepts. Each General Concept becomes a dimension of the nCube.
    /// </summary>
    public class NCube : DescribableBase
    {
        /// <summary>
        /// This field and the other collection fields are assigned only at initialization in this
        /// class, so the get-only properties always return the same instances.
        /// </summary>
        ObservableCollection<Universe> universes = new ObservableCollection<Universe>();
        public ObservableCollection<Universe> Universes { get { return universes; } }

        public CodeValue SourceUnit
        {
            get => SourceUnitField;
            set
            {
                if (Equals(SourceUnitField, value))
                {
                    return;
                }
                SourceUnitField = value;
                RaisePropertyChanged(nameof(SourceUnit));
                // After notifying, the new code value is registered with WatchProperty under its
                // property name, and AnalysisUnit follows the same steps.
                WatchProperty(SourceUnit, nameof(SourceUnit));
            }
        }

        private CodeValue SourceUnitField;

        public CodeValue AnalysisUnit
        {
            get => AnalysisUnitField;
            set
            {
                if (Equals(AnalysisUnitField, value))
                {
                    return;
                }
                AnalysisUnitField = value;
                RaisePropertyChanged(nameof(AnalysisUnit));
                WatchProperty(AnalysisUnit, nameof(AnalysisUnit));
            }
        }
        private CodeValue AnalysisUnitField;

        public MultilingualString Purpose
        {
            get { return PurposeField; }
        }
        private MultilingualString PurposeField = new MultilingualString();

        public ObservableCollection<Variable> Dimensions
        {
            get { return DimensionsField; }
        }
        private ObservableCollection<Variable> DimensionsField = new ObservableCollection<Variable>();

        public ObservableCollection<Variable> Measures
        {
            get { return MeasuresField; }
        }
        private ObservableCollection<Variable> MeasuresField = new ObservableCollection<Variable>();

        public override Guid ItemType
        {
            get { return DdiItemType.NCube; }
        }

        /// <summary>
        /// Universes come first, then dimensions, then measures. A variable present in both
        /// Dimensions and Measures appears twice.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();

            foreach (Universe universe in Universes)
            {
                children.Add(universe);
            }

            foreach (Variable variable in Dimensions)
            {
                children.Add(variable);
            }
            foreach (Variable variable in Measures)
            {
                children.Add(variable);
            }

            return children;
        }

        /// <summary>
        /// AddChild below does not consult this list. It checks the runtime class instead.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>() { DdiItemType.Universe, DdiItemType.Variable };

        /// <summary>
        /// Adds the child identified to the DdiItem's child collection
        /// </summary>
        /// <param name="child">The versionable item to be added.</param>
        public override void AddChild(IVersionable child)
        {
            // Universes.
            if (child is Universe)
            {
                // A null child fails both is tests, so nothing is added and nothing is thrown. The
                // checks are independent ifs, so an object matching both classes would be added to
                // both collections.
                Universes.Add(child as Universe);
            }

            // Dimensions.
            if (child is Variable)
            {
                // Added variables always go into Dimensions, because Measures is not filled
                // through AddChild.
                Dimensions.Add(child as Variable);
            }
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int removedCount = base.RemoveChild(child);

            // The identifier is removed from universes, dimensions and measures in one call, and
            // the total is added to the base count.
            removedCount += RemoveChildHelper(child, Universes, Dimensions, Measures);

            return removedCount;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int replaceCount = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Universe)
            {
                replaceCount += Universes.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.Variable)
            {
                // A Variable replacement is tried in both collections, and the count from each is
                // added.
                replaceCount += Dimensions.ReplaceChild(toReplace, child);
                replaceCount += Measures.ReplaceChild(toReplace, child);
            }

            return replaceCount;
        }

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        protected override void WatchProperties()
        {
            // When the static flag is set, neither these collections and Purpose nor the base
            // members are registered.
            if (VersionableBase.DisableChangeTracking) { return; }

            WatchCollection(Universes);
            WatchProperty(Purpose);
            WatchCollection(Dimensions);
            WatchCollection(Measures);

            base.WatchProperties();
        }
    }
}
