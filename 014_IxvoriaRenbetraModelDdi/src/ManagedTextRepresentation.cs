using System;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// The text type who's purpose is to capture text forms of a range of values. For example, 'free-flow' text or all text that's 2000 
    /// characters long. The range of values are represented by an enumerated list, or an external classification which can have controlled values.
    /// </summary>
    public class ManagedTextRepresentation : ManagedRepresentationBase
    {
        /// <summary>
        /// The type for this object
        /// </summary>
        public override Guid ItemType { get { return DdiItemType.ManagedTextRepresentation; } }

        /// <summary>
        /// This is the schema generic output format for this text type.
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
        /// The minimum number of characters allowed. In the case where the minimum and maximum are equal, the minimum attribute may be used to designate a fixed length. The specifier "atleast(x)" is equivalent to the value of the "min" attribute.
        /// 
        /// 
        /// This element is equivalent to the FormatDDI:Width attribute on the character data type in DDI 2.5. The MinLength and MaxLength
        /// elements are equivalent to the Min and Max attributes on the age type.
        /// 
        /// Modified: This element should be optional.
        /// </summary>
        public int? MinLength
        {
            get { return minLengthField; }
            set
            {
                // Neither length is checked, so MinLength can be larger than MaxLength. When both
                // are equal they describe a fixed length, for example 5 and 5.
                if (Nullable.Equals(minLengthField, value))
                    return;

                minLengthField = value;
                this.RaisePropertyChanged("MinLength");
            }
        }
        private int? minLengthField;


        /// <summary>
        /// The maximum number of characters allowed. The specifier "atmost(x)" is equivalent to the value of this attribute.
        /// 
        /// Modified: Should be able to state that this is optional.
        /// 
        /// </summary>
        public int? MaxLength
        {
            get { return maxLengthField; }
            set
            {
                if (Nullable.Equals(maxLengthField, value))
                    return;

                maxLengthField = value;
                this.RaisePropertyChanged("MaxLength");
            }
        }
        private int? maxLengthField;
        

        /// <summary>
        /// A pattern indicating a character string. Patterns should follow the W3C recommendation for regular expressions. 
        /// Determines a REGEXP constraint that applies to the value of the associated text attribute. The value of this property 
        /// MUST be interpreted as a [http://www.w3.org/2001/XMLSchema-hasFacetAndProperty REGEXP] that the lexical representation of the associated text value MUST match.
        /// 
        /// Modified: Need to be able to declare that this is not specified.
        /// </summary>
        public string Regex
        {
            get { return patternField; }
            set
            {
                // The comparison is ordinal, so a pattern that differs only in letter case counts
                // as a change. Null and an empty string are treated as different values.
                if (string.Equals(patternField, value, StringComparison.Ordinal))
                    return;

                // The pattern is stored as given and is never compiled or checked here.
                patternField = value;
                this.RaisePropertyChanged("Regex");
            }
        }
        private string patternField;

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

                classificationLevelField = value;
                this.RaisePropertyChanged("ClassificationLevel");
            }
        }
        private CategoryRelation classificationLevelField;
    }
}
