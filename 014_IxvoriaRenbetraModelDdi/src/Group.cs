/*
 * Models a group of studies. It holds study units, nested groups and hidden related-type
 * annotations, plus six relationship settings that describe how the grouped data sets,
 * instruments, languages, panels, geographies and time points relate. GetChildren, AddChild,
 * ReplaceChild and RemoveChild first let StudyBase handle its own members and then extend the
 * result with this class's collections, so counts from the base and from here add together.
 * ChildTypesAccepted extends the base list in the same way. WatchProperties wires change tracking
 * by hooking the two child collections and the annotations before deferring to the base.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Document, information of a study unit which is used to group a set of physical data products along with associated information
    /// about the properties of these data products
    /// </summary>
    public class Group : StudyBase
    {
        /// <summary>
        /// Created once and never reassigned. StudyUnits exposes this same instance, so callers
        /// change its contents rather than replacing the collection.
        /// </summary>
        private ObservableCollection<StudyUnit> StudyUnitsField = new ObservableCollection<StudyUnit>();

        /// <summary>
        /// Holds both Group and SubGroup instances, because AddChild routes either item type into
        /// this one collection.
        /// </summary>
        private ObservableCollection<Group> subGroupsField = new ObservableCollection<Group>();

        /// <summary>
        /// Not listed by GetChildren. WatchProperties hooks it with PropagateChildChanges rather
        /// than WatchCollection, unlike the two child collections.
        /// </summary>
        private ObservableCollection<RelatedItemAnnotation> RelatedGroupTypesField = new ObservableCollection<RelatedItemAnnotation>();

        /// <summary>
        /// GroupType property values, identifying this group's type
        /// </summary>
        public override Guid ItemType
        {
            // Returns the same type identifier for every instance, whatever the group contains.
            get
            {
                return DdiItemType.Group;
            }
        }

        [Display(GroupName = @"Basic:Studies", Order = 50)]
        public ObservableCollection<StudyUnit> StudyUnits
        {
            get { return StudyUnitsField; }
        }

        private DataSetGroupRelationship dataSetRelationshipField;

        [Display(GroupName = @"Series:Relationships", Order = 100)]
        public DataSetGroupRelationship DataSetRelationship
        {
            get
            {
                return this.dataSetRelationshipField;
            }

            set
            {
                // If the value is unchanged, the setter returns early so no PropertyChanged event
                // fires. The other five relationship setters use the same guard.
                if (this.dataSetRelationshipField == value)
                {
                    return;
                }

                this.dataSetRelationshipField = value;
                this.RaisePropertyChanged("DataSetRelationship");
            }
        }

        private InstrumentGroupRelationship instrumentRelationshipField;

        [Display(GroupName = @"Series:Relationships", Order = 101)]
        public InstrumentGroupRelationship InstrumentRelationship
        {
            get
            {
                return this.instrumentRelationshipField;
            }

            set
            {
                if (this.instrumentRelationshipField == value)
                {
                    return;
                }

                this.instrumentRelationshipField = value;
                this.RaisePropertyChanged("InstrumentRelationship");
            }
        }

        private LanguageGroupRelationship languageRelationshipField;

        [Display(GroupName = @"Series:Relationships", Order = 102)]
        public LanguageGroupRelationship LanguageRelationship
        {
            get
            {
                return this.languageRelationshipField;
            }

            set
            {
                if (this.languageRelationshipField == value)
                {
                    return;
                }

                this.languageRelationshipField = value;
                this.RaisePropertyChanged("LanguageRelationship");
            }
        }
        private PanelGroupRelationship panelRelationshipField;

        [Display(GroupName = @"Series:Relationships", Order = 103)]
        public PanelGroupRelationship PanelRelationship
        {
            get
            {
                return this.panelRelationshipField;
            }

            set
            {
                if (this.panelRelationshipField == value)
                {
                    return;
                }

                this.panelRelationshipField = value;
                this.RaisePropertyChanged("PanelRelationship");
            }
        }

        private GeographyGroupRelationship geographyRelationshipField;

        [Display(GroupName = @"Series:Relationships", Order = 104)]
        public GeographyGroupRelationship GeographyRelationship
        {
            get
            {
                return this.geographyRelationshipField;
            }

            set
            {
                // Uses object.Equals where the first four relationship setters use ==. In both
                // cases, assigning the current value again is a no-op.
                if (object.Equals(this.geographyRelationshipField, value))
                {
                    return;
                }

                this.geographyRelationshipField = value;
                this.RaisePropertyChanged("GeographyRelationship");
            }
        }

        private TimeGroupRelationship timeRelationshipField;

        [Display(GroupName = @"Series:Relationships", Order = 105)]
        public TimeGroupRelationship TimeRelationship
        {
            get
            {
                return this.timeRelationshipField;
            }

            set
            {
                if (object.Equals(this.timeRelationshipField, value))
                {
                    return;
                }

                this.timeRelationshipField = value;
                this.RaisePropertyChanged("TimeRelationship");
            }
        }

        /// <summary>
        /// Listed after StudyUnits by GetChildren. Both Group and SubGroup children end up here.
        /// </summary>
        [Display(GroupName = @"Basic:Subseries", Order = 40)]
        public ObservableCollection<Group> SubGroups
        {
            get
            {
                return subGroupsField;
            }
        }

        [UIHint(@"hidden")]
        public ObservableCollection<RelatedItemAnnotation> RelatedGroupTypes
        {
            get
            {
                return RelatedGroupTypesField;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Group()
            : base()
        {

        }

        /// <summary>
        /// Starts from whatever StudyBase reports, then appends every study unit followed by every
        /// subgroup. A group with 2 study units and 1 subgroup therefore adds 3 entries after the
        /// base ones, in that order.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection retval = base.GetChildren();

            foreach (var studyUnit in this.StudyUnits)
            {
                retval.Add(studyUnit);
            }

            foreach (var subGroup in this.SubGroups)
            {
                retval.Add(subGroup);
            }

            return retval;
        }

        /// <summary>
        /// Dispatches on ItemType, then confirms the CLR type with an as-cast. A child whose
        /// ItemType names one of the four handled types but whose cast fails is dropped and not
        /// passed on. Any other type falls through to StudyBase.AddChild.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }


            if (child.ItemType == DdiItemType.StudyUnit)
            {
                StudyUnit su = child as StudyUnit;

                if (su != null)
                {
                    this.StudyUnits.Add(su);
                }
            }
            else if (child.ItemType == DdiItemType.ResourcePackage)
            {
                ResourcePackage rp = child as ResourcePackage;

                if (rp != null)
                {
                    this.ResourcePackages.Add(rp);
                }
            }
            else if (child.ItemType == DdiItemType.Group)
            {
                Group r = child as Group;

                if (r != null)
                {
                    this.SubGroups.Add(r);
                }
            }
            else if (child.ItemType == DdiItemType.SubGroup)
            {
                // A SubGroup is stored in the same SubGroups collection as a nested Group.
                SubGroup r = child as SubGroup;

                if (r != null)
                {
                    this.SubGroups.Add(r);
                }
            }
            else
            {
                base.AddChild(child);
            }
        }

        /// <summary>
        /// The base replacement always runs. The study unit collection or the subgroup collection
        /// is searched only when the new child's ItemType matches, and each replacement adds to the
        /// returned count. For example, 0 from the base plus 1 in SubGroups returns 1.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            int count = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.StudyUnit)
            {
                count += this.StudyUnits.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.SubGroup ||
                child.ItemType == DdiItemType.Group)
            {
                count += SubGroups.ReplaceChild(toReplace, child);
            }

            return count;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) { throw new ArgumentNullException("child"); }

            // Removes the identifier from base members first. RemoveChildHelper then searches
            // study units, resource packages and subgroups together, and the result is the sum of
            // every removal.
            int count = base.RemoveChild(child);

            count += RemoveChildHelper(child, new System.Collections.IList[] { this.StudyUnits, this.ResourcePackages, this.SubGroups });

            return count;
        }

        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                // Appends the three types that AddChild routes into StudyUnits and SubGroups to
                // the list reported by the base.
                var retval = base.ChildTypesAccepted;

                retval.Add(DdiItemType.StudyUnit);
                retval.Add(DdiItemType.Group);
                retval.Add(DdiItemType.SubGroup);

                return retval;
            }
        }

        protected override void WatchProperties()
        {
            // While DisableChangeTracking is set, nothing is hooked. Otherwise this class's
            // collections are hooked before the base hooks its own members.
            if (DisableChangeTracking) { return; }

            WatchCollection(this.StudyUnits, "StudyUnits");
            WatchCollection(this.SubGroups, "SubGroups");
            this.PropagateChildChanges(this.RelatedGroupTypes, "RelatedGroupTypes");

            base.WatchProperties();
        }
    }
}
