/*
 * Models a person as an agent with an ORCID, an image link, one affiliated organization, and any
 * number of names and researcher identifiers. The affiliation is the only child it adds:
 * GetChildren, ReplaceChild and RemoveChild combine that one slot with the base results, and
 * AddChild fills it. Setters skip unchanged values and raise a change notice otherwise, and
 * WatchProperties registers the name and identifier collections before deferring to Agent.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class Individual : Agent
    {
        internal static readonly CodeValue ORCIDType = new CodeValue("ORCID");

        private string orcid;

        /// <summary>
        /// Gets or sets the ORCID.
        /// </summary>
        public String ORCID
        {
            get
            {
                return this.orcid;
            }
            set
            {
                // Ordinal comparison, so a change only in letter case still counts as new and
                // raises ORCID.
                if (string.Equals(this.orcid, value, StringComparison.Ordinal))
                    return;

                this.orcid = value;
                RaisePropertyChanged("ORCID");
            }
        }

        private Uri imageUri;
        /// <summary>
        /// Gets or sets the ImageUri.
        /// </summary>
        public Uri ImageUri
        {
            get { return this.imageUri; }
            set
            {
                // Uri's == compares by value, so assigning an equal Uri object raises nothing.
                if (this.imageUri == value)
                    return;

                this.imageUri = value;
                this.RaisePropertyChanged("ImageUri");
            }
        }

        private Organization affiliation;
        /// <summary>
        /// Gets or sets the Affiliation.
        /// </summary>
        public Organization Affiliation
        {
            get { return this.affiliation; }   
            set
            {
                // object.Equals treats two nulls as equal, so clearing an already empty
                // affiliation raises nothing.
                if (Equals(this.affiliation, value))
                    return;

                this.affiliation = value;
                this.RaisePropertyChanged("Affiliation");
            }
        }

        public ObservableCollection<IndividualName> Names { get; } = new ObservableCollection<IndividualName>();

        public ObservableCollection<ResearcherId> ResearcherIds { get; } = new ObservableCollection<ResearcherId>();

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.Individual;
            }
        }

        public Individual()
            : base()
        {

        }

        public override string DisplayLabel
        {
            get
            {
                // Only the first name is used. If its FullName has a value, the best-language full
                // name wins. Otherwise the label is "Last, First": Last "Smith" and First "Ann"
                // give "Smith, Ann". With no names at all, the label is the fixed text
                // "Individual".
                IndividualName name = Names.FirstOrDefault();
                if (name != null)
                {
                    if (name.FullName.HasValue)
                    {
                        return name.FullName.Best;
                    }

                    return name.Last + ", " + name.First;
                }

                return "Individual";
            }
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();

            if (this.Affiliation != null)
            {
                children.Add(this.Affiliation);
            }

            return children;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
 
            // The base count comes first. TryReplaceChild then gets a getter and a setter for
            // Affiliation so it can check and overwrite that slot, and the two counts are summed.
            int updated = base.ReplaceChild(toReplace, child) + Ixvoria.Renbetra.Model.VersionableBase.TryReplaceChild<Organization>(()=>this.Affiliation, (x)=>this.Affiliation = x, toReplace, child);

            return updated;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int updated = base.RemoveChild(child);

            // Only the affiliation's CompositeId is compared. On a match it is cleared through the
            // setter, which raises Affiliation, and one is added to the count.
            if (this.Affiliation != null && this.Affiliation.CompositeId == child)
            {
                this.Affiliation = null;
                updated++;
            }

            return updated;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // Only organization items are taken, and they overwrite any current affiliation; any
            // other item type is ignored without error.
            if (child.ItemType == DdiItemType.Organization)
            {
                this.Affiliation = child as Organization;
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            // These are registered before Agent adds Description, Keywords and Locations.
            PropagateChildChanges(Names, "Names");
            PropagateChildChanges(ResearcherIds, "ResearcherIds");

            base.WatchProperties();
        }
    }
}
