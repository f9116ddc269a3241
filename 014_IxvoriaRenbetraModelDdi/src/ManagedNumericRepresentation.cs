using System;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A range of values for the numeric type, used to capture valid values.
    /// </summary>
    public class ManagedNumericRepresentation : ManagedRepresentationBase
    {
        /// <summary>
        /// The type for this object
        /// </summary>
        public override Guid ItemType { get { return DdiItemType.ManagedNumericRepresentation; } }

        /// <summary>
        /// This is the schema generic output format for this numeric type.
        /// </summary>
        public CodeValue GenericOutputFormat
        {
            // The getter and setter use different spellings of the name, so both must change
            // together.
            get { return GenericOutputFormatField; }
            set
            {
                // Assigning an equal value does nothing, so no change event is raised and no
                // second watcher is attached.
                if (object.Equals(GenericOutputFormatField, value))
                    return;

                GenericOutputFormatField = value;
                RaisePropertyChanged("GenericOutputFormat");

                // Watching the new value makes edits inside the code value surface as changes of
                // this item.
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
        /// The relationship of the value to the classification level
        /// </summary>
        public CategoryRelation ClassificationLevel
        {
            get { return classificationLevelField; }
            set
            {
                // ClassificationLevel is compared with ==, so assigning the same value raises no
                // event.
                if (classificationLevelField == value)
                    return;

                classificationLevelField =  value;
                this.RaisePropertyChanged("ClassificationLevel");
            }
        }
        private CategoryRelation classificationLevelField;

        /// <summary>
        /// How much should the value be scaled in a display.
        /// </summary>
        public int? Scale
        {
            get { return scaleField; }
            set
            {
                // Nullable.Equals treats two nulls as equal, so clearing a value that is already
                // cleared raises no event.
                if (Nullable.Equals(scaleField, value))
                    return;

                scaleField = value;
                this.RaisePropertyChanged("Scale");
            }
        }
        private int? scaleField;

        /// <summary>
        /// The number of decimal places displayed
        /// </summary>
        public int? DecimalPositions
        {
            get { return decimalPositionsField; }
            set
            {
                if (Nullable.Equals(decimalPositionsField, value))
                    return;

                decimalPositionsField = value;
                this.RaisePropertyChanged("DecimalPositions");
            }
        }
        private int? decimalPositionsField;

        /// <summary>
        /// The interval length of the value distribution.
        /// </summary>
        public double? Interval
        {
            get { return intervalField; }
            set
            {
                if (Nullable.Equals(intervalField, value))
                    return;

                intervalField = value;
                this.RaisePropertyChanged("Interval");
            }
        }
        private double? intervalField;

        /// <summary>
        /// The lower inclusive value of the range.
        /// </summary>
        public decimal? Low
        {
            get { return lowField; }
            set
            {
                // Nothing checks that Low is at most High. Either bound may be null, which leaves
                // that side of the range open.
                if (Nullable.Equals(lowField, value))
                    return;

                lowField = value;
                this.RaisePropertyChanged("Low");
            }
        }
        private decimal? lowField;

        /// <summary>
        /// Indicates if the low bound is included in the range.
        /// </summary>
        public bool InclusiveLow
        {
            get { return inclusiveLowField; }
            set
            {
                // Both inclusive flags default to false, so a new range excludes its bounds until
                // they are set.
                if (inclusiveLowField == value)
                    return;

                inclusiveLowField = value;
                this.RaisePropertyChanged("InclusiveLow");
            }
        }
        private bool inclusiveLowField;


        /// <summary>
        /// The high inclusive value of the range.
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
        /// Indicates if the high bound is included in the range.
        /// </summary>
        public bool InclusiveHigh
        {
            get { return inclusiveHighField; }
            set
            {
                if (inclusiveHighField == value)
                    return;

                inclusiveHighField = value;
                this.RaisePropertyChanged("InclusiveHigh");
            }
        }
        private bool inclusiveHighField;

        /// <summary>
        /// A string indicating the type of numeric domain.
        /// </summary>
        [NoDiffAttribute()]
        public CodeValue NumericType
        {
            get { return NumericTypeField; }
            set
            {
                if (object.Equals(NumericTypeField, value))
                    return;

                NumericTypeField = value;
                this.RaisePropertyChanged("NumericType");

                WatchProperty(NumericType, "NumericType");
            }
        }
        private CodeValue NumericTypeField;
    }
}
