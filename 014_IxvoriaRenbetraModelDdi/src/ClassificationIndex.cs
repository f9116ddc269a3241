/*
 * Models a classification index: release date, maintenance and contact organizations,
 * publications, language strings, corrections and coding-instruction texts, and entries that each
 * may code one classification item. The child operations cover the organizations, the publications
 * and the items coded by entries, and they use matching logic for each. Language strings and the
 * entries themselves are never reported as children. WatchProperties wires change tracking for
 * every member unless tracking is disabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Serilog;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents DDI's ClassificationIndex.
    /// </summary>
    public class ClassificationIndex : DescribableBase, IVisitable
    {
        private Date _ReleaseDate;

        private ObservableCollection<Organization> _MaintenanceUnit = new ObservableCollection<Organization>();

        /// <summary>
        /// The multilingual texts are get-only and never replaced, so watching them once in
        /// WatchProperties is enough.
        /// </summary>
        public MultilingualString Corrections { get; } = new MultilingualString();

        public MultilingualString CodingInstructions { get; } = new MultilingualString();

        private ObservableCollection<Organization> _ContactPerson = new ObservableCollection<Organization>();

        private ObservableCollection<OtherMaterial> _Publications = new ObservableCollection<OtherMaterial>();

        /// <summary>
        /// Plain language strings, not versionable items, so the child operations never touch them.
        /// </summary>
        private ObservableCollection<string> _Languages = new ObservableCollection<string>();

        private ObservableCollection<ClassificationIndexEntry> _Entries = new ObservableCollection<ClassificationIndexEntry>();

        public override Guid ItemType => DdiItemType.ClassificationIndex;

        /// <summary>
        /// Gets or sets the ReleaseDate object.
        /// </summary>
        public Date ReleaseDate
        {
            get
            {
                return _ReleaseDate;
            }

            set
            {
                if (Equals(_ReleaseDate, value))
                {
                    return;
                }

                _ReleaseDate = value;
                this.RaisePropertyChanged(nameof(ReleaseDate));
                // After notifying, the new date is handed to WatchProperty so changes inside it
                // are tracked from assignment on.
                this.WatchProperty(ReleaseDate, nameof(ReleaseDate));
            }
        }

        /// <summary>
        /// Gets or sets the MaintenanceUnit object.
        /// </summary>
        public ObservableCollection<Organization> MaintenanceUnit
        {
            get
            {
                return _MaintenanceUnit;
            }

            set
            {
                if (Equals(_MaintenanceUnit, value))
                {
                    return;
                }

                _MaintenanceUnit = value;
                RaisePropertyChanged(nameof(MaintenanceUnit));
            }
        }

        public ObservableCollection<Organization> ContactPerson
        {
            get
            {
                return _ContactPerson;
            }

            set
            {
                if (Equals(_ContactPerson, value))
                {
                    return;
                }

                _ContactPerson = value;
                RaisePropertyChanged(nameof(ContactPerson));
            }
        }

        public ObservableCollection<OtherMaterial> Publications
        {
            get
            {
                return _Publications;
            }

            set
            {
                if (Equals(_Publications, value))
                {
                    return;
                }

                _Publications = value;
                RaisePropertyChanged(nameof(Publications));
            }
        }

        public ObservableCollection<string> Languages
        {
            get
            {
                return _Languages;
            }

            set
            {
                if (Equals(_Languages, value))
                {
                    return;
                }

                _Languages = value;
                RaisePropertyChanged(nameof(Languages));
            }
        }

        public ObservableCollection<ClassificationIndexEntry> Entries
        {
            get
            {
                return _Entries;
            }

            set
            {
                if (Equals(_Entries, value))
                {
                    return;
                }

                _Entries = value;
                RaisePropertyChanged(nameof(Entries));
            }
        }

        /// <summary>
        /// Lists organizations, publications, and the classification item of each entry that has
        /// one. Example: one maintenance unit, no contact, two publications, and three entries of
        /// which one has no coded item give the base children plus 1 + 2 + 2 items.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var childCollection = base.GetChildren();

            foreach (var org in MaintenanceUnit)
                childCollection.Add(org);

            foreach (var org in ContactPerson)
                childCollection.Add(org);

            foreach (var item in Publications)
                childCollection.Add(item);

            foreach (var entry in Entries)
            {
                if (entry.CodesClassificationItem != null)
                    childCollection.Add(entry.CodesClassificationItem);
            }

            return childCollection;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            var replaceCount = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Organization)
            {
                replaceCount += MaintenanceUnit.ReplaceChild(toReplace, child);
                replaceCount += ContactPerson.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                replaceCount += Publications.ReplaceChild(toReplace, child);
            }

            // Each entry's coded item is tried through getter and setter delegates, so several
            // entries coding the same item each add to the count.
            if (child.ItemType == DdiItemType.ClassificationItem)
            {
                foreach (var entry in Entries)
                {
                    replaceCount += TryReplaceChild(() => entry.CodesClassificationItem, x => entry.CodesClassificationItem = x, toReplace, child);
                }
            }

            return replaceCount;
        }

        /// <summary>
        /// Removes matching organizations and publications through RemoveChildHelper, then nulls
        /// the coded item of each entry whose item has the given composite id; the entries
        /// themselves stay in Entries.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int removeCount = base.RemoveChild(child);

            removeCount += RemoveChildHelper(child, MaintenanceUnit, ContactPerson, Publications);

            foreach (var entry in Entries)
            {
                if (entry.CodesClassificationItem != null && entry.CodesClassificationItem.CompositeId == child)
                {
                    entry.CodesClassificationItem = null;
                    removeCount++;
                }
            }

            return removeCount;
        }

        /// <summary>
        /// Returns at once when tracking is disabled, skipping the base wiring as well; otherwise
        /// every member is registered before base.WatchProperties runs last.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(ReleaseDate, nameof(ReleaseDate));
            WatchCollection(MaintenanceUnit, nameof(MaintenanceUnit));
            WatchCollection(ContactPerson, nameof(ContactPerson));
            WatchCollection(Publications, nameof(Publications));
            // Languages and Entries use PropagateChildChanges, while the organization and
            // publication lists use WatchCollection.
            PropagateChildChanges(Languages, nameof(Languages));
            WatchProperty(Corrections, nameof(Corrections));
            WatchProperty(CodingInstructions, nameof(CodingInstructions));
            PropagateChildChanges(Entries, nameof(Entries));


            base.WatchProperties();
        }
    }
}
