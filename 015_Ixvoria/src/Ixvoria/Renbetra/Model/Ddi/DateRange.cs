/*
 * Pairs a start and an end Date, both created empty, and forwards changes from whichever Date
 * objects are currently assigned through WatchProperty. Emptiness depends only on the start.
 */
namespace Ixvoria.Renbetra.Model.Ddi {
    public class DateRange : NotificationObject
    {
        #region StartDate

        private Date startDate = new Date();

        public Date StartDate
        {
            get { return this.startDate; }
            set
            {
                if ((object.Equals(this.startDate, value) == true))
                {
                    return;
                }
                this.startDate = value;
                // Only the start affects IsEmpty, which is why the EndDate setter raises no
                // IsEmpty change.
                RaisePropertyChanged("IsEmpty");
                this.WatchProperty(this.startDate, "StartDate");
                this.OnPropertyChanged("StartDate");
            }
        }
        #endregion

        #region EndDate

        private Date endDate = new Date();

        public Date EndDate
        {
            get { return this.endDate; }
            set
            {
                if ((object.Equals(this.endDate, value) == true))
                {
                    return;
                }
                this.endDate = value;
                this.WatchProperty(this.endDate, "EndDate");
                this.OnPropertyChanged("EndDate");
            }
        }
        #endregion

        public DateRange() : base()
        {
            // Hooks up change forwarding for the two Date objects created by the field
            // initializers.
            this.WatchProperties();
        }

        public bool IsEmpty
        {
            get
            {
                if (this.StartDate == null || this.StartDate.HasValue == false)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// With both ends set, a range from 2020 to 2021-05 reads "2020 - 2021-05". A null end
        /// reads "2020 - Present", and a null start reads "Unknown to Present" whatever the end. An
        /// end that is non-null but empty prints as an empty string after the dash.
        /// </summary>
        public override string ToString() {
            if (this.StartDate != null && this.EndDate != null)
            {
                return string.Format("{0} - {1}", this.StartDate.ToString(), this.EndDate.ToString());
            }
            else if (this.StartDate != null)
            {
                return string.Format("{0} - Present", this.StartDate.ToString());
            }
            else
            {
                return "Unknown to Present";
            }
        }
        protected override void WatchProperties()
        {
            // When change tracking is globally disabled nothing is watched, and the base class
            // watching is skipped as well.
            if (VersionableBase.DisableChangeTracking == true)
            {
                return;
            }
            this.WatchProperty(this.StartDate, "StartDate");
            this.WatchProperty(this.EndDate, "EndDate");
            base.WatchProperties();
        }
    }
}
