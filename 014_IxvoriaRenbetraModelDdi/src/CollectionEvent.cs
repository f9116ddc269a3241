using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using NotNullAttribute = Ixvoria.Renbetra.Model.Utility.NotNullAttribute;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A CollectionEvent represents a activities where data are collected.
    /// </summary>
    public class CollectionEvent : IdentifiableBase, IHasCustomFields
    {
        /// <summary>
        /// Gets the name of the collection event.
        /// </summary>
        [Display(Name = "Name", GroupName = "Basic", Order = 10)]
        public virtual MultilingualString ItemName
        {
            get
            {
                // Read-only property: the string is edited in place, and the constructor
                // subscribes to this same instance.
                return this.ItemNameField;
            }
        }

        /// <summary>
        /// Gets the label of the collection event.
        /// </summary>
        [Display(GroupName = "Basic", Order = 20)]
        public MultilingualString Label
        {
            get
            {
                return labelField;
            }
        }

        /// <summary>
        /// Gets a description of the data collection event.
        /// </summary>
        [Display(GroupName = "Basic", Order = 30)]
        public virtual MultilingualString Description
        {
            get
            {
                // Created with formatting allowed, unlike the name and label.
                return descriptionField;
            }
        }

        /// <summary>
        /// Gets the list of organizations associated with data collection.
        /// </summary>
        [Display(GroupName = "Collection Event", Order = 100)]
        public System.Collections.ObjectModel.ObservableCollection<Agent> DataCollectorOrganizations
        { 
            get 
            { 
                return this.dataCollectorOrganizations; 
            }
            set
            {
                if (object.Equals(this.dataCollectorOrganizations, value))
                {
                    return;
                }
                // Replacing the collection after WatchProperties has run leaves the watch on the
                // old instance.
                this.dataCollectorOrganizations = value;
                this.RaisePropertyChanged("DataCollectorOrganizations");
            }
        }

        /// <summary>
        /// Gets the date(s) the data were collected.
        /// </summary>
        [Display(GroupName = "Collection Event", Order = 110)]
        public DateSpecification DataCollectionDate
        {
            get 
            { 
                return this.dataCollectionDate; 
            }
            set 
            {
                if (object.Equals(this.dataCollectionDate, value))
                {
                    return;
                }
                // The constructor subscribed to the original date object; a new one assigned here
                // no longer raises DisplayLabel changes.
                this.dataCollectionDate = value;
                this.RaisePropertyChanged("DataCollectionDate");
            }
        }

        /// <summary>
        /// Gets the frequency the data are collected or harmonized.
        /// </summary>
        [UIHint("hidden")]
        public DataCollectionFrequency DataCollectionFrequency
        {
            get 
            { 
                return this.dataCollectionFrequency;
            }
            set 
            {
                if (object.Equals(this.dataCollectionFrequency, value))
                {
                    return;
                }
                this.dataCollectionFrequency = value;
                this.RaisePropertyChanged("DataCollectionFrequency");
            }
        }

        /// <summary>
        /// Gets the list of DataSources used for this collection event.
        /// </summary>
        [Display(GroupName = "Data Sources", Order = 400)]
        public System.Collections.ObjectModel.ObservableCollection<DataSource> DataSources
        { 
            get 
            { 
                return this.DataSourcesField; 
            }
        }

        /// <summary>
        /// Gets a description of the method by which the data are collected.
        /// </summary>
        [Display(GroupName = "Collection Event:Modes", Order = 400)]
        public System.Collections.ObjectModel.ObservableCollection<DataCollectionItem> ModesOfCollection
        { 
            get 
            { 
                return this.ModesOfCollectionField;
            }
        }

        /// <summary>
        /// Gets a description of the situations in which the data were collected.
        /// </summary>
        [Display(GroupName = "Collection Situations", Order = 600)]
        public System.Collections.ObjectModel.ObservableCollection<DataCollectionItem> CollectionSituations
        { 
            get 
            { 
                return this.CollectionSituationsField; 
            }
        }

        /// <summary>
        /// Gets a description of steps taken to minimize the loss of prospective respondents.
        /// </summary>
        [Display(GroupName = "Action to Minimize Losses", Order = 400)]
        public System.Collections.ObjectModel.ObservableCollection<DataCollectionItem> ActionsToMinimizeLosses
        { 
            get
            { 
                return this.ActionsToMinimizeLossesField; 
            }
        }

        /// <summary>
        /// Gets a list of instruments used in the collection event.
        /// </summary>
        [Display(GroupName = "Collection Event", Order = 450)]
        public 
System.Collections.ObjectModel.ObservableCollection<Instrument> Instruments
        {
            get
            {
                return this.instruments;
            }
            protected set
            {
                if (Object.Equals(this.instruments, value))
                {
                    return;
                }
                this.instruments = value;
                this.RaisePropertyChanged("Instruments");
            }
        }

        /// <summary>
        /// Gets a list of the statements about the quality of the collection process or harmonization process.
        /// </summary>
        [Display(GroupName = "Collection Event", Order = 500)]
        public 
System.Collections.ObjectModel.ObservableCollection<QualityStatement> QualityStatements
        {
            get
            {
                return this.qualityStatements;
            }
            protected set
            {
                if (Object.Equals(this.qualityStatements, value))
                {
                    return;
                }
                this.qualityStatements = value;
                this.RaisePropertyChanged("QualityStatements");
            }
        }

        private MultilingualString ItemNameField = new MultilingualString();

        private
MultilingualString labelField
= new MultilingualString();

        private
MultilingualString descriptionField = new MultilingualString()
        {
            SupportsFormatting = true,
        };

        private
System.Collections.ObjectModel.ObservableCollection<Agent> dataCollectorOrganizations
        = new System.Collections.ObjectModel.ObservableCollection<Agent>();

        private
DateSpecification dataCollectionDate = new DateSpecification();

        private
DataCollectionFrequency dataCollectionFrequency = new DataCollectionFrequency();

        private
System.Collections.ObjectModel.ObservableCollection<DataSource> DataSourcesField = new System.Collections.ObjectModel.ObservableCollection<DataSource>();

        private
System.Collections.ObjectModel.ObservableCollection<DataCollectionItem> ModesOfCollectionField = new System.Collections.ObjectModel.ObservableCollection<DataCollectionItem>();

        private
System.Collections.ObjectModel.ObservableCollection<DataCollectionItem> CollectionSituationsField = new System.Collections.ObjectModel.ObservableCollection<DataCollectionItem>();

        private
System.Collections.ObjectModel.ObservableCollection<DataCollectionItem> ActionsToMinimizeLossesField = new System.Collections.ObjectModel.ObservableCollection<DataCollectionItem>();

        private
System.Collections.ObjectModel.ObservableCollection<Instrument> instruments
        = new System.Collections.ObjectModel.ObservableCollection<Instrument>();

        private
System.Collections.ObjectModel.ObservableCollection<QualityStatement> qualityStatements
        = new System.Collections.ObjectModel.ObservableCollection<QualityStatement>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectionEvent"/> class.
        /// </summary>
        public CollectionEvent()
        {
            // Subscriptions are made once, against the instances that exist at construction.
            RegisterPropertyChangeHack();
        }

        private void RegisterPropertyChangeHack()
        {
            if (!DisableChangeTracking)
            {
                // DisplayLabel is computed from ToString, so any input to it must raise its own
                // change for bound views to refresh.
                ItemName.PropertyChanged += (s, e) =>
                {
                    this.RaisePropertyChanged("DisplayLabel");

                };
                Label.PropertyChanged += (s, e) =>
                {
                    this.RaisePropertyChanged("DisplayLabel");

                };
                // Only the label, name and date are watched here; edits to the collection items
                // used later in ToString do not refresh DisplayLabel.
                DataCollectionDate.PropertyChanged += (s, e) =>
                {
                    this.RaisePropertyChanged("DisplayLabel");
                };
            }
        }

        /// <summary>
        /// Gets the 'best' label for this collection event. This returns the result of <see cref="ToString"/>.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                return this.ToString();
            }
        }

        /// <summary>
        /// Generates a label for for this collection event. This always returns at least a string, "Collection Event."
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Priority: label, then name, then date, then the first mode, situation and loss
            // action, then a fixed fallback.
            if (this.Label.HasValue)
            {
                return this.Label.Best;
            }
            if (this.ItemName.HasValue)
            {
                return this.ItemName.Best;
            }
            // The date may have been set to null through its public setter.
            if (this.DataCollectionDate != null)
            {
                // Format turns a null result from ToString into an empty string, so the empty
                // check covers both.
                var label = string.Format("{0}", this.DataCollectionDate.ToString());
                if (!string.IsNullOrEmpty(label))
                {
                    return label;
                }
            }
            // Only the first item of each collection is considered; later items with a description
            // are ignored.
            if (this.ModesOfCollection.FirstOrDefault()?.Description.HasValue == true)
            {
                return this.ModesOfCollection.FirstOrDefault().Description.Best;
            }
            if (this.CollectionSituations.FirstOrDefault()?.Description.HasValue == true)
            {
                return this.CollectionSituations.FirstOrDefault().Description.Best;
            }
            if (this.ActionsToMinimizeLosses.FirstOrDefault()?.Description.HasValue == true)
            {
                return this.ActionsToMinimizeLosses.FirstOrDefault().Description.Best;
            }
            // The fallback means this never returns null or an empty string.
            return "Collection Event";
        }

        /// <summary>
        /// Tracks changes to properties.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
                return;
            // Changes to name, label and description are reported under their own
            // property names.
            this.WatchProperty(ItemName, "ItemName");
            this.WatchProperty(Label, "Label");
            this.WatchProperty(Description, "Description");
            this.WatchCollection(DataCollectorOrganizations, "DataCollectorOrganizations");
            this.WatchProperty(DataCollectionDate, "DataCollectionDate");
            this.WatchProperty(this.DataCollectionFrequency, "DataCollectionFrequency");
            // Item-level changes are forwarded for these collections, while the ones below only
            // report membership changes.
            this.PropagateChildChanges(DataSources, "DataSources");
            this.PropagateChildChanges(ModesOfCollection, "ModesOfCollection");
            this.PropagateChildChanges(CollectionSituations, "CollectionSituations");
            this.PropagateChildChanges(ActionsToMinimizeLosses, "ActionsToMinimizeLosses");
            this.WatchCollection(Instruments, "Instruments");
            this.WatchCollection(QualityStatements, "QualityStatements");

            // The base runs last, after this class's watches are registered.
            base.WatchProperties();
        }
    }
}
