using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Corresponds to the reusable complex type SourceDatasetValueType in DDI 3.2.
    /// </summary>
    public class SourceDataset : NotificationObject
    {
        private PhysicalInstance datasetField;
        /// <summary>
        /// Gets or sets the dataset.
        /// </summary>
        /// <value>The dataset.</value>
        public PhysicalInstance Dataset
        {
            get { return datasetField; }
            set
            {
                // Reference comparison; assigning the same instance raises nothing.
                if (datasetField == value) return;
                datasetField = value;
                OnPropertyChanged("Dataset");
                OnPropertyChanged("DisplayLabel");
            }
        }

        /// <summary>
        /// Gets the display label.
        /// </summary>
        /// <value>The display label.</value>
        public string DisplayLabel
        {
            // Returns an empty string rather than null when there is no dataset, so ToString never
            // yields null.
            get { return Dataset?.DisplayLabel ?? string.Empty; }
        }

        /// <summary> 
        /// Gets a description which supports formatting: Corresponds to the Description element of a DDI SourceDatasetValueType (see DDI 3.2)
        /// </summary>
        public MultilingualString Description { get; } = new MultilingualString { SupportsFormatting = true };

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceDataset"/> class.
        /// </summary>
       public SourceDataset()
       {
           // Description is getter-only and edited in place, so its changes are forwarded under
           // this object's property name.
           if (!DisableChangeTracking) Description.PropertyChanged += (s, e) => OnPropertyChanged("Description");
       }

        public override string ToString()
        {
            return DisplayLabel;
        }
    }
}
