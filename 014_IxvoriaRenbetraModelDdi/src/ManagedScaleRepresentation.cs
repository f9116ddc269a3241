using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Scale representation is used to depict numeric values associated with categories. For example, a Likert style attitude scale. 
    /// A ScaleRepresentation is a restricted version of a NumericRepresentation with range, and count removed. 
    /// The numeric representation of each category must be unique within the representation, and must be a single decimal. 
    /// [This differs from the NumericRange in the NumericRepresentation class where range is optional and a count is used to indicate the 
    /// number of decimal in the range between the low and the high value.]
    /// </summary>
    public class ManagedScaleRepresentation : ManagedRepresentationBase
    {
        /// <summary>
        /// The type for this object
        /// </summary>
        public override Guid ItemType { get { return DdiItemType.ManagedScaleRepresentation; } }

        /// <summary>
        /// This is the schema generic output format for this numeric type.
        /// </summary>
        public CodeValue GenericOutputFormat
        {
            get { return GenericOutputFormatField; }
            set
            {
                if (object.Equals(GenericOutputFormatField, value))
                    return;

                GenericOutputFormatField = value;
                RaisePropertyChanged("GenericOutputFormat");

                // This follows the same pattern as the other CodeValue setters: compare, store,
                // raise the event, then watch the new value.
                this.WatchProperty(this.GenericOutputFormat, "GenericOutputFormat");
            }
        }
        private CodeValue GenericOutputFormatField;


        /// <summary>
        /// A recommendation for a valid data type which could be used to process this information. The values from DDI 3.1 are provided in the CodeValue - SystemList
        /// </summary>
        public CodeValue RecommendedDataType
        {
            get { return RecommendedDataTypeField; }
            set
            {
                if (object.Equals(RecommendedDataTypeField, value))
                    return;

                RecommendedDataTypeField = value;
                RaisePropertyChanged("RecommendedDataType");

                this.WatchProperty(this.RecommendedDataType, "RecommendedDataType");
            }
        }
        private CodeValue RecommendedDataTypeField;


        /// <summary>
        /// The lowest value that is to be displayed on the scale sheet.
        /// </summary>
        public decimal? Low
        {
            get { return lowField; }
            set
            {
                // Low and High only set what is displayed; nothing checks that Low is at most
                // High.
                if (Nullable.Equals(lowField, value))
                    return;

                lowField = value;
                this.RaisePropertyChanged("Low");
            }
        }
        private decimal? lowField;


        /// <summary>
        /// The highest value that is to be displayed on the scale sheet.
        /// </summary>
        public decimal? High
        {
            get { return highField; }
            set
            {
                if (Nullable.Equals(highField, value))
                    return;

                highField = value;
                this.RaisePropertyChanged("High");
            }
        }
        private decimal? highField;


        /// <summary>
        /// Anchors allow you to give text categories to a particular value within the scale. They can also be used to give names to a 
        /// section of a scale, such as "high".
        /// </summary>
        public ObservableCollection<Anchor> Anchors
        {
            // Anchors can only be changed through the collection, since the property has no
            // setter.
            get { return AnchorsField; }
        }
        private ObservableCollection<Anchor> AnchorsField
            = new ObservableCollection<Anchor>();


        /// <summary>
        /// The increment by which the marks are displayed on the sheet. For example by 2s.
        /// </summary>
        public decimal? MarkedIncrement
        {
            get { return markedIncrementField; }
            set
            {
                // Neither increment is checked for zero or a negative value. For example, Low 1,
                // High 10 and MarkedIncrement 2 would mark 1, 3, 5, 7 and 9.
                if (Nullable.Equals(markedIncrementField, value))
                    return;

                markedIncrementField = value;
                this.RaisePropertyChanged("MarkedIncrement");
            }
        }
        private decimal? markedIncrementField;

        /// <summary>
        /// The increment by which values are displayed in the scale
        /// </summary>
        public decimal? ValueIncrement
        {
            get { return valueIncrementField; }
            set
            {
                if (Nullable.Equals(valueIncrementField, value))
                    return;

                valueIncrementField = value;
                this.RaisePropertyChanged("ValueIncrement");
            }
        }
        private decimal? valueIncrementField;

        /// <summary>
        /// Whether the scale is displayed as a vertical or horizontal line.
        /// </summary>
        public CodeValue DisplayLayout
        {
            get { return DisplayLayoutField; }
            set
            {
                if (object.Equals(DisplayLayoutField, value))
                    return;

                DisplayLayoutField = value;
                RaisePropertyChanged("DisplayLayout");

                WatchProperty(this.DisplayLayout, "DisplayLayout");
            }
        }
        private CodeValue DisplayLayoutField;

        /// <summary>
        /// The relationship of the value to the classification level
        /// </summary>
        public CategoryRelation ClassificationLevel
        {
            get { return classificationLevelField; }
            set
            {
                if (classificationLevelField == value)
                    return;

                classificationLevelField = value;
                this.RaisePropertyChanged("ClassificationLevel");
            }
        }
        private CategoryRelation classificationLevelField;

        /// <summary>
        /// Get a list of children
        /// </summary>
        /// <returns></returns>
        public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
        {
            var list = base.GetChildren();

            // Only anchors that carry a Category are reported as children; anchors without one are
            // skipped.
            foreach (var item in this.Anchors)
                if (item.Category != null)
                    list.Add(item.Category);


            return list;
        }


        /// <summary>
        /// Replace a referenced item
        /// </summary>
        /// <param name="toReplace"></param>
        /// <param name="child"></param>
        /// <returns></returns>
        public override int ReplaceChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int num = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Category)
            {
                // Every anchor is tried, so one call can update several anchors that share the
                // same category.
                foreach (var item in this.Anchors)
                    if (item.Category != null)
                        num += TryReplaceChild<Category>(() => item.Category,
                            x => item.Category = x, toReplace, child);
            }

            return num;
        }

        /// <summary>
        /// Remove a child
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        public override int RemoveChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            
            int num = base.RemoveChild(child);

            // The anchor stays in the collection and only its category is cleared; each cleared
            // anchor adds one to the count.
            foreach (var item in this.Anchors)
            {
                if (item.Category != null && item.Category.CompositeId == child)
                {
                    item.Category = null;
                    num++;
                }
            }

            return num;
        }

        /// <summary>
        /// Watch for property changes
        /// </summary>
        protected override void WatchProperties()
        {
            // With change tracking turned off, no watchers are registered.
            if (DisableChangeTracking)
                return;

            // Changes inside an anchor are raised as changes of this scale representation.
            this.PropagateChildChanges(Anchors, "Anchors");

            base.WatchProperties();
        }
    }

}
