/*
 * One row of a correspondence table mapping a source classification item to a target item, with a
 * validity range and a completeness flag. The owning ClassificationCorrespondenceTable lists,
 * replaces and clears the two items, while this class raises change notification and derives a
 * display label from the source item.
 */
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ClassificationMap : NotificationObject
    {
        private ClassificationItem _SourceItem;

        private ClassificationItem _TargetItem;

        private Date _ValidFrom;
        private Date _ValidTo;

        private bool _IsComplete;

        public ClassificationItem SourceItem
        {
            get
            {
                return _SourceItem;
            }

            set
            {
                if (Equals(_SourceItem, value))
                {
                    return;
                }

                _SourceItem = value;
                // DisplayLabel is computed from SourceItem, so a change of source also signals
                // that the label has changed.
                RaisePropertyChanged(nameof(DisplayLabel));
                RaisePropertyChanged(nameof(SourceItem));
            }
        }

        public ClassificationItem TargetItem
        {
            get
            {
                return _TargetItem;
            }

            set
            {
                if (Equals(_TargetItem, value))
                {
                    return;
                }

                _TargetItem = value;
                // TargetItem does not feed DisplayLabel, so only its own notification is raised.
                RaisePropertyChanged(nameof(TargetItem));
            }
        }

        [SuppressMessage("ReSharper", "StyleCop.SA1623")]
        [SuppressMessage("ReSharper", "StyleCop.SA1629")]
        public bool IsComplete
        {
            get
            {
                return _IsComplete;
            }

            set
            {
                // A plain boolean comparison: setting the same value again raises nothing.
                if (_IsComplete == value)
                {
                    return;
                }

                _IsComplete = value;
                RaisePropertyChanged(nameof(IsComplete));
            }
        }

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
                // The new date is registered under the literal name validFrom, while
                // WatchProperties uses nameof(ValidFrom).
                this.WatchProperty(ValidFrom, "validFrom");
            }
        }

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
        /// Falls back to an empty string when SourceItem is null or its own label is null, so
        /// bindings never get null. Example: with no source item the label is "".
        /// </summary>
        public string DisplayLabel => SourceItem?.DisplayLabel ?? "";

        /// <summary>
        /// Only the two dates are registered for tracking; the source and target items are handled
        /// by the owning table.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(ValidFrom, nameof(ValidFrom));
            WatchProperty(ValidTo, nameof(ValidTo));
            base.WatchProperties();
        }
    }
}
