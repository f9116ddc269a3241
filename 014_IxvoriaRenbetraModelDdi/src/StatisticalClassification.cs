/*
 * Models a statistical classification as a change-notifying item that holds multilingual texts,
 * release and termination dates, flags, organizations, publications, per-level contexts, index
 * entries and links to other classifications. GetChildren, ReplaceChild and RemoveChild walk the
 * same set of references, so one referenced item can be listed, swapped or dropped wherever it
 * appears. ReplaceChild and RemoveChild return the number of references they changed. Setters
 * return early when the value is unchanged and otherwise raise a change notification, and
 * WatchProperties registers the fields for change tracking unless tracking is disabled.
 * LevelContext pairs a level number with an optional ClassificationLevel and its
 * ClassificationItems.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class StatisticalClassification : DescribableBase, IVisitable
    {
        #region Properties
        /// <summary>
        /// Read-only reference: callers edit the MultilingualString in place rather than replacing
        /// it, so WatchProperties can register it once.
        /// </summary>
        public MultilingualString LegalBase { get; } = new MultilingualString();

        private Date releaseDate;
        public Date ReleaseDate
        {
            get
            {
                return releaseDate;
            }
            set
            {
                // object.Equals handles null on either side, so assigning null twice, or an equal
                // Date, raises nothing.
                if (object.Equals(releaseDate, value))
                {
                    return;
                }
                releaseDate = value;
                RaisePropertyChanged("ReleaseDate");
                // The new Date is passed to WatchProperty here as well as in WatchProperties, so a
                // value assigned after setup is also registered. The getter is read after the
                // field is assigned, so it yields the new value.
                WatchProperty(ReleaseDate, "ReleaseDate");
            }
        }

        private Date terminationDate;
        public Date TerminationDate
        {
            get
            {
                return terminationDate;
            }
            set
            {
                if (object.Equals(terminationDate, value))
                {
                    return;
                }
                terminationDate = value;
                RaisePropertyChanged("TerminationDate");
                WatchProperty(TerminationDate, "TerminationDate");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<OtherMaterial> Publications { get; } = 
            new System.Collections.ObjectModel.ObservableCollection<OtherMaterial>();

        public MultilingualString Copyright { get; } = new MultilingualString();


        /// <summary>
        /// Each context holds one level and its items. GetChildren, ReplaceChild and RemoveChild
        /// look inside each context instead of treating the context itself as a child.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LevelContext> LevelContexts { get; } =
            new System.Collections.ObjectModel.ObservableCollection<LevelContext>();

        public System.Collections.ObjectModel.ObservableCollection<ClassificationIndex> Index { get; } =
            new System.Collections.ObjectModel.ObservableCollection<ClassificationIndex>();

        public MultilingualString ChangesFromPreceding { get; } = new MultilingualString();
        public MultilingualString PermissibleUpdates { get; } = new MultilingualString();
        public MultilingualString Updates { get; } = new MultilingualString();

        private bool isCurrent;
        public bool IsCurrent
        {
            get
            {
                return isCurrent;
            }
            set
            {
                if (isCurrent == value)
                {
                    return;
                }
                isCurrent = value;
                RaisePropertyChanged("IsCurrent");
            }
        }

        /// <summary>
        /// Unlike the read-only collections above, this one can be swapped whole through the
        /// setter. The comparison is by reference, so assigning a different collection with the
        /// same contents still raises MaintenanceUnit.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Organization> maintenanceUnit =
            new System.Collections.ObjectModel.ObservableCollection<Organization>();
        public System.Collections.ObjectModel.ObservableCollection<Organization> MaintenanceUnit
        {
            get
            {
                return maintenanceUnit;
            }
            set
            {
                if (object.Equals(maintenanceUnit, value))
                {
                    return;
                }
                maintenanceUnit = value;
                RaisePropertyChanged("MaintenanceUnit");
            }
        }


        private System.Collections.ObjectModel.ObservableCollection<Organization> contactPerson =
            new System.Collections.ObjectModel.ObservableCollection<Organization>();
        public System.Collections.ObjectModel.ObservableCollection<Organization> ContactPerson
        {
            get
            {
                return contactPerson;
            }
            set
            {
                if (object.Equals(contactPerson, value))
                {
                    return;
                }
                contactPerson = value;
                RaisePropertyChanged("ContactPerson");
            }
        }

        private bool isDisseminationAllowed;
        public bool IsDisseminationAllowed
        {
            get
            {
                return isDisseminationAllowed;
            }
            set
            {
                if (isDisseminationAllowed == value)
                {
                    return;
                }
                isDisseminationAllowed = value;
                RaisePropertyChanged("IsDisseminationAllowed");
            }
        }

        private bool isVersion;
        public bool IsVersion
        {
            get
            {
                return isVersion;
            }
            set
            {
                if (isVersion == value)
                {
                    return;
                }
                isVersion = value;
                RaisePropertyChanged("IsVersion");
            }
        }

        private bool isUpdate;
        public bool IsUpdate
        {
            get
            {
                return isUpdate;
            }
            set
            {
                if (isUpdate == value)
                {
                    return;
                }
                isUpdate = value;
                RaisePropertyChanged("IsUpdate");
            }
        }

        private bool isFloating;
        public bool IsFloating
        {
            get
            {
                return isFloating;
            }
            set
            {
                if (isFloating == value)
                {
                    return;
                }
                isFloating = value;
                RaisePropertyChanged("IsFloating");
            }
        }

        /// <summary>
        /// Predecessor, Successor and DerivedFrom are single optional links to other
        /// classifications. GetChildren, ReplaceChild and RemoveChild each treat null as no link.
        /// </summary>
        private StatisticalClassification predecessor;
        public StatisticalClassification Predecessor
        {
            get
            {
                return predecessor;
            }
            set
            {
                if (object.Equals(predecessor, value))
                {
                    return;
                }
                predecessor = value;
                RaisePropertyChanged("Predecessor");
            }
        }

        private StatisticalClassification successor;
        public StatisticalClassification Successor
        {
            get
            {
                return successor;
            }
            set
            {
                if (object.Equals(successor, value))
                {
                    return;
                }
                successor = value;
                RaisePropertyChanged("Successor");
            }
        }

        private StatisticalClassification derivedFrom;
        public StatisticalClassification DerivedFrom
        {
            get
            {
                return derivedFrom;
            }
            set
            {
                if (object.Equals(derivedFrom, value))
                {
                    return;
                }
                derivedFrom = value;
                RaisePropertyChanged("DerivedFrom");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<StatisticalClassification> VariantsOf { get; } =
            new System.Collections.ObjectModel.ObservableCollection<StatisticalClassification>();


        private bool updatesAllowed;
        public bool UpdatesAllowed
        {
            get
            {
                return updatesAllowed;
            }
            set
            {
                if (updatesAllowed == value)
                {
                    return;
                }
                updatesAllowed = value;
                RaisePropertyChanged("UpdatesAllowed");
            }
        }

        /// <summary>
        /// Compatibility view over the first element of VariantsOf. The getter returns null when
        /// the list is empty and ignores any later elements.
        /// </summary>
        [Obsolete("Use VariantsOf instead.")]
        public StatisticalClassification VariantOf
        {
            get
            {
                if (VariantsOf.Count == 0)
                {
                    return null;
                }
                return VariantsOf[0];
            }
            set
            {
                // Compares against the getter, meaning the current first variant. Assigning the
                // existing first variant therefore changes nothing and raises nothing.
                if (object.Equals(VariantOf, value))
                {
                    return;
                }
                // Worked example with VariantsOf [A, B]: setting C gives [C, B], setting null
                // gives [], and setting A on an empty list gives [A]. Only VariantOf is raised,
                // not VariantsOf.
                if (value == null)
                {
                    this.VariantsOf.Clear();
                }
                else if (this.VariantsOf.Count == 0)
                {
                    this.VariantsOf.Add(value);
                }
                else
                {
                    this.VariantsOf[0] = value;
                }
                this.RaisePropertyChanged("VariantOf");
            }
        }
        public MultilingualString VariantChangesFromBase { get; } = new MultilingualString();
        public MultilingualString VariantPurpose { get; } = new MultilingualString();
        #endregion


        /// <summary>
        /// Starts from the base children and appends in a fixed order: organizations, publications,
        /// each context's level then its items, index entries, the three single links, and
        /// variants.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var items = base.GetChildren();

            // Elements of these collections are added without a null check. Null levels, null
            // items and unset links are skipped below.
            foreach (var item in MaintenanceUnit)
            {
                items.Add(item);
            }
            foreach (var item in ContactPerson)
            {
                items.Add(item);
            }
            foreach (var item in Publications)
            {
                items.Add(item);
            }
            foreach (var item in LevelContexts)
            {
                // A context with no level still contributes its non-null items.
                if (item.Level != null)
                {
                    items.Add(item.Level);
                }
                foreach (var level in item.Items)
                {
                    if (level != null)
                    {
                        items.Add(level);
                    }
                }
            }
            foreach (var item in this.Index)
            {
                items.Add(item);
            }
            if (this.Predecessor != null)
            {
                items.Add(this.Predecessor);
            }
            if (this.Successor != null)
            {
                items.Add(this.Successor);
            }
            if (this.DerivedFrom != null)
            {
                items.Add(this.DerivedFrom);
            }
            foreach (var item in this.VariantsOf)
            {
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Each reference matching toReplace is swapped for child, and the per-place counts are
        /// summed. For example, a classification that is both Predecessor and a variant adds one
        /// for each place, plus whatever the base reports.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // Every dispatch below reads child.ItemType, so a null child is rejected before any
            // reference is changed.
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            int count = base.ReplaceChild(toReplace, child);
            // The ItemType checks confine each collection to items of its own kind.
            // MaintenanceUnit and ContactPerson both hold Organizations, so one organization can
            // be replaced in both.
            if (child.ItemType == DdiItemType.Organization)
            {
                count += MaintenanceUnit.ReplaceChild(toReplace, child);
                count += ContactPerson.ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                count += Publications.ReplaceChild(toReplace, child);
            }
            // Level contexts are visited for every child type, not only levels. The getter and
            // setter lambdas let TryReplaceChild read and write each context's Level property, and
            // the items collection is checked as well.
            foreach (var level in LevelContexts)
            {
                count += TryReplaceChild<ClassificationLevel>(() =>
                {
                    return level.Level;
                }, (x) =>
                {
                    level.Level = x;
                }, toReplace, child);
                count += level.Items.ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.ClassificationIndex)
            {
                count += Index.ReplaceChild(toReplace, child);
            }
            // The three single links and the variants list are all StatisticalClassifications, so
            // one replacement of that type checks all four places.
            if (child.ItemType == DdiItemType.StatisticalClassification)
            {
                count += TryReplaceChild<StatisticalClassification>(
                    () =>
                    {
                        return Predecessor;
                    }, (x) =>
                    {
                        Predecessor = x;
                    }, toReplace, child);
                count += TryReplaceChild<StatisticalClassification>(
                    () =>
                    {
                        return Successor;
                    }, (x) =>
                    {
                        Successor = x;
                    }, toReplace, child);
                count += TryReplaceChild<StatisticalClassification>(
                    () =>
                    {
                        return DerivedFrom;
                    }, (x) =>
                    {
                        DerivedFrom = x;
                    }, toReplace, child);
                count += VariantsOf.ReplaceChild(toReplace, child);
            }
            return count;
        }

        /// <summary>
        /// Removes every reference whose CompositeId equals child and counts them. Single links are
        /// set to null, and collection entries are removed through RemoveChildHelper.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // The base count comes first, and each place adds to it. A result of zero means
            // nothing referenced the identifier.
            int count = base.RemoveChild(child);

            // MaintenanceUnit, ContactPerson, Publications and Index are passed in one call, and
            // its return value counts matches across all four.
            count += RemoveChildHelper(child, MaintenanceUnit, ContactPerson, Publications,
                Index);
            foreach (var levelContext in LevelContexts)
            {
                // Removing a level nulls the context's Level but keeps the context and its items.
                if (levelContext.Level != null && levelContext.Level.CompositeId == child)
                {
                    levelContext.Level = null;
                    ++count;
                }
                count += RemoveChildHelper(child, levelContext.Items);
            }
            // A link is compared by CompositeId only when it is set. Each cleared link adds
            // exactly one to the count.
            if (Predecessor != null && Predecessor.CompositeId == child)
            {
                Predecessor = null;
                ++count;
            }
            if (Successor != null && Successor.CompositeId == child)
            {
                Successor = null;
                ++count;
            }
            if (DerivedFrom != null && DerivedFrom.CompositeId == child)
            {
                DerivedFrom = null;
                ++count;
            }
            count += RemoveChildHelper(child, VariantsOf);
            return count;
        }

        public override void AddChild(IVersionable child)
        {

        }

        /// <summary>
        /// Returns at once while change tracking is disabled, so nothing here or in the base is
        /// registered.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
            {
                return;
            }
            // ReleaseDate and TerminationDate are registered here with their current values, and
            // their setters register any later value.
            WatchProperty(ReleaseDate, "ReleaseDate");
            WatchProperty(TerminationDate, "TerminationDate");

            WatchCollection(MaintenanceUnit, "MaintenanceUnit");
            WatchCollection(ContactPerson, "ContactPerson");

            WatchProperty(LegalBase, "LegalBase");
            WatchCollection(Publications, "Publications");

            WatchProperty(Copyright, "Copyright");

            // LevelContexts goes through PropagateChildChanges rather than WatchCollection. Each
            // LevelContext registers its own Items in its WatchProperties.
            PropagateChildChanges(LevelContexts, "LevelContexts");

            WatchCollection(Index, "Index");

            WatchProperty(ChangesFromPreceding, "ChangesFromPreceding");
            WatchProperty(PermissibleUpdates, "PermissibleUpdates");
            WatchProperty(Updates, "Updates");

            WatchCollection(VariantsOf, "VariantsOf");

            WatchProperty(VariantChangesFromBase, "VariantChangesFromBase");
            WatchProperty(VariantPurpose, "VariantPurpose");

            // Base registration runs after this class's fields.
            base.WatchProperties();
        }
        public StatisticalClassification()
        {

        }
        /// <summary>
        /// ReplaceChild compares a child's ItemType with this value when deciding whether the child
        /// may take a Predecessor, Successor, DerivedFrom or variant place.
        /// </summary>
        public override Guid ItemType
        {
            get { return DdiItemType.StatisticalClassification; }
        }
    }

    /// <summary>
    /// One level of a classification: a number, an optional ClassificationLevel and the
    /// ClassificationItems at that level. StatisticalClassification reaches into Level and Items
    /// when it walks, replaces or removes children.
    /// </summary>
    public class LevelContext : Model.NotificationObject
    {
        public LevelContext()
        {
        }

        private int levelNumber;
        public int LevelNumber
        {
            get { return levelNumber; }
            set
            {
                if (levelNumber == value) { return; }
                levelNumber = value;
                // DisplayLabel is derived from LevelNumber and has no setter, so its notification
                // is raised by hand here. For example, changing the number from 2 to 3 makes
                // DisplayLabel read "3".
                base.RaisePropertyChanged("DisplayLabel");
                base.RaisePropertyChanged("LevelNumber");
            }
        }

        private ClassificationLevel level;
        public ClassificationLevel Level
        {
            get { return level; }
            // Set to null by StatisticalClassification.RemoveChild when the referenced level is
            // removed, and through TryReplaceChild's setter when it is replaced.
            set
            {
                if (object.Equals(level, value))
                {
                    return;
                }
                level = value;
                RaisePropertyChanged("Level");
            }
        }
        
        private System.Collections.ObjectModel.ObservableCollection<ClassificationItem> items = new System.Collections.ObjectModel.ObservableCollection<ClassificationItem>();
        public System.Collections.ObjectModel.ObservableCollection<ClassificationItem> Items
        {
            get { return items; }
            // Swapping the collection raises Items. WatchProperties registers whichever collection
            // Items holds when it runs.
            set
            {
                if (object.Equals(items, value))
                {
                    return;
                }
                items = value;
                RaisePropertyChanged("Items");
            }
        }

        public string DisplayLabel { get { return LevelNumber.ToString(); } }
        protected override void WatchProperties()
        {
            // Reads the tracking flag through VersionableBase, and returns early before watching
            // Items or calling the base.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }
            WatchCollection(Items, "Items");
            base.WatchProperties();
        }
    }
}
