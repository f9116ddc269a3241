/*
 * Describes one source of funding: a grant number, a role code, the funding agents, a formatted
 * description and a funding period. Funders is the actual store of agents. The obsolete Agency
 * property reads and writes its first entry, and GetChildren, ReplaceChild and RemoveChild expose
 * and edit the same list. DisplayLabel tries the first funder's name, then the grant number, then
 * a fixed word, and ToString returns it.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Groups the ddi:Agency with funding information.
    /// </summary>
    public class FundingInformation : NotificationObject
    {
        /// <summary>
        /// Grant number or other identifier for the agency
        /// </summary>
        private string grantNumberField;
        public string GrantNumber
        {
            get
            {
                return this.grantNumberField;
            }
            set
            {
                // Ordinal comparison means a change in letter case alone counts as new;
                // DisplayLabel is notified too, because it falls back to the grant number.
                if (string.Equals(this.grantNumberField, value, StringComparison.Ordinal)) { return; }
                this.grantNumberField = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("GrantNumber");
            }
        }

        private CodeValue RoleField;
        public CodeValue Role
        {
            get
            {
                return this.RoleField;
            }
            set
            {
                if (Equals(this.RoleField, value)) { return; }
                this.RoleField = value;
                this.RaisePropertyChanged("Role");
                // The newly assigned role is registered with WatchProperty here, since
                // WatchProperties does not include Role.
                this.WatchProperty(Role, "Role");
            }
        }

        /// <summary>
        /// Allows for either an Organization or an Individual to be identified
        /// </summary>
        public ObservableCollection<Agent> Funders { get; } = new ObservableCollection<Agent>();

        private MultilingualString DescriptionField = new MultilingualString() { SupportsFormatting = true };

        public virtual MultilingualString Description
        {
            get
            {
                return this.DescriptionField;
            }
        }

        private DateSpecification FundingDateField = new DateSpecification();

        /// <summary>
        /// The time period at which the funding is effective.
        /// </summary>
        public DateSpecification FundingPeriod
        {
            get
            {
                return this.FundingDateField;
            }
            set
            {
                if (Equals(this.FundingDateField, value)) { return; }
                this.FundingDateField = value;
                this.RaisePropertyChanged("FundingPeriod");
                // Like Role, the replacement period is registered with WatchProperty as soon as it
                // is assigned.
                this.WatchProperty(FundingPeriod, "FundingPeriod");
            }
        }

        public FundingInformation()
        {
        }
        public ChildItemCollection GetChildren()
        {
            // Only the funders are reported, in a collection constructed with a null argument.
            var children = new ChildItemCollection(null);
            children.Merge(Funders);
            return children;
        }

        public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // Only organization and individual children are passed on to the Funders list; any
            // other type returns 0 without a search.
            if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
                return Funders.ReplaceChild(toReplace, child);
            return 0;
        }
        public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            var count = 0;
            // After RemoveAt the next entry shifts into slot i, so i is stepped back to test that
            // slot again; with funders [A, A, B] and A removed, both A entries go and the count is
            // 2. Null entries are skipped.
            for (var i = 0; i < Funders.Count; i++)
            {
                var toRemove = Funders[i];
                if (toRemove != null && toRemove.CompositeId == child)
                {
                    Funders.RemoveAt(i);
                    i--;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Obsolete in favor of the Funders field
        /// </summary>
        [Obsolete("Use Funders instead.")]
        public Agent Agency
        {
            get
            {
                // Returns the first funder, or null when the list is empty.
                return Funders.Count > 0 ? Funders[0] : null;
            }
            set
            {
                // Assigning null clears every funder, not only the first; a non-null value either
                // fills an empty list or overwrites slot 0 and leaves the others in place.
                if (Equals(this.Agency, value)) { return; }

                if (value is null)
                {
                    Funders.Clear();
                }
                else
                {
                    if (Funders.Count == 0)
                    {
                        Funders.Add(value);
                    }
                    else
                    {
                        Funders[0] = value;
                    }
                }

                OnPropertyChanged("Agency");
            }
        }

        public string DisplayLabel
        {
            get
            {
                Agent funder = Funders.Count == 0 ? null : Funders[0];
                // Only the first funder is considered. An organization needs a non-empty ItemName
                // and an individual a non-blank DisplayLabel to be used; for example, with no
                // funders and GrantNumber "G-12" the label is "G-12".
                if (funder is Organization organization && organization is not null && !organization.ItemName.IsEmpty)
                {
                    return organization.ItemName.Best;
                }
                if (funder is Individual individual && individual is not null && !string.IsNullOrWhiteSpace(individual.DisplayLabel))
                {
                    return individual.DisplayLabel;
                }
                if (!String.IsNullOrWhiteSpace(GrantNumber))
                {
                    return GrantNumber;
                }

                return "Funding";
            }
        }

        public override string ToString()
        {
            return DisplayLabel;
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            WatchCollection(Funders, "Funders");
            WatchProperty(Description, "Description");
            WatchProperty(FundingPeriod, "FundingPeriod");
            base.WatchProperties();
        }

    }
}
