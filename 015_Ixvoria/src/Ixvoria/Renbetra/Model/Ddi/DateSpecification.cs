/*
 * Describes a date as either a single Date or a DateRange, selected by IsRange. Only one of the
 * two is kept: toggling IsRange moves the single date into the range start, or the range start
 * back out, and clears the other side. Both children are watched so their changes surface as Date,
 * DateRange and DisplayLabel changes. DisplayLabel simply returns ToString.
 */
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class DateSpecification : NotificationObject
    {
        public DateSpecification()
            : base()
        {
            this.WatchProperties();
        }
        
        /// <summary>
        /// Excluded from JSON because it is derived. In range mode a missing or start-less range is
        /// empty; otherwise the Date must exist and have a value for its precision.
        /// </summary>
        [JsonIgnore]
        public virtual bool IsEmpty
        {
            get
            {
                if (this.IsRange == true)
                {
                    if (this.DateRange == null || this.DateRange.IsEmpty == true)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    if (this.Date == null)
                    {
                        return true;
                    }
                    if (this.Date.HasValue == true)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        private bool IsRangeField;

        public bool IsRange
        {
            get
            {
                return this.IsRangeField;
            }
            set
            {
                if ((this.IsRangeField == value))
                {
                    return;
                }
                // IsEmpty is announced before the swap below, and the Date and DateRange setters
                // announce it again once the new values are in place.
                this.IsRangeField = value;
                RaisePropertyChanged("IsEmpty");
                if (value == true)
                {
                    // Switching to a range keeps the current Date as the range start. If Date was
                    // null the start becomes null and the range reports empty.
                    Date storedDate = this.Date;
                    this.Date = null;
                    this.DateRange = new DateRange();
                    this.DateRange.StartDate = storedDate;
                }
                else
                {
                    // Switching back takes the range start as the single date, or a fresh empty
                    // Date if no range existed, then drops the range.
                    if (this.DateRange != null)
                    {
                        this.Date = this.DateRange.StartDate;
                    }
                    else
                    {
                        this.Date = new Date();
                    }
                    this.DateRange = null;
                }
                this.OnPropertyChanged("IsRange");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        /// <summary>
        /// A new instance starts in single-date mode with an empty Date and no range.
        /// </summary>
        private Date date = new Date();

        public Date Date
        {
            get
            {
                return this.date;
            }
            set
            {
                if ((object.Equals(this.date, value) == true))
                {
                    return;
                }
                this.date = value;
                RaisePropertyChanged("IsEmpty");
                // The child Date is watched under both names so an edit inside it refreshes both
                // the Date binding and the display label.
                this.WatchProperty(this.Date, "Date");
                this.WatchProperty(this.Date, "DisplayLabel");
                this.OnPropertyChanged("Date");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        private DateRange dateRange;

        public DateRange DateRange
        {
            get
            {
                return this.dateRange;
            }
            set
            {
                if ((object.Equals(this.dateRange, value) == true))
                {
                    return;
                }
                this.dateRange = value;
                RaisePropertyChanged("IsEmpty");
                this.WatchProperty(this.DateRange, "DateRange");
                this.WatchProperty(this.DateRange, "DisplayLabel");
                this.OnPropertyChanged("DateRange");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        [JsonIgnore]
        public string DisplayLabel
        {
            get
            {
                return this.ToString();
            }
        }

        public override string ToString()
        {
            if (IsRange == true)
            {
                if (this.DateRange != null)
                {
                    return this.DateRange.ToString();
                }
                return string.Empty;
            }
            // Single-date mode with a null Date yields an empty string rather than throwing.
            return this.Date?.ToString() ?? string.Empty;            
        }

        #region Watch and Unwatch properties

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking == true)
            {
                return;
            }
            this.WatchProperty(this.Date, "Date");
            this.WatchProperty(this.Date, "DisplayLabel");
            this.WatchProperty(this.DateRange, "DateRange");
            this.WatchProperty(this.DateRange, "DisplayLabel");
            base.WatchProperties();
        }
        #endregion
    }
}
