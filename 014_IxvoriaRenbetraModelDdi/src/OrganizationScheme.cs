/*
 * Holds organizations, individuals and organization groups and exposes them as versionable
 * children. AddChild first checks the item's type against ChildTypesAccepted and throws for
 * anything else, then files the item by runtime type. GetChildren, ReplaceChild and RemoveChild
 * each combine the DescribableBase result with the three collections, and WatchProperties
 * registers all three before the base class.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class OrganizationScheme : DescribableBase, IVisitable
    {
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.OrganizationScheme;
            }
        }

        public ObservableCollection<Organization> Organizations { get; } = new ObservableCollection<Organization>();

        public ObservableCollection<Individual> Individuals { get; } = new ObservableCollection<Individual>();

        public ObservableCollection<OrganizationGroup> OrganizationGroups { get; } = new ObservableCollection<OrganizationGroup>();

        public OrganizationScheme()
            : base()
        {
            
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();

            // The order is base children, then organizations, individuals and groups, each in
            // collection order. Only the scheme's own collections are walked, so an individual's
            // affiliation is not added here.
            foreach (var item in Organizations)
            {
                children.Add(item);
            }

            foreach (var item in Individuals)
            {
                children.Add(item);
            }

            foreach (var item in OrganizationGroups)
            {
                children.Add(item);
            }

            return children;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The check uses the item's reported ItemType. For example, an NCube is rejected here
            // with InvalidOperationException before any collection changes.
            if (ChildTypesAccepted.Contains(child.ItemType)==false)
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }

            // After the type check, dispatch is by runtime class.
            if (child is Organization)
            {
                this.Organizations.Add((child as Organization));
                return;
            }

            if (child is Individual)
            {
                this.Individuals.Add((child as Individual));
                return;
            }

            if (child is OrganizationGroup)
            {
                this.OrganizationGroups.Add((child as OrganizationGroup));
                return;
            }
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // One identifier is handed to RemoveChildHelper with all three collections, and the
            // result is added to the base count.
            return base.RemoveChild(child) + IdentifiableBase.RemoveChildHelper(child, Organizations, Individuals, OrganizationGroups);
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int updated = base.ReplaceChild(toReplace, child);

            // ItemType decides which single collection is searched, and the counts from the base
            // and that collection are summed.
            if (child.ItemType == DdiItemType.Organization)
            {
                updated += Extensions.ReplaceChild(Organizations, toReplace, child);
            }

            if (child.ItemType == DdiItemType.Individual)
            {
                updated += Extensions.ReplaceChild(Individuals, toReplace, child);
            }

            if (child.ItemType == DdiItemType.OrganizationGroup)
            {
                updated += Extensions.ReplaceChild(OrganizationGroups, toReplace, child);
            }

            return updated;
        }

        /// <summary>
        /// Static, so all instances share this collection. AddChild reads it through
        /// ChildTypesAccepted, so its contents decide what AddChild allows.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid> { DdiItemType.Organization, DdiItemType.Individual, DdiItemType.OrganizationGroup };

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            this.WatchCollection(Organizations, "Organizations");
            this.WatchCollection(Individuals, "Individuals");
            this.WatchCollection(OrganizationGroups, "OrganizationGroups");

            base.WatchProperties();
        }
    }
}
