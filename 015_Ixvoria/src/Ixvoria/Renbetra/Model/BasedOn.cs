/*
 * Holds the description, code and list of typed item references for the outline an item was based
 * on, and raises a change notification whenever one of them is replaced. The Description and Items
 * setters never store null: assigning null puts a fresh empty value in place and still notifies.
 * WatchProperties hooks the description and the items collection into the base class's change
 * tracking, unless change tracking is switched off for all versionables.
 */
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Represents the outline upon which this item was based.
    /// </summary>
    public class BasedOn : NotificationObject
    {
        /// <summary>
        /// Starts as an empty value, and the setter swaps null for a new empty value, so the getter
        /// never returns null.
        /// </summary>
        private MultilingualString description = new MultilingualString();
        public MultilingualString Description
        {
            get { return description; }
            set
            {
                // Assigning a value equal to the current one returns early, so no notification is
                // raised.
                if (Object.Equals(description, value)) return;
                if (value == null)
                {
                    description = new MultilingualString();
                    RaisePropertyChanged(nameof(Description));
                }
                else
                {
                    description = value;
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// Unlike the other two properties, Code has no initializer and no null replacement, so it
        /// can be null.
        /// </summary>
        private CodeValue code;
        public CodeValue Code
        {
            get { return code; }
            set
            {
                if (Object.Equals(code, value)) return;
                code = value;
                RaisePropertyChanged(nameof(Code));
            }
        }

        private ObservableCollection<TypedIdTriple> items = new ObservableCollection<TypedIdTriple>();
        public ObservableCollection<TypedIdTriple> Items
        {
            get { return items; }
            set
            {
                // Replacing the collection instance notifies listeners; adding to or removing from
                // the existing collection does not pass through this setter.
                if (Object.Equals(items, value)) return;
                if (value == null)
                {
                    items = new ObservableCollection<TypedIdTriple>();
                    RaisePropertyChanged(nameof(Items));
                }
                else
                {
                    items = value;
                    RaisePropertyChanged(nameof(Items));
                }
            }
        }

        protected override void WatchProperties()
        {
            // With the static flag set, neither the children nor the base class's own watched
            // properties are hooked up.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }
            // Watches the instances held at the moment this runs; a description or collection
            // assigned later is not covered by this call.
            WatchProperty(Description, nameof(Description));
            PropagateChildChanges(Items, nameof(Items));
            base.WatchProperties();
        }
    }
}
