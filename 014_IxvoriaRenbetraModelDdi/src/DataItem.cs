/*
 * Holds how one variable's values are laid out in a record: the linked Variable, a storage format
 * code, a delimiter, start, end and array positions, width, decimal places, separators and the
 * culture of the data. Each setter returns early when the new value equals the current one and
 * otherwise raises a change notification named after the property, so listeners see only real
 * changes. ToString builds the label that DisplayLabel shows from the variable. WatchProperties
 * does nothing while VersionableBase.DisableChangeTracking is set.
 */
using System;
using System.Globalization;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Describes the relationship between Logical Record and the Variables contained in that record.
    /// </summary>
    public class DataItem : NotificationObject
    {
        private Variable _variable;
        /// <summary>
        /// A reference to the variable associated with this DataItem.
        /// </summary>
        public Variable Variable
        {
            get
            {
                return _variable;
            }
            set
            {
                // object.Equals treats two nulls as equal and otherwise defers to the stored
                // variable's own Equals, so reassigning the same variable raises no event.
                if (Equals(_variable, value)) { return; }
                _variable = value;
                RaisePropertyChanged("Variable");
            }
        }

        private CodeValue StorageFormatField;

        public CodeValue StorageFormat
        {
            get
            {
                return this.StorageFormatField;
            }
            set
            {
                if (Equals(this.StorageFormatField, value)) { return; }
                this.StorageFormatField = value;
                this.RaisePropertyChanged("StorageFormat");
                // Unlike the other setters, this one also passes the newly assigned code value to
                // WatchProperty under the same name, after the notification.
                this.WatchProperty(StorageFormat, "StorageFormat");
            }
        }

        public string DisplayLabel
        {
            // Computed on every read through ToString, so it follows the current Variable without
            // a stored copy.
            get { return ToString(); }
        }

        private DelimiterType? delimiter = null;

        public DelimiterType? Delimiter
        {
            get
            {
                return this.delimiter;
            }
            set
            {
                // Nullable.Equals counts two nulls as equal and null as different from any number,
                // so going from null to 0 raises a notification while assigning null twice does
                // not; the other position and size setters behave the same way.
                if (Nullable.Equals(this.delimiter, value)) { return; }
                this.delimiter = value;
                this.RaisePropertyChanged("Delimiter");
            }
        }

        private int? startPosition = null;

        public int? StartPosition
        {
            get
            {
                return this.startPosition;
            }
            set
            {
                if (Nullable.Equals(this.startPosition, value)) { return; }
                this.startPosition = value;
                this.RaisePropertyChanged("StartPosition");
            }
        }

        private int? arrayPosition = null;

        public int? ArrayPosition
        {
            get
            {
                return this.arrayPosition;
            }
            set
            {
                if (Nullable.Equals(this.arrayPosition, value)) { return; }
                this.arrayPosition = value;
                this.RaisePropertyChanged("ArrayPosition");
            }
        }

        private int? endPosition = null;

        public int? EndPosition
        {
            get
            {
                return this.endPosition;
            }
            set
            {
                if (Nullable.Equals(this.endPosition, value)) { return; }
                this.endPosition = value;
                this.RaisePropertyChanged("EndPosition");
            }
        }

        private int? width = null;

        public int? Width
        {
            get
            {
                return this.width;
            }
            set
            {
                if (Nullable.Equals(this.width, value)) { return; }
                this.width = value;
                this.RaisePropertyChanged("Width");
            }
        }

        private int? decimalPositions = null;

        public int? DecimalPositions
        {
            get
            {
                return this.decimalPositions;
            }
            set
            {
                if (Nullable.Equals(this.decimalPositions, value)) { return; }
                this.decimalPositions = value;
                this.RaisePropertyChanged("DecimalPositions");
            }
        }

        /// <summary>
        /// Starts as Char.MinValue, the zero character, until a separator is assigned; the setter
        /// compares characters directly.
        /// </summary>
        private char decimalSeparator = Char.MinValue;

        public char DecimalSeparator
        {
            get
            {
                return this.decimalSeparator;
            }
            set
            {
                if (this.decimalSeparator == value) { return; }
                this.decimalSeparator = value;
                this.RaisePropertyChanged("DecimalSeparator");
            }
        }

        private char digitGroupSeparator = Char.MinValue;

        public char DigitGroupSeparator
        {
            get
            {
                return this.digitGroupSeparator;
            }
            set
            {
                if (this.digitGroupSeparator == value) { return; }
                this.digitGroupSeparator = value;
                this.RaisePropertyChanged("DigitGroupSeparator");
            }
        }

        private System.Globalization.CultureInfo cultureOfData = null;

        public System.Globalization.CultureInfo CultureOfData
        {
            get
            {
                return this.cultureOfData;
            }
            set
            {
                // Goes through object.Equals, which treats two nulls as equal and otherwise uses
                // CultureInfo's own equality.
                if (Equals(this.cultureOfData, value)) { return; }
                this.cultureOfData = value;
                this.RaisePropertyChanged("CultureOfData");
            }
        }
        public override string ToString()
        {
            // Falls back when there is no variable or when its label is null, empty or only
            // whitespace; for example, a variable whose DisplayLabel is "  " yields "Unspecified
            // Data".
            if (Variable != null && !String.IsNullOrWhiteSpace(Variable.DisplayLabel))
            {
                return Variable.DisplayLabel;
            }

            return "Unspecified Data";
        }
        protected override void WatchProperties()
        {
            // Leaves property watching off entirely while the shared change-tracking switch is
            // set; otherwise the base class sets it up.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            base.WatchProperties();
        }
    }
}
