using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents temporal coverage.
    /// </summary>
    public class TemporalCoverage : IdentifiableBase
    {

        /// <summary>
        /// Determines if this coverage has any data in it.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has value; otherwise, <c>false</c>.
        /// </value>
        public bool HasValue
        {
            // Coverage counts as present once at least one date or range is listed, whatever its
            // contents.
            get
            {
                if (Dates.Count > 0)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Read-only property over this field, so the collection instance never changes and change
        /// tracking stays attached to the same object.
        /// </summary>
        private ObservableCollection<DateSpecification> DatesField = new ObservableCollection<DateSpecification>();
        /// <summary>
        /// Gets the dates and ranges of dates represented by this item.
        /// </summary>
        /// <value>
        /// The dates.
        /// </value>
        [Display(GroupName = "Coverage:Temporal", Order = 350)]
        public ObservableCollection<DateSpecification> Dates
        {
            get
            {
                return DatesField;
            }
        }


        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {

            // One line per date specification; an empty coverage gives an empty string.
            var sb = new StringBuilder();

            foreach (var d in Dates)
            {
                sb.AppendLine(d.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Watches the properties for changes
        /// </summary>
        protected override void WatchProperties()
        {
            // With tracking disabled, neither this class's nor the base class's watchers are
            // wired.
            if (DisableChangeTracking)
                return;

            // Date changes are propagated before the base class wires its own properties.
            PropagateChildChanges(Dates, nameof(Dates));
            base.WatchProperties();

        }
    }
}
