/*
 * Groups the structural parts of a data description: category schemes, code lists and their
 * schemes, variable and represented-variable schemes, NCube schemes, data relationships and
 * managed representation schemes, plus a Coverage object. Each kind lives in its own observable
 * collection. AddChild routes an item by its runtime class, and ReplaceChild routes by ItemType.
 * GetChildren and RemoveChild walk all eight collections and then the coverage. The same eight
 * types make up the static accepted-type list.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class LogicalProduct : DescribableBase, IVisitable, IHasCoverage
    {
        public override Guid ItemType
        {
            get { return DdiItemType.LogicalProduct; }
        }

        /// <summary>
        /// Starts out as a non-null object, but the setter accepts null, which is why the child
        /// operations below check Coverage before using it.
        /// </summary>
        private Coverage CoverageField = new Coverage();

        public Coverage Coverage
        {
            get { return CoverageField; }
            set
            {
                // Assigning an equal coverage does nothing and raises no notification.
                if (object.Equals(CoverageField, value))
                    return;

                CoverageField = value;
                RaisePropertyChanged("Coverage");
            }
        }

        private ObservableCollection<CategoryScheme> categorySchemes = new ObservableCollection<CategoryScheme>();
        private ObservableCollection<CodeList> codeLists = new ObservableCollection<CodeList>();
        private ObservableCollection<CodeListScheme> codeListSchemes = new ObservableCollection<CodeListScheme>();
        private ObservableCollection<RepresentedVariableScheme> representedVariableSchemes = new ObservableCollection<RepresentedVariableScheme>();
        private ObservableCollection<VariableScheme> variableSchemes = new ObservableCollection<VariableScheme>();
        private ObservableCollection<NCubeScheme> nCubeSchemes = new ObservableCollection<NCubeScheme>();
        private ObservableCollection<DataRelationship> dataRelationships = new ObservableCollection<DataRelationship>();
        private ObservableCollection<ManagedRepresentationScheme> managedRepresentationSchemes = new ObservableCollection<ManagedRepresentationScheme>();

        public ObservableCollection<CategoryScheme> CategorySchemes
        {
            get { return categorySchemes; }
        }

        public ObservableCollection<CodeList> CodeLists
        {
            get { return codeLists; }
        }

        public ObservableCollection<CodeListScheme> CodeListSchemes
        {
            get { return codeListSchemes; }
        }

        public ObservableCollection<RepresentedVariableScheme> RepresentedVariableSchemes
        {
            get { return representedVariableSchemes; }
        }

        public ObservableCollection<VariableScheme> VariableSchemes
        {
            get { return variableSchemes; }
        }

        public ObservableCollection<NCubeScheme> NCubeSchemes
        {
            get { return nCubeSchemes; }
        }

        public ObservableCollection<DataRelationship> DataRelationships
        {
            get { return dataRelationships; }
        }

        public ObservableCollection<ManagedRepresentationScheme> ManagedRepresentationSchemes
        {
            get { return managedRepresentationSchemes; }
        }

        /// <summary>
        /// The collections are merged in this order, and the coverage's own children come last,
        /// only while Coverage is set.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();

            children.Merge(CategorySchemes);
            children.Merge(RepresentedVariableSchemes);
            children.Merge(CodeLists);
            children.Merge(CodeListSchemes);
            children.Merge(VariableSchemes);
            children.Merge(DataRelationships);
            children.Merge(NCubeSchemes);
            children.Merge(ManagedRepresentationSchemes);

            if (Coverage != null)
            {
                children.Merge(Coverage.GetChildren());
            }

            return children;
        }
        /// <summary>
        /// Dispatch is on ItemType. The first matching branch returns that collection's count
        /// directly, so the count in replaced is not added to it and Coverage is not consulted. For
        /// example, a CodeList item returns only CodeLists.ReplaceChild. Coverage is reached only
        /// when the type matches none of the eight collection types.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.CategoryScheme)
                return CategorySchemes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.CodeList)
                return CodeLists.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.CodeListScheme)
                return CodeListSchemes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.NCubeScheme)
                return NCubeSchemes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.VariableScheme)
                return VariableSchemes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.RepresentedVariableScheme)
                return RepresentedVariableSchemes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.ManagedRepresentationScheme)
                return ManagedRepresentationSchemes.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.DataRelationship)
                return DataRelationships.ReplaceChild(toReplace, child);

            // Only reached for types outside the eight collections, so the result here is the base
            // count plus the coverage count.
            if (Coverage != null)
            {
                replaced += Coverage.ReplaceChild(toReplace, child);
            }
            return replaced;
        }

        /// <summary>
        /// One static list shared by every instance and returned as is by ChildTypesAccepted.
        /// AddChild does not consult it.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.CategoryScheme,
            DdiItemType.CodeListScheme,
            DdiItemType.CodeList,
            DdiItemType.VariableScheme,
            DdiItemType.RepresentedVariableScheme,
            DdiItemType.NCubeScheme,
            DdiItemType.DataRelationship,
            DdiItemType.ManagedRepresentationScheme
        };

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        /// <summary>
        /// The checks use the runtime class in a fixed order, and the first match wins. An item
        /// that matches none of the eight classes is ignored and no error is raised.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            if (child is CategoryScheme)
            {
                CategorySchemes.Add(child as CategoryScheme);
            }
            else if (child is CodeList)
            {
                CodeLists.Add(child as CodeList);
            }
            else if (child is CodeListScheme)
            {
                CodeListSchemes.Add(child as CodeListScheme);
            }
            else if (child is VariableScheme)
            {
                VariableSchemes.Add(child as VariableScheme);
            }
            else if (child is RepresentedVariableScheme)
            {
                RepresentedVariableSchemes.Add(child as RepresentedVariableScheme);
            }
            else if (child is DataRelationship)
            {
                DataRelationships.Add(child as DataRelationship);
            }
            else if (child is NCubeScheme)
            {
                NCubeSchemes.Add(child as NCubeScheme);
            }
            else if (child is ManagedRepresentationScheme)
            {
                ManagedRepresentationSchemes.Add(child as ManagedRepresentationScheme);
            }
        }

        /// <summary>
        /// Totals the base count, the helper's count over all eight collections, and the coverage's
        /// count when Coverage is set.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int removed = base.RemoveChild(child);

            removed += IdentifiableBase.RemoveChildHelper(child,
                CategorySchemes, CodeLists, CodeListSchemes,
                VariableSchemes, DataRelationships, RepresentedVariableSchemes,NCubeSchemes,
                ManagedRepresentationSchemes);

            if (Coverage != null)
            {
                removed += Coverage.RemoveChild(child);
            }
            return removed;

        }

        /// <summary>
        /// Coverage is watched as a single property and the eight collections are watched as
        /// collections, all before the base registers its own. Nothing is registered when tracking
        /// is disabled.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            WatchProperty(Coverage, "Coverage");
            WatchCollection(CategorySchemes, "CategorySchemes");
            WatchCollection(CodeLists, "CodeLists");
            WatchCollection(CodeListSchemes, "CodeListSchemes");
            WatchCollection(RepresentedVariableSchemes, "RepresentedVariableSchemes");
            WatchCollection(VariableSchemes, "VariableSchemes");
            WatchCollection(NCubeSchemes, "NCubeSchemes");
            WatchCollection(DataRelationships, "DataRelationships");
            WatchCollection(ManagedRepresentationSchemes, "ManagedRepresentationSchemes");

            base.WatchProperties();
        }
    }
}
