/*
 * Holds a date at one of four precisions: a full date-time, a calendar date, a year with month, or
 * a year alone. Precision decides which nullable field HasValue, StringValue, ToString and
 * GetDateTime read; the others are ignored. The Set methods switch precision and clear the unused
 * fields in one step. StringValue parses text into one of the four forms and formats it back out.
 * Property setters raise change notifications for the derived HasValue and StringValue.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

namespace Ixvoria.Renbetra.Model.Ddi {
    public class Date : NotificationObject
    {
        /// <summary>
        /// Lists every DatePrecisionType value, for example to fill a picker; Enum.GetValues builds
        /// a new array on each read.
        /// </summary>
        public static Array DateTimeTypes { get { return Enum.GetValues(typeof(DatePrecisionType)); } }
        #region Precision

        private DatePrecisionType PrecisionField;

        /// <summary>
        /// Changing precision does not touch the stored fields, so switching back to an earlier
        /// precision shows its old value again. HasValue and StringValue are announced because both
        /// read Precision.
        /// </summary>
        public DatePrecisionType Precision
        {
            get { return this.PrecisionField; }
            set
            {
                if ((this.PrecisionField == value))
                {
                    return;
                }
                this.PrecisionField = value;

                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("StringValue");
                this.OnPropertyChanged("Precision");
            }
        }
        #endregion

       
        /// <summary>
        /// Only the field matching Precision is meaningful, and Year is shared by the YearMonth and
        /// Year precisions.
        /// </summary>
        private System.Nullable<System.DateTime> DateTimeField;
        private System.Nullable<System.DateTime> DateOnlyField;
        private System.Nullable<int> YearField;
        private System.Nullable<int> MonthField;

        #region DateTime
        public System.Nullable<System.DateTime> DateTime
        {
            get { return this.DateTimeField; }
            set
            {
                if ((object.Equals(this.DateTime, value) == true))
                {
                    return;
                }
                this.DateTimeField = value;
                this.OnPropertyChanged("DateTime");
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("StringValue");
            }
        }
        #endregion

        #region DateOnly
        public System.Nullable<System.DateTime> DateOnly
        {
            get { return this.DateOnlyField; }
            set
            {
                if ((object.Equals(this.DateOnly, value) == true))
                {
                    return;
                }
                this.DateOnlyField = value;
                this.OnPropertyChanged("DateOnly");
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("StringValue");
            }
        }
        #endregion

        #region Year
        public System.Nullable<int> Year
        {
            get { return this.YearField; }
            set
            {
                if ((object.Equals(this.Year, value) == true))
                {
                    return;
                }
                this.YearField = value;
                this.OnPropertyChanged("Year");
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("StringValue");
            }
        }
        #endregion

        #region Month
        public System.Nullable<int> Month
        {
            get { return this.MonthField; }
            set
            {
                if ((object.Equals(this.Month, value) == true))
                {
                    return;
                }
                // Out-of-range months are clamped to 1 rather than rejected: 0 or 13 both store 1,
                // while null is kept as null.
                if (((value.HasValue == true) && ((value < 1) || (value > 12))))
                {
                    this.MonthField = 1;
                }
                else
                {
                    this.MonthField = value;
                }
                this.OnPropertyChanged("Month");
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("StringValue");
            }
        }

        #endregion

        /// <summary>
        /// Writes backing fields directly, so no notification is raised for Precision or the date
        /// fields. Only the Month property assignment raises events, and only when Month was not
        /// already null. SetDate, SetYearMonth and SetYear follow the same pattern.
        /// </summary>
        public void SetDateTime(System.DateTime dateTime)
        {
            this.PrecisionField = DatePrecisionType.DateTime;
            this.DateTimeField = dateTime;
            this.DateOnlyField = null;
            this.YearField = null;
            this.Month = null;
        }

        public void SetDate(System.DateTime date)
        {
            this.PrecisionField = DatePrecisionType.Date;
            this.DateTimeField = null;
            this.DateOnlyField = date;
            this.YearField = null;
            this.Month = null;
        }
       
        /// <summary>
        /// The month goes through the Month property, so an invalid month such as 14 is stored as
        /// 1, still giving a usable YearMonth.
        /// </summary>
        public void SetYearMonth(int year, int month)
        {
            this.PrecisionField = DatePrecisionType.YearMonth;
            this.DateTimeField = null;
            this.DateOnlyField = null;
            this.YearField = year;
            this.Month = month;
        }

        public void SetYear(int year)
        {
            this.PrecisionField = DatePrecisionType.Year;
            this.DateTimeField = null;
            this.DateOnlyField = null;
            this.YearField = year;
            this.Month = null;
        }

        /// <summary>
        /// True only when the field used by the current precision is set, and YearMonth needs both
        /// Year and Month. Any precision value outside the four cases gives false.
        /// </summary>
        public bool HasValue
        {
            get
            {
                switch (Precision)
                {
                    case DatePrecisionType.DateTime:
                        return DateTime.HasValue;
                    case DatePrecisionType.Date:
                        return DateOnly.HasValue;
                    case DatePrecisionType.YearMonth:
                        return (Year.HasValue && Month.HasValue);
                    case DatePrecisionType.Year:
                        return Year.HasValue;
                    default:
                        return false;
                }
            }
        }

        #region StringValue

        public string StringValue
        {
            get => GetBaseDateValue();
            // Compares against the formatted current value, so assigning text that formats
            // identically does nothing. Blank input is ignored by the parser but still raises the
            // notification. Unparsable text throws FormatException before any notification.
            set
            {
                if (string.Equals(this.StringValue, value, StringComparison.Ordinal) == true)
                {
                    return;
                }
                this.SetBaseDateValue(value);
                this.RaisePropertyChanged("StringValue");
            }
        }

        /// <summary>
        /// Parse order matters. Two dash-separated integers win first, so "2020-05" and "2020-5"
        /// both become YearMonth 2020/5. Three parts such as "2020-05-17" fail that step and match
        /// the exact yyyy-MM-dd pattern as a Date. Other text the invariant DateTime parser accepts
        /// becomes a DateTime. Only text rejected by all of these but accepted as an integer
        /// becomes a Year. Null or whitespace leaves the current value unchanged.
        /// </summary>
        private void SetBaseDateValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value) == true)
            {
                return;
            }
            string[] dateParts = value.Split('-');
            if (dateParts.Length == 2)
            {
                int year = 0;
                int month = 0;
                bool hasYear = false;
                bool hasMonth = false;

                hasYear = Int32.TryParse(dateParts[0], out year);
                hasMonth = Int32.TryParse(dateParts[1], out month);

                // If either part is not an integer, the text falls through to the date parsers
                // below instead of failing here.
                if (hasYear && hasMonth)
                {
                    SetYearMonth(year, month);
                    return;
                }

            }

            // AssumeUniversal with AdjustToUniversal treats zone-less text as UTC and converts
            // text with an offset to UTC. SpecifyKind then marks the result Utc explicitly.
            if (System.DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out System.DateTime date))
            {
                date = System.DateTime.SpecifyKind(date, DateTimeKind.Utc);
                this.SetDate(date);
            }
            else if (System.DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out System.DateTime dateTime))
            {
                dateTime = System.DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                this.SetDateTime(dateTime);
            }
            else
            {
                int year = 0;
                if (Int32.TryParse(value, out year))
                {
                    this.SetYear(year);
                }
                else
                {
                    throw new FormatException("value is not of a valid date or range format");
                }
            }
        }

        /// <summary>
        /// Formats by precision for storage. DateTime goes through XmlConvert with RoundtripKind,
        /// so a UTC value ends in Z. Date is invariant yyyy-MM-dd. YearMonth uses a two-digit
        /// month, so 2020 and 5 give "2020-05", matching the two-part branch of the parser. Returns
        /// an empty string when the precision's fields are unset.
        /// </summary>
        private string GetBaseDateValue()
        {
            switch (Precision)
            {
                case DatePrecisionType.DateTime:
                    if (DateTime.HasValue == true)
                    {
                        return System.Xml.XmlConvert.ToString(DateTime.Value, XmlDateTimeSerializationMode.RoundtripKind);
                    }
                    break;
                case DatePrecisionType.Date:
                    if (DateOnly.HasValue == true)
                    {
                        return DateOnly.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    break;
                case DatePrecisionType.YearMonth:
                    if (Year.HasValue == true && Month.HasValue == true)
                    {
                        return string.Format("{0:}-{1:d2}", Year.Value, Month.Value);
                    }
                    break;
                case DatePrecisionType.Year:
                    if (Year.HasValue == true)
                    {
                        return Year.ToString();
                    }
                    break;
                default:
                    break;
            }
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Display form rather than the storage form of StringValue. A DateTime shows the date and,
        /// only when the time is not midnight, the time in constant format, so 10:30 reads
        /// "2020-05-17 10:30:00".
        /// </summary>
        public override string ToString()
        {
            switch (Precision)
            {
                case DatePrecisionType.DateTime:
                    if (DateTime.HasValue == true)
                    {
                        string output = DateTime.Value.ToString("yyyy-MM-dd");
                        if (DateTime.Value.TimeOfDay != TimeSpan.Zero)
                        {
                            output += " " + DateTime.Value.TimeOfDay.ToString("c",CultureInfo.InvariantCulture);
                        }
                        return output;
                    }
                    break;
                case DatePrecisionType.Date:
                    if (DateOnly.HasValue == true)
                    {
                        return DateOnly.Value.Date.ToString("yyyy-MM-dd");
                    }
                    break;
                case DatePrecisionType.YearMonth:
                    if (Year.HasValue == true && Month.HasValue == true)
                    {
                        return string.Format("{0:}-{1:d2}", Year.Value, Month.Value, CultureInfo.InvariantCulture);
                    }
                    break;
                case DatePrecisionType.Year:
                    if (Year.HasValue == true)
                    {
                        return Year.ToString();
                    }
                    break;
                default:
                    break;
            }
            return string.Empty;
        }

        /// <summary>
        /// Projects any precision onto one DateTime: YearMonth 2020/5 gives 1 May 2020, Year 2020
        /// gives 1 January 2020, and Date returns its date part. A year outside 1 to 9999, such as
        /// 0, makes the DateTime constructor throw. That exception is caught and logged at debug
        /// level, and null is returned, as it is for unset fields.
        /// </summary>
        public DateTime? GetDateTime()
        {
            try
            {
                switch (this.Precision)
                {
                    case DatePrecisionType.DateTime:
                        return this.DateTime;
                    case DatePrecisionType.Date:
                        if (this.DateOnly.HasValue)
                        {
                            return this.DateOnly.Value.Date;
                        }
                        break;
                    case DatePrecisionType.YearMonth:
                        if (this.Year.HasValue && this.Month.HasValue)
                        {
                            return new DateTime(this.Year.Value, this.Month.Value, 1);
                        }
                        break;
                    case DatePrecisionType.Year:
                        if (this.Year.HasValue)
                        {
                            return new DateTime(this.Year.Value, 1, 1);
                        }
                        break;
                }
            }
            catch
            {
                Logger.Instance.Log.Debug("Could not convert DDI Date to DateTime: " + ToString());
            }
            return null;
        }
    }
}
