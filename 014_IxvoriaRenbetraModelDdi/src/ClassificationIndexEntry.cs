/*
 * One line of a classification index: entry text, coding instructions, an optional coded
 * classification item and a validity range. It raises change notification itself, while its coded
 * item is listed, replaced and removed by the owning ClassificationIndex.
 */
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ClassificationIndexEntry : NotificationObject
    {
        private ClassificationItem _CodesClassificationItem;

        /// <summary>
        /// Get-only multilingual texts, created once so WatchProperties can watch the same
        /// instances throughout.
        /// </summary>
        public MultilingualString EntryText { get; } = new MultilingualString();

        public MultilingualString CodingInstructions { get; } = new MultilingualString();

        [SuppressMessage("ReSharper", "StyleCop.SA1629")]
        public ClassificationItem CodesClassificationItem
        {
            get
            {
                return _CodesClassificationItem;
            }

            set
            {
                if (Equals(_CodesClassificationItem, value))
                {
                    return;
                }

                _CodesClassificationItem = value;
                // Only notification is raised here; the item is not passed to WatchProperty, and
                // the owning index reaches it through its child operations.
                RaisePropertyChanged(nameof(CodesClassificationItem));
            }
        }

        private Date _ValidFrom;
        /// <summary>
        /// Gets or sets the ValidFrom object.
        /// </summary>
        public Date ValidFrom
        {
            get
            {
                return _ValidFrom;
            }

            set
            {
                if (Equals(_ValidFrom, value))
                {
                    return;
                }

                _ValidFrom = value;
                this.RaisePropertyChanged(nameof(ValidFrom));
                // The date is registered under the literal name validFrom here, while
                // WatchProperties uses nameof(ValidFrom).
                this.WatchProperty(ValidFrom, "validFrom");
            }
        }

        private Date _ValidTo;
        /// <summary>
        /// Gets or sets the ValidTo object.
        /// </summary>
        public Date ValidTo
        {
            get
            {
                return _ValidTo;
            }

            set
            {
                if (Equals(_ValidTo, value))
                {
                    return;
                }

                _ValidTo = value;
                this.RaisePropertyChanged(nameof(ValidTo));
                this.WatchProperty(ValidTo, "validTo");
            }
        }

        /// <summary>
        /// Returns at once when tracking is disabled; otherwise registers the texts and both dates,
        /// then lets the base class wire its own tracking.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(EntryText, nameof(EntryText));
            WatchProperty(ValidFrom, nameof(ValidFrom));
            WatchProperty(ValidTo, nameof(ValidTo));
            WatchProperty(CodingInstructions, nameof(CodingInstructions));
            base.WatchProperties();
        }
    }

}
