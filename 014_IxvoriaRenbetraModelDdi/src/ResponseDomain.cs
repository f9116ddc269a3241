using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data type and other constraints that guide and restrict responses to 
    /// questions.
    /// </summary>
    public abstract class ResponseDomain
        : NotificationObject
    {
        /// <summary>
        /// A set of unique missing values codes.
        /// </summary>
        public ObservableCollection<string> MissingValues
        {
            get { return missingValues; }
        }

        /// <summary>
        /// Indicates whether a whitespace character or an empty string should
        /// be treated as a missing value.
        /// </summary>
        /// <value>The blank is missing value.</value>
        public bool BlankIsMissingValue
        {
            get { return blankIsMissingValue; }
            set
            {
                // Setting the same value again returns early, so listeners only hear about real
                // changes.
                if (blankIsMissingValue == value)
                {
                    return;
                }

                blankIsMissingValue = value;
                RaisePropertyChanged("BlankIsMissingValue");
            }
        }

        /// <summary>
        /// Gets or sets the classification level.
        /// </summary>
        /// <value>The classification level.</value>
        public CategoryRelation ClassificationLevel
        {
            get { return classificationLevel; }
            set
            {
                if (classificationLevel == value)
                {
                    return;
                }

                classificationLevel = value;
                RaisePropertyChanged("ClassificationLevel");
            }
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <value>The label.</value>
        public MultilingualString Label
        {
            get { return labelField; }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>
        public MultilingualString Description
        {
            get { return descriptionField; }
        }

        /// <summary>
        /// Gets the attached to codes.
        /// </summary>
        /// <value>The attached to codes.</value>
        public ObservableCollection<IdentifierTriple> AttachedToCodes
        {
            get { return AttachedToCodesField; }
        }

        /// <summary>
        /// Gets the attached to values.
        /// </summary>
        /// <value>The attached to values.</value>
        public ObservableCollection<DomainSpecificValue> AttachedToValues
        {
            get { return attachedToValues; }
            set
            {
                // This compares by Equals, so assigning a different collection with the same
                // reference still raises nothing, while a new collection always does.
                if (Equals(attachedToValues, value))
                {
                    return;
                }

                attachedToValues = value;
                RaisePropertyChanged("AttachedToValues");
            }
        }

        /// <summary>
        /// Gets or sets the type of the represented.
        /// </summary>
        /// <value>The type of the represented.</value>
        public RepresentationType RepresentationType
        {
            get { return representationType; }
            set
            {
                if (representationType == value)
                {
                    return;
                }

                representationType = value;
                RaisePropertyChanged("RepresentationType");
            }
        }

        /// <summary>
        /// Gets or sets the out parameter.
        /// </summary>
        /// <value>The out parameter.</value>
        public Parameter OutParameter
        {
            get { return outParameter; }
            set
            {
                if (Equals(outParameter, value))
                {
                    return;
                }

                outParameter = value;
                RaisePropertyChanged("OutParameter");
                // The new parameter is watched after the change event so edits made inside it are
                // also reported under OutParameter.
                WatchProperty(OutParameter, "OutParameter");
            }
        }

        /// <summary>
        /// Gets the grid attachments.
        /// </summary>
        /// <value>The grid attachments.</value>
        public Collection<QuestionGridAttachment> GridAttachments
        {
            get { return GridAttachmentsField; }
        }

        /// <summary>
        /// The getter-only collections are created here and never replaced, so callers may hold and
        /// edit them directly; the doc says the codes are unique but nothing here rejects
        /// duplicates.
        /// </summary>
        private ObservableCollection<string> missingValues = new ObservableCollection<string>();
        private MultilingualString labelField = new MultilingualString();
        private MultilingualString descriptionField = new MultilingualString();

        private ObservableCollection<IdentifierTriple> AttachedToCodesField =
            new ObservableCollection<IdentifierTriple>();

        private Collection<QuestionGridAttachment> GridAttachmentsField =
            new Collection<QuestionGridAttachment>();

        private bool blankIsMissingValue;
        private CategoryRelation classificationLevel;
        private ObservableCollection<DomainSpecificValue> attachedToValues = new ObservableCollection<DomainSpecificValue>();
        private RepresentationType representationType;
        private Parameter outParameter;
        /// <summary>
        /// These three code values start as null, so readers must allow for an unset format, data
        /// type or unit.
        /// </summary>
        private CodeValue GenericOutputFormatField;
        private CodeValue RecommendedDataTypeField;
        private CodeValue MeasurementUnitField;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseDomain"/> class.
        /// </summary>
        protected ResponseDomain()
        {
        }


        /// <summary>
        /// Gets or sets the generic output format.
        /// </summary>
        /// <value>The generic output format.</value>
        public CodeValue GenericOutputFormat
        {
            get { return GenericOutputFormatField; }
            set
            {
                if (Equals(GenericOutputFormatField, value))
                {
                    return;
                }

                GenericOutputFormatField = value;
                RaisePropertyChanged("GenericOutputFormat");
                // Watching happens after the field is set, so the property read here is the new
                // value, which may be null.
                WatchProperty(GenericOutputFormat, "GenericOutputFormat");
            }
        }

        /// <summary>
        /// Gets or sets the recommended type of the data.
        /// </summary>
        /// <value>The type of the recommended data.</value>
        public CodeValue RecommendedDataType
        {
            get { return RecommendedDataTypeField; }
            set
            {
                if (Equals(RecommendedDataTypeField, value))
                {
                    return;
                }

                RecommendedDataTypeField = value;
                RaisePropertyChanged("RecommendedDataType");
                WatchProperty(RecommendedDataType, "RecommendedDataType");
            }
        }

        /// <summary>
        /// Gets or sets the measurement unit.
        /// </summary>
        /// <value>The measurement unit.</value>
        public CodeValue MeasurementUnit
        {
            get { return MeasurementUnitField; }
            set
            {
                if (Equals(MeasurementUnitField, value))
                {
                    return;
                }

                MeasurementUnitField = value;
                RaisePropertyChanged("MeasurementUnit");
                WatchProperty(MeasurementUnit, "MeasurementUnit");
            }
        }

        /// <summary>
        /// Gets references to the children of this DDI object.
        /// </summary>
        /// <returns>The children of this DDI Object.</returns>
        public virtual ChildItemCollection GetChildren()
        {
            // An empty collection is returned when there is no out parameter, never null.
            ChildItemCollection results = new ChildItemCollection(null);

            if (OutParameter != null)
            {
                results.Merge(OutParameter.GetChildren());
            }

            return results;
        }

        /// <summary>
        /// Replaces a child of this item, which has the supplied identifier triple, with the supplied item.
        /// </summary>
        /// <param name="toReplace">The identifier triple of the child items.</param>
        /// <param name="child">A child item to replace the previous one.</param>
        /// <returns>The number of items that were replaced.</returns>
        public virtual int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            int replaced = 0;

            if (OutParameter != null)
            {
                replaced += OutParameter.ReplaceChild(toReplace, child);
            }

            return replaced;
        }

        /// <summary>
        /// Removes a child from this item, which has the supplied identifier triple.
        /// </summary>
        /// <param name="child">The identifier triple of the child to remove.</param>
        /// <returns>The number of children removed.</returns>
        public virtual int RemoveChild(IdentifierTriple child)
        {
            int removed = 0;

            if (OutParameter != null)
            {
                removed += OutParameter.RemoveChild(child);
            }

            return removed;
        }

        /// <summary>
        /// When overridden in a derived class, will start watching for changes in the objects properties.
        /// </summary>
        override protected void WatchProperties()
        {
            // When tracking is off globally nothing is watched, including the base class hooks
            // below.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // Collections use PropagateChildChanges so added and removed items are reported, while
            // single objects use WatchProperty.
            PropagateChildChanges(MissingValues, "MissingValues");
            WatchProperty(Label, "Label");
            WatchProperty(Description, "Description");
            PropagateChildChanges(AttachedToCodes, "AttachedToCodes");
            PropagateChildChanges(AttachedToValues, "AttachedToValues");
            WatchProperty(OutParameter, "OutParameter");

            base.WatchProperties();
        }
    }
}
