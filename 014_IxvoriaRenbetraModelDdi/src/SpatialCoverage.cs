using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Corresponds to the reusable complex type SpatialCoverageType in DDI 3.2.
    /// </summary>
    public class SpatialCoverage : IdentifiableBase
    {
        /// <summary> 
        /// Corresponds to the GeographicBoundingBox element of a DDI SpatialCoverageType (see DDI 3.2)
        /// </summary>
        private GeographicBoundingBox boundingBoxField = new GeographicBoundingBox();
        /// <summary> 
        /// Corresponds to the Description element of a DDI SpatialCoverageType (see DDI 3.2)
        /// </summary>
        private MultilingualString DescriptionField = new MultilingualString();
        /// <summary> 
        /// Corresponds to the CountryCode element of a DDI SpatialCoverageType (see DDI 3.2)
        /// </summary>
        private ObservableCollection<CountryCode> CountryCodesField = new ObservableCollection<CountryCode>();
        /// <summary> 
        /// Corresponds to the HighestLevel element of a DDI SpatialCoverageType (see DDI 3.2)
        /// </summary>
        private string highestLevelField;
        /// <summary> 
        /// Corresponds to the LowestLevel element of a DDI SpatialCoverageType (see DDI 3.2)
        /// </summary>
        private string lowestLevelField;

        /// <summary>
        /// Also counted in HasValue, GetChildren, ReplaceChild and RemoveChild; a new child
        /// collection needs the same four hooks.
        /// </summary>
        public ObservableCollection<GeographicLocation> GeographicLocations { get; } =
            new ObservableCollection<GeographicLocation>();

        #region renbetra code 
        [Display(GroupName = "Coverage:Geography", Order = 400)]
        public MultilingualString Description
        {
            [DebuggerStepThrough]
            get { return this.DescriptionField; }
        }

        [Display(GroupName = "Coverage:Geography", Order = 410)]
        public ObservableCollection<CountryCode> CountryCodes
        {
            [DebuggerStepThrough]
            get { return this.CountryCodesField; }
        }

        [Display(GroupName = "Coverage:Geography", Order = 420)]
        public string HighestLevel
        {
            [DebuggerStepThrough]
            get { return this.highestLevelField; }
            set
            {
                if (highestLevelField == value) return;
                highestLevelField = value;
                // HasValue is raised because a non-empty level alone makes the coverage count as
                // filled in.
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("HighestLevel");
            }
        }

        [Display(GroupName = "Coverage:Geography", Order = 430)]
        public string LowestLevel
        {
            [DebuggerStepThrough]
            get { return this.lowestLevelField; }
            set
            {
                if (lowestLevelField == value) return;
                lowestLevelField = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("LowestLevel");
            }
        }

        public GeographicBoundingBox BoundingBox
        {
            [DebuggerStepThrough]
            get { return this.boundingBoxField; }
            set
            {
                if (Equals(boundingBoxField, value)) return;
                boundingBoxField = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("BoundingBox");
            }
        }

        public SpatialCoverage() : base()
        {
        }

        public bool HasValue
        {
            [DebuggerStepThrough]
            get
            {
                if (!string.IsNullOrEmpty(this.LowestLevel)) return true;
                if (!string.IsNullOrEmpty(this.HighestLevel)) return true;
                if (this.Description.HasValue) return true;
                // Dereferences BoundingBox without a null check, so setting BoundingBox to null
                // makes this getter throw.
                if (this.BoundingBox.HasValue) return true;
                if (this.CountryCodes.Count > 0) return true;
                if (this.GeographicLocations.Count > 0) return true;


                return false;
            }
        }

        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            // Geographic locations are appended after the base children, so they come last in the
            // returned order.
            foreach (var child in GeographicLocations)
                children.Add(child);

            return children;
        }

        /// <summary>
        /// Replaces the indicated child with a new version, here and in the base children.
        /// </summary>
        /// <param name="toReplace">The child to replace.</param>
        /// <param name="child">The new version of the child.</param>
        /// <returns>The number of successful replacements.</returns>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // The argument is checked before any replacement is attempted, so a null child never
            // leaves a partial change behind.
            if (child == null) throw new System.ArgumentNullException("child");
            int replacements = 0;

            // The total adds up the matches in the base children and in GeographicLocations; for
            // example, one hit in each returns 2.
            replacements += base.ReplaceChild(toReplace, child);
            replacements += GeographicLocations.ReplaceChild(toReplace, child);

            return replacements;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new System.ArgumentNullException("child");
            var removals = 0;

            removals += base.RemoveChild(child);
            // Removals are counted the same way as replacements, base first and then the
            // locations.
            removals += RemoveChildHelper(child, GeographicLocations);

            return removals;
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;
            WatchProperty(BoundingBox, "BoundingBox");
            WatchProperty(Description, "Description");
            PropagateChildChanges(CountryCodes, "CountryCodes");
            PropagateChildChanges(GeographicLocations, "GeographicLocations");
            base.WatchProperties();
        }

        #endregion
    }
}
