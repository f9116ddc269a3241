/*
 * Links an organization to a description, a keyword, a period and a note that describe the
 * relationship. DisplayLabel is derived from the linked organization's official name, so setting
 * Organization also raises a notice for DisplayLabel. The multilingual fields and the period are
 * registered in WatchProperties.
 */
using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class OrganizationRelationship : NotificationObject
    {
        private Organization _organization;
        /// <summary>
        /// Gets or sets the reference to the organization.
        /// </summary>
        public Organization Organization
        {
            get { return this._organization; }
            set
            {
                if (Equals(this._organization, value))
                    return;

                this._organization = value;
                // DisplayLabel has no setter of its own, so this notice is how bound views learn
                // that the label changed along with Organization.
                this.RaisePropertyChanged("DisplayLabel");
                this.RaisePropertyChanged("Organization");
            }
        }

        private MultilingualString DescriptionField = new MultilingualString();

        /// <summary>
        /// Gets the description.
        /// </summary>
        public MultilingualString Description
        {
            get
            {
                return this.DescriptionField;
            }
        }

        private MultilingualString KeywordField = new MultilingualString();

        /// <summary>
        /// Gets the keyword.
        /// </summary>
        public MultilingualString Keyword
        {
            get
            {
                return this.KeywordField;
            }
        }  

        /// <summary>
        /// Starts as a new DateSpecification rather than null, so Period can be watched straight
        /// away.
        /// </summary>
        private DateSpecification period = new DateSpecification();
        /// <summary>
        /// Gets or sets the DateSpecification.
        /// </summary>
        public DateSpecification Period
        {
            get { return this.period; }   
            set
            {
                if (Equals(this.period, value))
                    return;

                this.period = value;
                this.RaisePropertyChanged("Period");
            }
        }

        private string note;
        /// <summary>
        /// Gets or sets the general notes concerning the organizational affiliation membership.
        /// </summary>
        public String Note
        {
            get { return this.note; }
            set
            {
                // Ordinal comparison. Note is not registered in WatchProperties, so this setter's
                // notice is the only one it raises.
                if (string.Equals(this.note, value, StringComparison.Ordinal))
                    return;

                this.note = value;
                this.RaisePropertyChanged("Note");
            }
        }
   
        public OrganizationRelationship()
        {

        }

        public string DisplayLabel
        {
            get
            {
                // Falls back to the fixed text "Relationship" when no organization is set;
                // otherwise it is the organization's best ItemName.
                if (this.Organization != null)
                    return this.Organization.ItemName.Best;

                return "Relationship";
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(Description, "Description");
            WatchProperty(Keyword, "Keyword");
            // Organization and Note are not registered here; their setters raise their notices
            // instead.
            WatchProperty(Period, "Period");

            base.WatchProperties();
        }
    }
}
