/*
 * Describes where data comes from through a multilingual description and characteristic, a Dublin
 * Core citation, a location URI and a source type code. Setters skip equal values before raising
 * change notifications. ToString labels the source by its citation title, and WatchProperties
 * registers the three sub-objects unless change tracking is disabled.
 */
using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Text Description of the underlying data, including access conditions.
    /// </summary>
    public class DataSource : NotificationObject
    {
        /// <summary>
        /// Description and Characteristic are created here and have no setter, so callers edit
        /// their contents rather than replace them.
        /// </summary>
        private Ixvoria.Renbetra.Model.Utility.MultilingualString descriptionField = new Ixvoria.Renbetra.Model.Utility.MultilingualString();
        public Ixvoria.Renbetra.Model.Utility.MultilingualString Description
        {
            get
            {
                return this.descriptionField;
            }
        }

        private Ixvoria.Renbetra.Model.DublinCore citationField = new Ixvoria.Renbetra.Model.DublinCore();
        public Ixvoria.Renbetra.Model.DublinCore Citation
        {
            get
            {
                return this.citationField;
            }
            set
            {
                if (Equals(this.citationField, value)) { return; }
                this.citationField = value;
                this.RaisePropertyChanged("Citation");
            }
        }
        private System.Uri locationField;
        public System.Uri Location
        {
            get
            {
                return this.locationField;
            }
            set
            {
                // Uri overloads ==, so two distinct Uri objects for the same address count as
                // equal and raise nothing; two nulls are equal too.
                if (this.locationField == value) { return; }
                this.locationField = value;
                this.RaisePropertyChanged("Location");
            }
        }
        private Ixvoria.Renbetra.Model.CodeValue SourceTypeField;
        public Ixvoria.Renbetra.Model.CodeValue SourceType
        {
            get
            {
                return this.SourceTypeField;
            }
            set
            {
                if (Equals(this.SourceTypeField, value)) { return; }
                this.SourceTypeField = value;
                this.RaisePropertyChanged("SourceType");
                // The new code value is registered with WatchProperty here, because
                // WatchProperties covers only Description, Citation and Characteristic.
                this.WatchProperty(SourceType, "SourceType");
            }
        }
        private Ixvoria.Renbetra.Model.Utility.MultilingualString characteristicField = new Ixvoria.Renbetra.Model.Utility.MultilingualString();
        public Ixvoria.Renbetra.Model.Utility.MultilingualString Characteristic
        {
            get
            {
                return this.characteristicField;
            }
        }

        public DataSource()
        {

        }

        public string DisplayLabel
        {
            get { return ToString(); }
        }

        public override string ToString()
        {
            // Uses the citation title's Best text when it holds more than whitespace; otherwise it
            // returns the generic "Data Source" label.
            if (!String.IsNullOrWhiteSpace(Citation.Title.Best))
            {
                return Citation.Title.Best;
            }

            return "Data Source";
        }
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            WatchProperty(Description, "Description");
            WatchProperty(Citation, "Citation");
            WatchProperty(Characteristic, "Characteristic");
            base.WatchProperties();
        }
    }
}
