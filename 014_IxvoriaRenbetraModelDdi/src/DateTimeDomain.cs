using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data constraints of the Date/Time response domain.
    /// </summary>
    public class DateTimeDomain
        : ResponseDomain
    {
        /// <summary>
        /// The list is shared by all instances and exposed as an Array, so a caller could change
        /// its entries for everyone.
        /// </summary>
        private static Array dateTimeTypes =
            new [] {
                "DateTime",
                "Date",
                "Time",
                "Year",
                "Month",
                "Day",
                "MonthDay",
                "YearMonth",
                "Duration",
                "Timespan"
            };

        /// <summary>
        /// Gets or sets the type of the DateTimeDomain's formatted value.
        /// </summary>
        /// <value>The type of the DateTimeDomain's contents.</value>
        public CodeValue DateTimeType
        {
            get { return DateTimeTypeField; }
            set
            {
                if (Equals(DateTimeTypeField, value))
                {
                    return;
                }

                DateTimeTypeField = value;
                RaisePropertyChanged("DateTimeType");
                WatchProperty(DateTimeType, "DateTimeType");
            }
        }

        /// <summary>
        /// Gets or sets the format for date and time data.
        /// </summary>
        /// <value>The format of the date time representation.</value>
        public string DateFormat
        {
            get { return dateFormat; }
            set
            {
                // Formats are compared ordinally, so a change in letter case counts as a change
                // and raises the event.
                if (string.Equals(dateFormat, value, StringComparison.Ordinal))
                {
                    return;
                }

                dateFormat = value;
                RaisePropertyChanged("DateFormat");
            }
        }

        /// <summary>
        /// Gets the date time types.
        /// </summary>
        /// <value>The date time types.</value>
        public static Array DateTimeTypes
        {
            get { return dateTimeTypes; }
        }

        private CodeValue DateTimeTypeField;
        private string dateFormat;

        /// <summary>
        /// Each subclass sets its own representation type in its constructor, and that raises a
        /// change event during construction.
        /// </summary>
        public DateTimeDomain()
        {
            RepresentationType = RepresentationType.DateTime;
        }

        public override string ToString()
        {
            // The label is fixed and does not reflect DateTimeType or DateFormat.
            return "Date/Time";
        }
    }
}
