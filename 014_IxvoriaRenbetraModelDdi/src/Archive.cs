/*
 * Models an archive item and its holdings: lifecycle events, software, holding information blocks
 * and organization schemes. Archive's GetChildren, ReplaceChild and RemoveChild extend the
 * DescribableBase versions. They add organization schemes as direct children and delegate into
 * each HoldingInformation and lifecycle event. HoldingInformation in turn walks its organization
 * agent, access entries, funding, quality statements and coverage, and every level adds its count
 * to the total it returns. AccessPermission holds a multilingual statement, a required flag, a
 * form number and a link, each raising change notifications.
 */
using System;
using System.Collections.ObjectModel;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class Archive : DescribableBase, IVisitable
    {
        public override Guid ItemType { get { return DdiItemType.Archive; } }

        public ObservableCollection<LifecycleEvent> LifecycleEvents { get; } = new ObservableCollection<LifecycleEvent>();

        private ObservableCollection<Software> software = new ObservableCollection<Software>();
        public ObservableCollection<Software> Software { get { return software; } }

        private ObservableCollection<HoldingInformation> ArchiveSpecificField = new ObservableCollection<HoldingInformation>();
        public ObservableCollection<HoldingInformation> ArchiveSpecifics { get { return ArchiveSpecificField; } }

        private ObservableCollection<OrganizationScheme> organizationSchemes = new ObservableCollection<OrganizationScheme>();
        public ObservableCollection<OrganizationScheme> OrganizationSchemes { get { return organizationSchemes; } }


        public Archive()
        {
        }
        /// <summary>
        /// Organization schemes are added as children themselves. Holdings and lifecycle events are
        /// not; only their own children are merged in.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var childItems = base.GetChildren();

            foreach (var item in OrganizationSchemes)
            {
                childItems.Add(item);
            }

            foreach (var info in ArchiveSpecifics)
            {
                childItems.Merge(info.GetChildren());
            }

            foreach (var evt in LifecycleEvents)
            {
                childItems.Merge(evt.GetChildren());
            }

            return childItems;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int numReplaced = base.ReplaceChild(toReplace, child);
            
            // The type filter means only an organization scheme can replace an entry in the
            // schemes list.
            if (child.ItemType == DdiItemType.OrganizationScheme)
            {
                numReplaced += OrganizationSchemes.ReplaceChild(toReplace, child);
            }

            foreach (var item in ArchiveSpecifics)
            {
                numReplaced += item.ReplaceChild(toReplace, child);
            }

            foreach (var evt in LifecycleEvents)
            {
                numReplaced += evt.ReplaceChild(toReplace, child);
            }


            return numReplaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int numRemoved = base.RemoveChild(child);
            // Schemes are removed through the shared helper, and its count is added before the
            // holdings and events are asked.
            numRemoved += RemoveChildHelper(child, OrganizationSchemes);

            foreach (var item in ArchiveSpecifics)
            {
                numRemoved += item.RemoveChild(child);
            }

            foreach (var evt in LifecycleEvents)
            {
                numRemoved += evt.RemoveChild(child);
            }
            return numRemoved;
        }

        #region Model Watching
        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            PropagateChildChanges(this.Software, "Software");
            PropagateChildChanges(this.ArchiveSpecifics, "ArchiveSpecifics");
            PropagateChildChanges(this.LifecycleEvents, "LifecycleEvents");
            WatchCollection(this.OrganizationSchemes, "OrganizationSchemes");

            base.WatchProperties();
        }
        #endregion
    }



    /// <summary>
    /// Holding details for one archive. GetChildren starts from a fresh ChildItemCollection, since
    /// there is no base implementation to call.
    /// </summary>
    public class HoldingInformation : NotificationObject
    {
        private Agent archiveOrganization;
        public Agent ArchiveOrganization
        {
            get { return archiveOrganization; }
            set
            {
                if (Object.Equals(archiveOrganization, value)) return;
                archiveOrganization = value;
                RaisePropertyChanged("ArchiveOrganization");
            }
        }

        private ObservableCollection<Access> DefaultAccessField = new ObservableCollection<Access>();
        public ObservableCollection<Access> DefaultAccess { get { return DefaultAccessField; } }

        private ObservableCollection<FundingInformation> FundingInformationsField = new ObservableCollection<FundingInformation>();
        public ObservableCollection<FundingInformation> FundingInformations { get { return FundingInformationsField; } }

        private ObservableCollection<QualityStatement> QualityStatementsField = new ObservableCollection<QualityStatement>();
        public ObservableCollection<QualityStatement> QualityStatements { get { return QualityStatementsField; } }

        private Coverage coverage;
        public Coverage Coverage
        {
            get { return coverage; }
            set
            {
                if (Object.Equals(coverage, value)) return;
                coverage = value;
                RaisePropertyChanged("Coverage");
            }
        }

        public HoldingInformation()
        {
            // Coverage starts out non-null through its setter. It can later be set to null, and
            // GetChildren, ReplaceChild and RemoveChild all check for that.
            this.Coverage = new Coverage();
        }

        public string DisplayLabel
        {
            get { return "Holding Information"; }
        }

        public ChildItemCollection GetChildren()
        {
            ChildItemCollection childItems = new ChildItemCollection(null);

            if (ArchiveOrganization != null) childItems.Add(ArchiveOrganization);

            foreach (var lang in DefaultAccess)
            {
                // Null access and funding entries are skipped when children are collected.
                if (lang != null) childItems.Merge(lang.GetChildren());
            }

            foreach (var funding in FundingInformations)
            {
                if (funding != null) childItems.Merge(funding.GetChildren());
            }

            // Quality statements are merged as items themselves, unlike access and funding
            // entries, which contribute only their own children.
            childItems.Merge(QualityStatements);

            if (this.Coverage != null) childItems.Merge(this.Coverage.GetChildren());

            return childItems;
        }

        public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int numReplaced = 0;

            // Organization and Individual both count as agents. The child is applied only if it
            // really is an Agent and the current organization's CompositeId equals toReplace, so
            // an Individual can replace an organization reference.
            if (child.ItemType == DdiItemType.Organization ||
                child.ItemType == DdiItemType.Individual)
            {
                if (this.ArchiveOrganization != null && this.ArchiveOrganization.CompositeId == toReplace)
                {
                    var agent = child as Agent;
                    if (agent != null)
                    {
                        this.ArchiveOrganization = agent;
                        ++numReplaced;
                    }
                }
            }

            foreach (var lang in DefaultAccess)
            {
                numReplaced += lang.ReplaceChild(toReplace, child);
            }
            foreach (var funding in FundingInformations)
            {
                numReplaced += funding.ReplaceChild(toReplace, child);
            }

            // Quality statements are searched only when the child is a quality statement.
            if (child.ItemType == DdiItemType.QualityStatement)
            {
                numReplaced += QualityStatements.ReplaceChild(toReplace, child);
            }

            if (this.Coverage != null)
                numReplaced += this.Coverage.ReplaceChild(toReplace, child);


            return numReplaced;
        }

        public int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");
            int numRemoved = 0;

            // A matching organization is cleared and counted as one, then access, funding and
            // coverage are asked, and finally matching quality statements are removed through the
            // shared helper.
            if (this.ArchiveOrganization != null && this.ArchiveOrganization.CompositeId == child)
            {
                this.ArchiveOrganization = null;
                ++numRemoved;
            }

            foreach (var lang in DefaultAccess)
            {
                numRemoved += lang.RemoveChild(child);
            }
            foreach (var funding in FundingInformations)
            {
                numRemoved += funding.RemoveChild(child);
            }
            
            if (this.Coverage != null)
                numRemoved += this.Coverage.RemoveChild(child);

            numRemoved += IdentifiableBase.RemoveChildHelper(child, QualityStatements);

            return numRemoved;
        }

        #region Model Watching
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking) return;

            // Access and funding entries propagate their inner changes, quality statements are
            // watched as a collection of items, and coverage is watched as a single object.
            PropagateChildChanges(this.DefaultAccess, "DefaultAccess");
            PropagateChildChanges(this.FundingInformations, "FundingInformations");
            WatchCollection(this.QualityStatements, "QualityStatements");
            
            WatchProperty(this.Coverage, "Coverage");
            base.WatchProperties();
        }
        #endregion
    }

    public class AccessPermission : NotificationObject
    {
        public MultilingualString Statement { get; } = new MultilingualString();


        private bool? isRequired;
        public bool? IsRequired
        {
            get { return isRequired; }
            set
            {
                // IsRequired is nullable, so unset is distinct from false. Nullable.Equals treats
                // two nulls as equal, so setting null over null raises nothing.
                if (Nullable.Equals(isRequired, value)) return;

                isRequired = value;
                RaisePropertyChanged("IsRequired");
            }
        }

        private string formNumber;
        public string FormNumber
        {
            get { return formNumber; }
            set
            {
                // The comparison is ordinal, so a change of letter case counts as a change.
                if (string.Equals(formNumber, value, StringComparison.Ordinal)) return;

                formNumber = value;
                RaisePropertyChanged("FormNumber");
            }
        }

        private Uri uri;
        public Uri Uri
        {
            get { return uri; }
            set
            {
                // Uri's == operator compares by value, so assigning an equal but distinct Uri
                // raises no notification.
                if (uri == value) return;

                uri = value;
                RaisePropertyChanged("Uri");
            }
        }
    }
}
