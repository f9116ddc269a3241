using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents documented topics.
    /// </summary>
    public class TopicalCoverage : IdentifiableBase
    {

        /// <summary>
        /// Both topic collections are created once and exposed read-only, so watchers hooked in
        /// WatchProperties keep applying.
        /// </summary>
        private ObservableCollection<CodeValue> SubjectsField = new ObservableCollection<CodeValue>();
        /// <summary>
        /// Gets the subjects referred to in this or another topic.
        /// </summary>
        /// <value>
        /// The subjects.
        /// </value>
        [Display(GroupName = "Coverage:Topics", Order = 300)]
        public ObservableCollection<CodeValue> Subjects { get { return SubjectsField; } }

        private ObservableCollection<CodeValue> KeywordsField = new ObservableCollection<CodeValue>();
        /// <summary>
        /// Gets the keywords.
        /// </summary>
        /// <value>
        /// The keywords.
        /// </value>
        [Display(GroupName = "Coverage:Topics", Order = 310)]
        public ObservableCollection<CodeValue> Keywords { get { return KeywordsField; } }

        /// <summary>
        /// Determines if this coverage has any data in it.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has value; otherwise, <c>false</c>.
        /// </value>
        public bool HasValue
        {
            // True as soon as either subjects or keywords are non-empty; empty strings inside them
            // still count.
            get
            {
                if (Subjects.Count > 0)
                    return true;
                if (Keywords.Count > 0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Watches the properties for changes
        /// </summary>
        protected override void WatchProperties()
        {
            // Disabling tracking skips the base wiring too, not only the topic collections.
            if (DisableChangeTracking)
                return;

            // Subjects and keywords are watched separately, so a change reports which collection
            // it came from.
            PropagateChildChanges(Subjects, nameof(Subjects));
            PropagateChildChanges(Keywords, nameof(Keywords));
            base.WatchProperties();

        }
    }
}
