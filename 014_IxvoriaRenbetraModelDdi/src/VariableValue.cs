/*
 * Pairs a variable with a comparison type and a string value. Each setter stores its value and
 * raises a change notification only when the value actually differs. WatchProperties skips change
 * tracking when the shared flag on VersionableBase is set.
 */
using System;
using Ixvoria.Renbetra.Model.Ddi.Serialization;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class VariableValue : NotificationObject
    {
        Variable _variable;
        ComparisonType _equalityType;
        string _value;

        public Variable Variable
        {
            get { return this._variable; }
            set
            {
                // object.Equals treats two nulls as equal and otherwise calls the variable's own
                // Equals.
                if (object.Equals(this._variable, value))
                {
                    return;
                }
                this._variable = value;
                this.RaisePropertyChanged("Variable");
            }
        }

        public ComparisonType EqualityType
        {
            get { return this._equalityType; }
            set
            {
                if (this._equalityType == value)
                {
                    return;
                }
                this._equalityType = value;
                this.RaisePropertyChanged("EqualityType");
            }
        }

        public string Value
        {
            get { return this._value; }
            set
            {
                // This is an ordinal compare that handles null, so null over null raises nothing,
                // while "" over null is a change.
                if (string.Equals(this._value, value))
                {
                    return;
                }
                this._value = value;
                this.RaisePropertyChanged("Value");
            }
        }

        protected override void WatchProperties()
        {
            // Don't bother going further if this isn't tracking changes anyway.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            base.WatchProperties();
        }
    }
}
