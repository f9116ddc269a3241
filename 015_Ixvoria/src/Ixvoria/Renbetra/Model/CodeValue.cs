using System;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Provides a modified string type that has codelist information. Note that some implementations
    /// may not use the extra codelist information. This is available to refer to code values in an
    /// Enumeration codelist.
    /// </summary>
    public class CodeValue : NotificationObject
    {
        private string languageField;

        private string ValueField;

        private string codeListIdField;

        private string codeListNameField;

        private string codeListAgencyField;

        private string codeListVersionField;

        private string otherValueField;

        private string codeListUrnField;

        /// <summary>
        /// Creates a new code value that has no dependencies.
        /// </summary>
        public CodeValue() { }
        /// <summary>
        /// Creates a code value with no codelist reference.
        /// </summary>
        /// <param name="value"></param>
        public CodeValue(string value)
        {
            this.Value = value;
        }
        /// <summary>
        /// A helper function to check if a value is empty or consists of whitespace.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static bool IsNullOrWhiteSpace(CodeValue item)
        {
            // Null counts as empty, so callers can test an unset CodeValue property without a
            // separate null check.
            if (item == null) { return true; }
            return string.IsNullOrWhiteSpace(item.Value);
        }
        
        /// <summary>
        /// A helper function that determines if any codelist attributes are assigned to the code value.
        /// </summary>
        public bool HasAnyAttributes
        {
            get
            {
                // Whitespace-only attributes count as unset. Language and Value are deliberately
                // not part of this test.
                return !string.IsNullOrWhiteSpace(CodeListId) || !string.IsNullOrWhiteSpace(CodeListName) || !string.IsNullOrWhiteSpace(CodeListAgency) || !string.IsNullOrWhiteSpace(CodeListVersion) || !string.IsNullOrWhiteSpace(OtherValue) || !string.IsNullOrWhiteSpace(CodeListUrn);
            }
        }
        /// <summary>
        /// Specifies the language of the scheme for this value.
        /// </summary>
        public string Language
        {
            get
            {
                return languageField;
            }
            set
            {
                if (string.Equals(languageField, value, StringComparison.Ordinal)) return;
                languageField = value;
                this.RaisePropertyChanged("Language");
            }
        }
        /// <summary>
        /// Specifies the value of the code.
        /// </summary>
        public string Value
        {
            get
            {
                return ValueField;
            }
            set
            {
                if (string.Equals(ValueField, value, StringComparison.Ordinal)) return;
                ValueField = value;
                this.OnPropertyChanged("Value");
            }
        }
        /// <summary>
        /// Specifies the identifier for the code list.
        /// </summary>
        public string CodeListId
        {
            get
            {
                return codeListIdField;
            }
            set
            {
                if (string.Equals(codeListIdField, value, StringComparison.Ordinal)) return;
                codeListIdField = value;
                // The HasAnyAttributes notification is raised before the changed property itself,
                // so listeners that react to either name see the new value.
                RaisePropertyChanged("HasAnyAttributes");
                this.RaisePropertyChanged("CodeListId");
            }
        }

        /// <summary>
        /// Specifies the name of the codelist.
        /// </summary>
        public string CodeListName
        {
            get
            {
                return codeListNameField;
            }
            set
            {
                if (string.Equals(codeListNameField, value, StringComparison.Ordinal)) return;
                codeListNameField = value;
                RaisePropertyChanged("HasAnyAttributes");
                this.RaisePropertyChanged("CodeListName");
            }
        }

        /// <summary>
        /// Specifies the agency of the codelist.
        /// </summary>
        public string CodeListAgency
        {
            get
            {
                return codeListAgencyField;
            }
            set
            {
                if (string.Equals(codeListAgencyField, value, StringComparison.Ordinal)) return;
                codeListAgencyField = value;
                RaisePropertyChanged("HasAnyAttributes");
                this.RaisePropertyChanged("CodeListAgency");
            }
        }
        /// <summary>
        /// Specifies the version of the codelist.
        /// </summary>
        public string CodeListVersion
        {
            get
            {
                return codeListVersionField;
            }
            set
            {
                if (string.Equals(codeListVersionField, value, StringComparison.Ordinal)) return;
                codeListVersionField = value;
                RaisePropertyChanged("HasAnyAttributes");
                this.RaisePropertyChanged("CodeListVersion");
            }
        }

        /// <summary>
        /// Provides additional information that can be used to take custom action.
        /// </summary>
        public string OtherValue
        {
            get
            {
                return otherValueField;
            }
            set
            {
                if (string.Equals(otherValueField, value, StringComparison.Ordinal)) return;
                otherValueField = value;
                RaisePropertyChanged("HasAnyAttributes");
                this.RaisePropertyChanged("OtherValue");
            }
        }

        /// <summary>
        /// Specifies the URN of the code list.
        /// </summary>
        public string CodeListUrn
        {
            get
            {
                return codeListUrnField;
            }
            set
            {

                // The comparison is ordinal, so a change in letter case alone does raise events.
                if (string.Equals(codeListUrnField, value, StringComparison.Ordinal)) return;
                codeListUrnField = value;
                RaisePropertyChanged("HasAnyAttributes");
                this.RaisePropertyChanged("CodeListUrn");
            }
        }

        /// <summary>
        /// The implicit conversion lets plain strings be assigned, as in MaterialType = "cls". The
        /// result carries no code list attributes.
        /// </summary>
        public static implicit operator CodeValue(string value)
        {
            return new CodeValue(value);
        }
        public static explicit operator string(CodeValue codeValue)
        {
            // A null CodeValue throws here. Use IsNullOrWhiteSpace first when the value may be
            // unset.
            return codeValue.Value;
        }
    }
}
