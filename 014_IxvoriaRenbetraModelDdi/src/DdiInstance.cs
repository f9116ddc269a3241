/*
 * Serves as the top container of a document, holding groups, resource packages and study units,
 * and takes its title, description and display label from a Dublin Core metadata object. Child
 * handling is split by kind: AddChild routes by runtime type and ReplaceChild by ItemType.
 * GetChildren and RemoveChild walk every collection plus the Dublin Core metadata and combine the
 * results with those of the base class. GetDefaultResourcePackage makes sure a package exists by
 * creating one on demand, and WatchProperties registers the collections and text members unless
 * change tracking is disabled.
 */
using System;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Container for many DDI sub elements
    /// </summary>
    public class DdiInstance : VersionableBase, IVisitable, IDescribable, IDublinCoreDescribable
    {
        public override Guid ItemType { get { return DdiItemType.DdiInstance; } }
        /// <summary>
        /// The three collections start empty and can be swapped whole; each setter skips assigning
        /// the same collection and raises a notification otherwise.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Group> groupsField = new System.Collections.ObjectModel.ObservableCollection<Group>();
        public System.Collections.ObjectModel.ObservableCollection<Group> Groups
        {
            get
            {
                return this.groupsField;
            }
            set
            {
                if (Equals(this.groupsField, value)) { return; }
                this.groupsField = value;
                this.RaisePropertyChanged("Groups");
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<ResourcePackage> resourcePackagesField = new System.Collections.ObjectModel.ObservableCollection<ResourcePackage>();
        public System.Collections.ObjectModel.ObservableCollection<ResourcePackage> ResourcePackages
        {
            get
            {
                return this.resourcePackagesField;
            }
            set
            {
                if (Equals(this.resourcePackagesField, value)) { return; }
                this.resourcePackagesField = value;
                this.RaisePropertyChanged("ResourcePackages");
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<StudyUnit> studyUnitsField = new System.Collections.ObjectModel.ObservableCollection<StudyUnit>();
        public System.Collections.ObjectModel.ObservableCollection<StudyUnit> StudyUnits
        {
            get
            {
                return this.studyUnitsField;
            }
            set
            {
                if (Equals(this.studyUnitsField, value)) { return; }
                this.studyUnitsField = value;
                this.RaisePropertyChanged("StudyUnits");
            }
        }

        private Ixvoria.Renbetra.Model.DublinCore dublinCoreMetadataField = new Ixvoria.Renbetra.Model.DublinCore();
        public Ixvoria.Renbetra.Model.DublinCore DublinCoreMetadata
        {
            get
            {
                return this.dublinCoreMetadataField;
            }
            set
            {
                if (Equals(this.dublinCoreMetadataField, value)) { return; }
                this.dublinCoreMetadataField = value;

                // DisplayLabel, Description and ItemName all read through DublinCoreMetadata, so
                // their notifications are raised together with its own when it is replaced.
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Description");
                RaisePropertyChanged("ItemName");
                RaisePropertyChanged("DublinCoreMetadata");
            }
        }

        [Ixvoria.Renbetra.Model.NoDiffAttribute()]
        public override string DisplayLabel
        {
            get
            {
                // Reads the title's Best text each time, so replacing DublinCoreMetadata changes
                // the label at once.
                return DublinCoreMetadata.Title.Best;
            }
        }

        public DdiInstance()
        {

        }
        public override ChildItemCollection GetChildren()
        {
            var collection = base.GetChildren();

            foreach (var group in Groups)
                collection.Add(group);

            foreach (var resourcePackage in ResourcePackages)
                collection.Add(resourcePackage);

            foreach (var studyUnit in StudyUnits)
                collection.Add(studyUnit);

            // After the three collections, the Dublin Core metadata supplies its own children,
            // with this instance passed in.
            foreach (var child in DublinCoreMetadata.GetChildren(this))
                collection.Add(child);

            return collection;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int count = base.ReplaceChild(toReplace, child);

            // Each check compares the child's ItemType, so a child that matches none of them adds
            // nothing beyond what the base call counted; organizations and individuals are handled
            // by the Dublin Core metadata.
            if (child.ItemType == DdiItemType.Group)
                count += Groups.ReplaceChild(toReplace, child as Group);
            if (child.ItemType == DdiItemType.ResourcePackage)
                count += ResourcePackages.ReplaceChild(toReplace, child as ResourcePackage);
            if (child.ItemType == DdiItemType.StudyUnit)
                count += StudyUnits.ReplaceChild(toReplace, child as StudyUnit);
            if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
                count += DublinCoreMetadata.ReplaceChild(toReplace, child);
            return count;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            // The result is the sum of the removals done by the base class, across the three
            // collections and in the Dublin Core metadata.
            return base.RemoveChild(child)
             + IdentifiableBase.RemoveChildHelper(child, Groups, ResourcePackages, StudyUnits)
             + DublinCoreMetadata.RemoveChild(child);
        }

        public override void AddChild(IVersionable child)
        {
            // Children of any other type are ignored without error; the three handled types are
            // the ones listed in ChildTypesAccepted.
            if (child is StudyUnit)
                StudyUnits.Add(child as StudyUnit);
            else if (child is Group)
                Groups.Add(child as Group);
            else if (child is ResourcePackage)
                ResourcePackages.Add(child as ResourcePackage);
        }

        public override System.Collections.ObjectModel.Collection<Guid> ChildTypesAccepted
        {
            // A new collection is built on each read, so changing the returned one does not affect
            // later reads.
            get { return new Collection<Guid>() { DdiItemType.StudyUnit, DdiItemType.Group, DdiItemType.ResourcePackage }; }
        }

        /// <summary>
        /// Label is stored here, unlike Description and ItemName, which are views onto
        /// DublinCoreMetadata.
        /// </summary>
        private MultilingualString label = new MultilingualString();
    
        [Ixvoria.Renbetra.Model.NoDiffAttribute()]
        public MultilingualString Label { get { return label; } }

        [Ixvoria.Renbetra.Model.NoDiffAttribute()]
        public MultilingualString Description { get { return DublinCoreMetadata.Description; } }

        [Ixvoria.Renbetra.Model.NoDiffAttribute()]
        public MultilingualString ItemName { get { return DublinCoreMetadata.Title; } }

        /// <summary>
        /// There should always be a default resource package.
        /// </summary>
        public ResourcePackage GetDefaultResourcePackage()
        {
            ResourcePackage package = null;

            // The first package counts as the default; on an empty list a new package is created
            // and added, so the call changes ResourcePackages and later calls return that same
            // package.
            if (ResourcePackages.Count > 0)
            {
                package = ResourcePackages[0];
            }
            else
            {
                package = new ResourcePackage();
                ResourcePackages.Add(package);
            }

            return package;
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }
            WatchCollection(Groups, "Groups");
            WatchCollection(ResourcePackages, "ResourcePackages");
            WatchCollection(StudyUnits, "StudyUnits");
            // Description and ItemName are taken from DublinCoreMetadata as it is at this moment,
            // so the objects it held then are the ones watched.
            WatchProperty(DublinCoreMetadata, "DublinCoreMetadata");
            WatchProperty(this.Label, "Label");
            WatchProperty(this.Description, "Description");
            WatchProperty(this.ItemName, "ItemName");
            
            base.WatchProperties();
        }
    }
}
