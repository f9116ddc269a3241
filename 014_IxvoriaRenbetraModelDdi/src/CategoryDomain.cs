/*
 * A response domain whose answers come from one category scheme. That scheme is reported as a
 * child next to the out-parameter children that ResponseDomain gathers. GetChildren, ReplaceChild
 * and RemoveChild each call the base first and then add the scheme's own result, so the counts
 * from both levels are summed.
 */
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class CategoryDomain
        : ResponseDomain
    {
        public CategoryScheme CategoryScheme
        {
            get { return categoryScheme; }
            set
            {
                // object.Equals treats two nulls as equal, so assigning null again or an equal
                // scheme returns early and raises no CategoryScheme notification.
                if (Equals(categoryScheme, value))
                {
                    return;
                }

                categoryScheme = value;
                RaisePropertyChanged("CategoryScheme");
            }
        }

        private CategoryScheme categoryScheme;

        public CategoryDomain()
        {
            RepresentationType = RepresentationType.Category;
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection results = base.GetChildren();

            if (CategoryScheme != null)
            {
                results.Add(CategoryScheme);
            }

            return results;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            int replaced = base.ReplaceChild(toReplace, child);

            // Only a child whose item type is CategoryScheme can take this slot. Its replacement
            // count is added to the count the base returns for the out parameter.
            if (child.ItemType == DdiItemType.CategoryScheme)
            {
                replaced += VersionableBase.TryReplaceChild(delegate { return CategoryScheme; }, x => CategoryScheme = x, toReplace, child);
            }

            return replaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            int removed = base.RemoveChild(child);

            // The match is by CompositeId equality. Clearing goes through the setter, so listeners
            // get a CategoryScheme change.
            if (CategoryScheme != null && CategoryScheme.CompositeId == child)
            {
                CategoryScheme = null;
                removed++;
            }


            return removed;
        }

        /// <summary>
        /// When overridden in a derived class, will start watching for changes in the objects properties.
        /// </summary>
        override protected void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            base.WatchProperties();
        }
    }
}
