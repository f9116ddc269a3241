/*
 * Pairs an identifier value with a coded type for a researcher. DisplayLabel, which is the type's
 * Value, is kept in step with the type through change notices.
 */
using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ResearcherId : NotificationObject
    {
        private CodeValue _typeOfId;

        public CodeValue TypeOfId
        {
            get { return this._typeOfId; }
            set
            {
                if (Equals(this._typeOfId, value))
                    return;

                this._typeOfId = value;
                this.RaisePropertyChanged("TypeOfId");
                this.RaisePropertyChanged("DisplayLabel");

                // Subscribes to the new type's own notices, so edits to that CodeValue, not only a
                // new assignment, raise DisplayLabel.
                if (value != null)
                {
                    value.PropertyChanged += (s, e) => RaisePropertyChanged("DisplayLabel");
                }
            }
        }

        private string id;
        /// <summary>
        /// Gets or sets the value of the researcher id.
        /// </summary>
        public String Id
        {
            get { return this.id; }
            set
            {
                if (string.Equals(this.id, value, StringComparison.Ordinal))
                    return;

                this.id = value;
                RaisePropertyChanged("Id");
            }
        }

        public string DisplayLabel
        {
            get {
                // Null when no type is set; the Id value itself is not part of the label.
                return TypeOfId?.Value;
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(TypeOfId, "TypeOfId");

            base.WatchProperties();
        }
    }
}
