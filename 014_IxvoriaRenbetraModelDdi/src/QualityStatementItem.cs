using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a single compliance item of a quality statement.
    /// </summary>
    public class QualityStatementItem : NotificationObject
    {
        /// <summary>
        /// Initializes a new QualityStatementItem.
        /// </summary>
        public QualityStatementItem() 
            : base()
        {
            // Runs in the constructor because ComplianceDescription is get-only, so its instance
            // never changes and one handler stays valid for the item's whole life.
            RegisterPropertyChangeHack();
        }

        /// <summary>
        /// Raises a property change for ComplianceDescription whenever its content changes,
        /// because some bindings do not pick up these changes otherwise.
        /// </summary>
        private void RegisterPropertyChangeHack()
        {
            // The flag is read from VersionableBase because this class derives from
            // NotificationObject, not from the versionable types.
            if (!VersionableBase.DisableChangeTracking)
            {
                // The change-tracking flag is read once, at construction; items built while it is
                // off never get this handler even if tracking is switched on later.
                this.ComplianceDescription.PropertyChanged += (s, e) => OnPropertyChanged("ComplianceDescription");
            }
        }


        private Concept ComplianceConceptField;
       
        /// <summary>
        /// Gets or sets the concept used to specify any compliance criteria
        /// not currently captured in the controlled vocabulary of Quality Statement Model.
        /// </summary>
        public Concept ComplianceConcept
        {
            get
            {
                return ComplianceConceptField;
            }
            set
            {
                if (object.Equals(ComplianceConceptField, value))
                {
                    return;
                }

                ComplianceConceptField = value;
                RaisePropertyChanged("ComplianceConcept");
            }
        }


        private CodeValue ExternalComplianceCodeField;

        /// <summary>
        /// Gets or sets an external code that states the compliance.
        /// </summary>
        public Ixvoria.Renbetra.Model.CodeValue ExternalComplianceCode
        {
            get
            {
                return ExternalComplianceCodeField;
            }
            set
            {
                if (object.Equals(ExternalComplianceCodeField, value))
                {
                    return;
                }
                ExternalComplianceCodeField = value;
                RaisePropertyChanged("ExternalComplianceCode");
            }
        }


        private MultilingualString ComplianceDescriptionField = new MultilingualString();

        /// <summary>
        /// Gets additional text that describes the compliance criterion.
        /// </summary>
        public Ixvoria.Renbetra.Model.Utility.MultilingualString ComplianceDescription
        {
            get { return ComplianceDescriptionField; }
        }

        protected override void WatchProperties()
        {
            // Skips all watching, including the base class, while change tracking is disabled.
            if (VersionableBase.DisableChangeTracking)
                return;

            // ComplianceDescription is also watched here, alongside the constructor handler, so a
            // content change may be announced more than once.
            this.WatchProperty(this.ComplianceDescription, "ComplianceDescription");
            base.WatchProperties();
        }
    }
}
