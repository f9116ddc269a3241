/*
 * Models a correspondence table between statistical classifications as a change-notifying
 * describable item. It holds owner, maintenance and contact organizations, publications, one
 * source classification, a list of target classifications, source and target levels, a
 * relationship mapping code value, a floating-map date, and a list of item-to-item maps.
 * GetChildren, ReplaceChild and RemoveChild walk the same set of slots, so repository operations
 * reach collection members, single references and the classification items held inside each
 * ClassificationMap. Each setter ignores an equal value, then raises change notification.
 * WatchProperties wires change tracking for the collections, the floating-map date and the map
 * entries unless tracking is disabled.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Serilog;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents DDI's ClassificationCorrespondenceTable.
    /// </summary>
    public class ClassificationCorrespondenceTable : DescribableBase, IVisitable
    {
        /// <summary>
        /// Each collection field starts as an empty instance, so GetChildren, ReplaceChild and
        /// RemoveChild can iterate it without a null check; the public setters can later swap in a
        /// different instance.
        /// </summary>
        private ObservableCollection<Organization> _Owners = new ObservableCollection<Organization>();

        private ObservableCollection<Organization> _MaintenanceUnits = new ObservableCollection<Organization>();

        private ObservableCollection<Organization> _ContactPeople = new ObservableCollection<Organization>();

        private ObservableCollection<OtherMaterial> _Publications = new ObservableCollection<OtherMaterial>();

        private StatisticalClassification _SourceClassification;

        /// <summary>
        /// One source classification but a collection of targets: a single table maps one
        /// classification onto any number of others.
        /// </summary>
        private ObservableCollection<StatisticalClassification> _TargetClassification = new ObservableCollection<StatisticalClassification>();

        private ClassificationLevel _SourceLevel;

        private ClassificationLevel _TargetLevel;

        /// <summary>
        /// Written only through RelationshipMapping, whose setter also passes the new value to
        /// WatchProperty.
        /// </summary>
        private Ixvoria.Renbetra.Model.CodeValue RelationshipMappingField;

        private Date _FloatingMap;

        private ObservableCollection<ClassificationMap> _Maps = new ObservableCollection<ClassificationMap>();

        /// <summary>
        /// Identifies this item as a correspondence table; ReplaceChild methods in this model
        /// compare a child's ItemType against such values to choose which slots to update.
        /// </summary>
        public override Guid ItemType => DdiItemType.ClassificationCorrespondenceTable;

        public ObservableCollection<Organization> Owners
        {
            get
            {
                return _Owners;
            }

            set
            {
                // The static Equals treats two nulls as equal and otherwise defers to the
                // instance's Equals, so assigning the same collection instance again raises no
                // notification.
                if (Equals(_Owners, value))
                {
                    return;
                }

                _Owners = value;
                RaisePropertyChanged(nameof(Owners));
            }
        }

        public ObservableCollection<Organization> MaintenanceUnits
        {
            get
            {
                return _MaintenanceUnits;
            }

            set
            {
                if (Equals(_MaintenanceUnits, value))
                {
                    return;
                }

                _MaintenanceUnits = value;
                RaisePropertyChanged(nameof(MaintenanceUnits));
            }
        }

        public ObservableCollection<Organization> ContactPeople
        {
            get
            {
                return _ContactPeople;
            }

            set
            {
                if (Equals(_ContactPeople, value))
                {
                    return;
                }

                _ContactPeople = value;
                RaisePropertyChanged(nameof(ContactPeople));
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

        public StatisticalClassification SourceClassification
        {
            get
            {
                return _SourceClassification;
            }

            set
            {
                if (Equals(_SourceClassification, value))
                {
                    return;
                }

                _SourceClassification = value;
                RaisePropertyChanged(nameof(SourceClassification));
            }
        }

        /// <summary>
        /// Gets or sets the TargetClassification object.
        /// </summary>
        public ObservableCollection<StatisticalClassification> TargetClassification
        {
            get
            {
                return _TargetClassification;
            }

            set
            {
                if (Equals(_TargetClassification, value))
                {
                    return;
                }

                _TargetClassification = value;
                RaisePropertyChanged(nameof(TargetClassification));
            }
        }

        public ClassificationLevel SourceLevel
        {
            get
            {
                return _SourceLevel;
            }

            set
            {
                if (Equals(_SourceLevel, value))
                {
                    return;
                }

                _SourceLevel = value;
                RaisePropertyChanged(nameof(SourceLevel));
            }
        }

        public ClassificationLevel TargetLevel
        {
            get
            {
                return _TargetLevel;
            }

            set
            {
                if (Equals(_TargetLevel, value))
                {
                    return;
                }

                _TargetLevel = value;
                RaisePropertyChanged(nameof(TargetLevel));
            }
        }

        /// <summary>
        /// Gets or sets the RelationshipMapping object.
        /// </summary>
        public Ixvoria.Renbetra.Model.CodeValue RelationshipMapping
        {
            get
            {
                return RelationshipMappingField;
            }

            set
            {
                if (Equals(RelationshipMappingField, value))
                {
                    return;
                }

                RelationshipMappingField = value;
                RaisePropertyChanged(nameof(RelationshipMapping));
                // Notification is raised first, then the new code value is handed to WatchProperty
                // under this property's name; this happens on every effective change, not only in
                // WatchProperties.
                WatchProperty(RelationshipMapping, nameof(RelationshipMapping));
            }
        }

        /// <summary>
        /// Gets or sets the FloatingMap object.
        /// </summary>
        public Date FloatingMap
        {
            get
            {
                return _FloatingMap;
            }

            set
            {
                if (Equals(_FloatingMap, value))
                {
                    return;
                }

                _FloatingMap = value;
                RaisePropertyChanged(nameof(FloatingMap));
                // Same order as RelationshipMapping: notify, then register the new date with
                // WatchProperty so it is tracked from the moment it is assigned.
                WatchProperty(FloatingMap, nameof(FloatingMap));
            }
        }

        public ObservableCollection<ClassificationMap> Maps
        {
            get
            {
                return _Maps;
            }

            set
            {
                if (Equals(_Maps, value))
                {
                    return;
                }

                _Maps = value;
                RaisePropertyChanged(nameof(Maps));
            }
        }

        /// <summary>
        /// Builds on the base list: collections are merged in whole, single references are added
        /// only when non-null, and maps add the items they point to. Example: two owners, a source
        /// classification, no levels, and one map whose TargetItem is null give the base children
        /// plus 2 organizations, 1 classification and 1 classification item.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var collection = base.GetChildren();

            collection.Merge(Owners);
            collection.Merge(MaintenanceUnits);
            collection.Merge(ContactPeople);
            collection.Merge(Publications);

            if (SourceClassification != null)
                collection.Add(SourceClassification);

            collection.Merge(TargetClassification);

            if (SourceLevel != null)
                collection.Add(SourceLevel);

            if (TargetLevel != null)
                collection.Add(TargetLevel);

            // The ClassificationMap objects are not children themselves; only their non-null
            // source and target items are listed.
            foreach (var classificationMap in Maps)
            {
                if (classificationMap.SourceItem != null)
                    collection.Add(classificationMap.SourceItem);
                if (classificationMap.TargetItem != null)
                    collection.Add(classificationMap.TargetItem);
            }

            return collection;
        }

        /// <summary>
        /// Returns how many slots now hold child, adding the base count to each matching slot here.
        /// The child's ItemType limits the slots checked, so an Organization can land in owners,
        /// maintenance units or contact people but never in publications. A null child throws
        /// before anything changes.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int replaceCount = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Organization)
            {
                replaceCount += Owners.ReplaceChild(toReplace, child);
                replaceCount += MaintenanceUnits.ReplaceChild(toReplace, child);
                replaceCount += ContactPeople.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                replaceCount += Publications.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.StatisticalClassification)
            {
                // The source classification is a single reference, so it is replaced through
                // getter and setter delegates; going through the property setter raises change
                // notification.
                replaceCount += TryReplaceChild(() => SourceClassification, x => SourceClassification = x, toReplace, child);
                replaceCount += TargetClassification.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.ClassificationLevel)
            {
                replaceCount += TryReplaceChild(() => SourceLevel, x => SourceLevel = x, toReplace, child);
                replaceCount += TryReplaceChild(() => TargetLevel, x => TargetLevel = x, toReplace, child);
            }

            // Every map is visited, and only a ClassificationItem child is tried against its two
            // sides; an item used as both source and target of one map adds 2 to the count.
            foreach (ClassificationMap map in Maps)
            {
                if (child.ItemType == DdiItemType.ClassificationItem)
                {
                    replaceCount += TryReplaceChild(() => map.SourceItem, x => map.SourceItem = x, toReplace, child);
                    replaceCount += TryReplaceChild(() => map.TargetItem, x => map.TargetItem = x, toReplace, child);
                }
            }


            return replaceCount;
        }

        /// <summary>
        /// Clears every slot whose item carries the given composite id and returns how many were
        /// cleared; list members are removed by RemoveChildHelper, single references are set to
        /// null. Unlike ReplaceChild, no type filter applies. Example: a level used as both
        /// SourceLevel and TargetLevel is cleared from both, adding 2.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int removeCount = base.RemoveChild(child);

            removeCount += RemoveChildHelper(child, Owners, MaintenanceUnits, ContactPeople, Publications, TargetClassification);

            if (SourceClassification != null && SourceClassification.CompositeId == child)
            {
                SourceClassification = null;
                removeCount++;
            }

            if (SourceLevel != null && SourceLevel.CompositeId == child)
            {
                SourceLevel = null;
                removeCount++;
            }

            if (TargetLevel != null && TargetLevel.CompositeId == child)
            {
                TargetLevel = null;
                removeCount++;
            }

            // Maps whose items are cleared stay in Maps; only their SourceItem or TargetItem
            // becomes null.
            foreach (ClassificationMap map in Maps)
            {
                if (map.SourceItem != null && map.SourceItem.CompositeId == child)
                {
                    map.SourceItem = null;
                    removeCount++;
                }
                if (map.TargetItem != null && map.TargetItem.CompositeId == child)
                {
                    map.TargetItem = null;
                    removeCount++;
                }
            }

            return removeCount;
        }

        /// <summary>
        /// With tracking disabled this returns at once, skipping the base wiring too. Otherwise the
        /// collections are watched by name, the floating-map date is watched, and the maps are
        /// registered before the base class adds its own tracking last.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchCollection(Owners, nameof(Owners));
            WatchCollection(MaintenanceUnits, nameof(MaintenanceUnits));
            WatchCollection(ContactPeople, nameof(ContactPeople));
            WatchCollection(Publications, nameof(Publications));
            WatchCollection(TargetClassification, nameof(TargetClassification));
            WatchProperty(FloatingMap, nameof(FloatingMap));
            // Maps goes to PropagateChildChanges rather than WatchCollection, as
            // ClassificationIndex does for its entries; both hold NotificationObject values rather
            // than versionable items.
            PropagateChildChanges(Maps, nameof(Maps));

            base.WatchProperties();
        }
    }
}
