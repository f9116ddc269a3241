/*
 * Models an organization as an agent with external identifiers (registry id, registry sequence id,
 * ROR link), several multilingual names and an image link. Scalar setters skip unchanged values
 * and raise a change notice otherwise. The multilingual names are fixed instances that
 * WatchProperties registers before Agent adds its description, keywords and locations. Child
 * handling adds only a null check and defers to the base class, and the display label is the best
 * available official name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Display orders in the Basic group interleave with Agent's. ItemName, LegalName and
    /// Abbreviation share 1000, followed by Agent's Description at 1010, Nickname at 1050,
    /// OrganizationImageUri at 1060, OrganizationId at 1100, OrganizationIDRegistryId at 1200 and
    /// RorId at 1250.
    /// </summary>
    public class Organization : Agent
    {
        string organizationId;
        /// <summary>
        /// DDI 4.0 field corresponding to an ID in an external organization registry.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1100)]
        public string OrganizationId
        {
            get { return this.organizationId; }   
            set
            {
                // Ordinal comparison, so a change in letter case is treated as a new value.
                if (string.Equals(this.organizationId, value, StringComparison.Ordinal))
                    return;
               
                this.organizationId = value;
                RaisePropertyChanged("OrganizationId");
            }
        }

        private string organizationIDRegistryId;
        /// <summary>
        /// Gets or sets the sequential id of the registry
        /// </summary>
        [Display(GroupName = "Basic", Order = 1200)]
        public string OrganizationIDRegistryId
        {
            get { return this.organizationIDRegistryId; }
            set
            {
                if (string.Equals(this.organizationIDRegistryId, value, StringComparison.Ordinal))
                    return;

                this.organizationIDRegistryId = value;
                RaisePropertyChanged("OrganizationIDRegistryId");
            }
        }

        private Uri rorId;
        /// <summary>
        /// Gets or sets the ROR identifier that uniquely represents the organization.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1250)]
        public Uri RorId
        {
            get { return rorId; }
            set
            {
                // Uri equality is by value. The notice goes through OnPropertyChanged with the
                // name RorId.
                if (rorId == value)
                    return;
                rorId = value;
                this.OnPropertyChanged("RorId");
            }
        }

        /// <summary>
        /// Official name.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1000)]
        public virtual MultilingualString ItemName { get; } = new MultilingualString();

        /// <summary>
        /// Legal name.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1000)]
        public virtual MultilingualString LegalName { get; } = new MultilingualString();

        /// <summary>
        /// Abbreviation.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1000)]
        public virtual MultilingualString Abbreviation { get; } = new MultilingualString();

        /// <summary>
        /// Informal names.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1050)]
        public MultilingualString Nickname { get; } = new MultilingualString();

        private Uri organizationImageUri;
        /// <summary>
        /// Gets or sets the OrganizationImageUri.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1060)]
        public Uri OrganizationImageUri
        {
            get { return this.organizationImageUri; }
            set
            {
                if (this.organizationImageUri == value)
                    return;

                this.organizationImageUri = value;
                RaisePropertyChanged("OrganizationImageUri");
            }
        }

        public Organization()
            : base()
        {
   
        }

        public override string DisplayLabel
        {
            get
            {
                // Only ItemName is consulted; LegalName, Abbreviation and Nickname never feed the
                // label.
                return this.ItemName.Best;
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            // All four names are getter-only, so the instances watched here stay the ones the
            // properties return.
            WatchProperty(ItemName, "ItemName");
            WatchProperty(LegalName, "LegalName");
            WatchProperty(Abbreviation, "Abbreviation");
            WatchProperty(Nickname, "Nickname");

            base.WatchProperties();
        }

        public override ChildItemCollection GetChildren()
        {
            // Returns the base children unchanged; an organization adds no children of its own.
            ChildItemCollection children = base.GetChildren();
            return children;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // The null check runs before the base call; otherwise replacement is left entirely to
            // the base class.
            if (child == null)
                throw new ArgumentNullException("child");
      
            return base.ReplaceChild(toReplace, child);
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int updated = base.RemoveChild(child);
            
            return updated;
        }

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.Organization;
            }
        } 
    }
}
