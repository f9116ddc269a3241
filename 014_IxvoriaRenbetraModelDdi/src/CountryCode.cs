/*
 * Wraps one CodeValue as a country code and shows its text as DisplayLabel. Assigning a different
 * Value raises change notifications for DisplayLabel and Value, then watches the new value.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Corresponds to the reusable complex type CountryCodeType in DDI 3.2.
    /// </summary>
    public class CountryCode : NotificationObject
    {
        CodeValue valueField;
        public CodeValue Value
        {
            get { return valueField; }
            set
            {
                // Static Equals treats two nulls as equal, so assigning the same value again
                // raises nothing.
                if (Equals(valueField, value)) return;
                valueField = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Value");
                WatchProperty(Value, "Value");
            }
        }

        /// <summary>
        /// Null whenever Value is null.
        /// </summary>
        public string DisplayLabel
        {
            [DebuggerStepThrough]
            get { return Value?.Value; }
        }

        public CountryCode() : base()
        {
            // With change tracking on, each Value notification raises a further DisplayLabel
            // notification, including notifications the setter raises.
            if (!DisableChangeTracking) PropertyChanged += (s, e) => { if (e.PropertyName == "Value") OnPropertyChanged("DisplayLabel"); };
        }
    }
}
