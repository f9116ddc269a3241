/*
 * Abstract base for agents such as Individual and Organization. It holds a formatted description,
 * subject keywords and locations, and registers them for change tracking before passing on to the
 * versionable base class.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public abstract class Agent : VersionableBase, IVisitable
    {
        /// <summary>
        /// Description
        /// </summary>
        [Display(GroupName = "Basic", Order = 1010)]
        public virtual MultilingualString Description { get; } = new MultilingualString() { SupportsFormatting = true };

        /// <summary>
        /// Subject keywords.
        /// </summary>
        [Display(GroupName = "Coverage", Order = 2000)]
        public ObservableCollection<CodeValue> Keywords { get; } = new ObservableCollection<CodeValue>();

        /// <summary>
        /// Gets locations.
        /// </summary>
        [Display(GroupName = "Coverage", Order = 2100)]
        public ObservableCollection<Location> Locations { get; } = new ObservableCollection<Location>();

        protected Agent()
        {

        }

        protected override void WatchProperties()
        {
            // When tracking is disabled, the method returns before base.WatchProperties, so no
            // level of the hierarchy registers anything.
            if (DisableChangeTracking)
                return;

            // Description is getter-only, so the instance created with SupportsFormatting set is
            // the one watched for the object's whole life.
            WatchProperty(this.Description, "Description");

            PropagateChildChanges(this.Keywords, "Keywords");
            PropagateChildChanges(this.Locations, "Locations");
            base.WatchProperties();
        }
    }
}
