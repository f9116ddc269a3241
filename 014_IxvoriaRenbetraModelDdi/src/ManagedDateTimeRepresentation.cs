/*
 * Holds the settings of a date/time representation: output format and data type codes, a date/time
 * type code, a classification level and a date format string. Every setter returns early on an
 * equal value and otherwise stores the value and raises a change notification. The three CodeValue
 * setters also pass the new value to WatchProperty.
 */
using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ManagedDateTimeRepresentation
        : ManagedRepresentationBase
    {
        public override Guid ItemType
        {
            get { return DdiItemType.ManagedDateTimeRepresentation; }
        }

        private CodeValue GenericOutputFormatField;

        public CodeValue GenericOutputFormat
        {
            get { return GenericOutputFormatField; }
            set
            {
                if (object.Equals(GenericOutputFormatField, value))
                    return;

                GenericOutputFormatField = value;
                RaisePropertyChanged("GenericOutputFormat");
                WatchProperty(GenericOutputFormat, "GenericOutputFormat");
            }
        }

        private CodeValue RecommendedDataTypeField;
        /// <summary>
        /// Starts at the default value of CategoryRelation, and the setter compares it with ==.
        /// </summary>
        private CategoryRelation classificationLevelField = default(CategoryRelation);

        public CodeValue RecommendedDataType
        {
            get { return RecommendedDataTypeField; }
            set
            {
                if (object.Equals(RecommendedDataTypeField, value))
                    return;

                RecommendedDataTypeField = value;
                RaisePropertyChanged("RecommendedDataType");
                WatchProperty(RecommendedDataType, "RecommendedDataType");
            }
        }

        public CategoryRelation ClassificationLevel
        {
            get { return classificationLevelField; }
            set
            {
                if (classificationLevelField == value)
                    return;

                classificationLevelField = value;
                RaisePropertyChanged("ClassificationLevel");
            }
        }




        private CodeValue DateTimeTypeField;

        public CodeValue DateTimeType
        {
            get { return DateTimeTypeField; }
            set
            {
                if (object.Equals(DateTimeTypeField, value))
                    return;

                DateTimeTypeField = value;
                RaisePropertyChanged("DateTimeType");
                WatchProperty(this.DateTimeType, "DateTimeType");
            }
        }

        private string dateFormatField;
        public string DateFormat
        {
            get { return dateFormatField; }
            set
            {
                // The comparison is ordinal, so a change in case only, such as "yyyy" to "YYYY",
                // counts as a change and raises the notification. Two nulls compare as equal.
                if (string.Equals(dateFormatField, value, StringComparison.Ordinal))
                    return;

                dateFormatField = value;
                RaisePropertyChanged("DateFormat");
            }
        }
    }
}
