/*
 * Records an embargo with a name, a label, a formatted description, a date, a rationale, an agency
 * organization and an enforcement agency organization. The text members are fixed objects edited
 * in place, while Date and both organizations can be replaced through setters that skip equal
 * values. WatchProperties registers the text members and the date unless change tracking is
 * disabled, and ToString always returns the constant label "Embargo".
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Sets forth embargoes on the data development (releases or accession) which prevent access to the
    /// data to view documentation or code lists.
    /// </summary>
    public class Embargo : IdentifiableBase
    {
        /// <summary>
        /// ItemName and Description are virtual, so derived types can return their own strings.
        /// </summary>
        private MultilingualString itemNameField = new MultilingualString();
        public virtual MultilingualString ItemName
        {
            get
            {
                return this.itemNameField;
            }
        }


        private MultilingualString labelField = new MultilingualString();
        public MultilingualString Label
        {
            get
            {
                return this.labelField;
            }
        }

        /// <summary>
        /// Only the description allows formatted text; the other multilingual strings keep their
        /// default settings.
        /// </summary>
        private MultilingualString descriptionField = new MultilingualString() { SupportsFormatting = true };
        public virtual MultilingualString Description
        {
            get
            {
                return this.descriptionField;
            }
        }

        /// <summary>
        /// Starts as an empty DateSpecification, so Date is not null until a caller assigns null.
        /// </summary>
        private DateSpecification dateField = new DateSpecification();
        public DateSpecification Date
        {
            get
            {
                return this.dateField;
            }
            set
            {
                if (Equals(this.dateField, value)) { return; }
                this.dateField = value;
                this.RaisePropertyChanged("Date");
            }
        }

        private MultilingualString rationaleField = new MultilingualString();
        public MultilingualString Rationale
        {
            get
            {
                return this.rationaleField;
            }
        }
        /// <summary>
        /// Both agency references start null and are compared with object.Equals before assignment.
        /// </summary>
        private Organization agencyField;
        public Organization Agency
        {
            get
            {
                return this.agencyField;
            }
            set
            {
                if (Equals(this.agencyField, value)) { return; }
                this.agencyField = value;
                this.RaisePropertyChanged("Agency");
            }
        }
        private Organization enforcementAgencyField;
        public Organization EnforcementAgency
        {
            get
            {
                return this.enforcementAgencyField;
            }
            set
            {
                if (Equals(this.enforcementAgencyField, value)) { return; }
                this.enforcementAgencyField = value;
                this.RaisePropertyChanged("EnforcementAgency");
            }
        }
        public Embargo()
        {
        }

        
        public override string ToString()
        {
            return "Embargo";
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // The organizations are not registered here; only the text members and the Date object
            // in place at this call are.
            WatchProperty(ItemName, "ItemName");
            WatchProperty(Label, "Label");
            WatchProperty(Description, "Description");
            WatchProperty(Date, "Date");
            WatchProperty(Rationale, "Rationale");
            base.WatchProperties();
        }

    }
}
