/*
 * Groups classification series under a describable item and exposes them through the child
 * listing, replacement, removal and add operations. ChildTypesAccepted names ClassificationSeries
 * as the single accepted child type, and AddChild takes only series.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Serilog;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents the DDI object ClassificationFamily.
    /// </summary>
    public class ClassificationFamily : DescribableBase, IVisitable
    {
        /// <summary>
        /// Static and shared by every instance, so ChildTypesAccepted hands out the same collection
        /// each time.
        /// </summary>
        private static readonly Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.ClassificationSeries
        };

        /// <summary>
        /// Get-only and created once, so WatchProperties can watch this exact instance for the
        /// object's lifetime.
        /// </summary>
        public ObservableCollection<ClassificationSeries> ClassificationSeriesItems { get; } = new ObservableCollection<ClassificationSeries>();

        public override Guid ItemType => DdiItemType.ClassificationFamily;

        public override ChildItemCollection GetChildren()
        {
            var childCollection = base.GetChildren();

            foreach (var item in ClassificationSeriesItems)
                childCollection.Add(item);

            return childCollection;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            var replaceCount = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.ClassificationSeries)
            {
                // Only a ClassificationSeries child is tried against the series list; other types
                // count only what the base replaced.
                replaceCount += ClassificationSeriesItems.ReplaceChild(toReplace, child);
            }

            return replaceCount;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            int removeCount = base.RemoveChild(child);
            removeCount += RemoveChildHelper(child, ClassificationSeriesItems);
            return removeCount;
        }

        /// <summary>
        /// Anything other than a ClassificationSeries falls through without being added, without an
        /// exception, and without calling the base implementation.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child is ClassificationSeries series)
            {
                ClassificationSeriesItems.Add(series);
                return;
            }
        }

        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        public override string ToString()
        {
            // Uses the label's current value as the display text.
            return Label.Current;
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchCollection(ClassificationSeriesItems, nameof(ClassificationSeriesItems));
            base.WatchProperties();
        }
    }
}
