using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data constraints for the Scale Response Domain.
    /// </summary>
    public class ScaleDomain
        : ResponseDomain
    {
        private decimal? low;
        private decimal? high;
        private decimal? markedIncrement;
        private decimal? valueIncrement;
        private CodeValue DisplayLayoutField;

        /// <summary>
        /// Gets or sets the low value.
        /// </summary>
        /// <value>The low value.</value>
        public decimal? Low
        {
            get { return low; }
            set
            {
                if (Equals(low, value))
                {
                    return;
                }

                low = value;
                RaisePropertyChanged("Low");
            }
        }

        /// <summary>
        /// Gets or sets the high value.
        /// </summary>
        /// <value>The high value.</value>
        public decimal? High
        {
            get { return high; }
            set
            {
                if (Equals(high, value))
                {
                    return;
                }

                high = value;
                RaisePropertyChanged("High");
            }
        }

        /// <summary>
        /// Gets the anchors.
        /// </summary>
        /// <value>The anchors.</value>
        public ObservableCollection<Anchor> Anchors
        {
            get { return AnchorsField; }
        }

        /// <summary>
        /// Gets or sets the marked increment.
        /// </summary>
        /// <value>The marked increment.</value>
        public decimal? MarkedIncrement
        {
            get { return markedIncrement; }
            set
            {
                if (Equals(markedIncrement, value))
                {
                    return;
                }

                markedIncrement = value;
                RaisePropertyChanged("MarkedIncrement");
            }
        }

        /// <summary>
        /// Gets or sets the value increment.
        /// </summary>
        /// <value>The value increment.</value>
        public decimal? ValueIncrement
        {
            get { return valueIncrement; }
            set
            {
                if (Equals(valueIncrement, value))
                {
                    return;
                }

                valueIncrement = value;
                RaisePropertyChanged("ValueIncrement");
            }
        }

        /// <summary>
        /// Gets or sets the display layout.
        /// </summary>
        /// <value>The display layout.</value>
        public CodeValue DisplayLayout
        {
            get { return DisplayLayoutField; }
            set
            {
                if (Equals(DisplayLayoutField, value))
                {
                    return;
                }

                DisplayLayoutField = value;
                RaisePropertyChanged("DisplayLayout");
                WatchProperty(DisplayLayout, "DisplayLayout");
            }
        }

        private ObservableCollection<Anchor> AnchorsField =
            new ObservableCollection<Anchor>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ScaleDomain"/> class.
        /// </summary>
        public ScaleDomain()
        {
            // A new scale runs from 1 to 10 in steps of 1, for example 1, 2, …, 10 as ten points.
            decimal one = 1;
            decimal ten = 10;

            RepresentationType = RepresentationType.Scale;
            Low = one;
            High = ten;
            MarkedIncrement = one;
            ValueIncrement = one;
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection results = base.GetChildren();

            // Anchors without a category are skipped, so the number of children can be smaller
            // than the number of anchors.
            foreach (Anchor anchor in Anchors)
            {
                if (anchor.Category != null)
                {
                    results.Add(anchor.Category);
                }
            }

            return results;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            int replaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Category)
            {
                // Every anchor is tried, so one category shared by several anchors is replaced in
                // each of them and counted each time.
                foreach (Anchor anchor in Anchors)
                {
                    if (anchor.Category != null)
                    {
                        replaced += VersionableBase.TryReplaceChild(delegate { return anchor.Category; }, x => anchor.Category = x, toReplace, child);
                    }
                }
            }

            return replaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            int removed = base.RemoveChild(child);

            // An anchor whose category is removed stays in the list with only its value, and each
            // match adds one to the count.
            foreach (Anchor anchor in Anchors)
            {
                if (anchor.Category != null && anchor.Category.CompositeId == child)
                {
                    anchor.Category = null;
                    removed++;
                }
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

            // Anchor list changes are reported under "Anchors" before the base members are
            // watched.
            PropagateChildChanges(Anchors, "Anchors");
            base.WatchProperties();
        }
    }

    /// <summary>
    /// An Anchor is a labeled reference point located at a specific place along 
    /// the measurement scale.
    /// </summary>
    public class Anchor
        : NotificationObject
    {
        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        public Category Category
        {
            get { return category; }
            set
            {
                if (Equals(category, value))
                {
                    return;
                }

                category = value;
                // DisplayLabel is made from Category and Value, so a change to either raises it as
                // well.
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Category");
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public decimal? Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value))
                {
                    return;
                }

                this.value = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Value"); 
            }
        }

        public string DisplayLabel
        {
            get
            {
                if (Category != null)
                {
                    return string.Format("{0}: {1}", Value, Category.DisplayLabel);
                }

                // With no value this gives an empty string; with a category it gives a label such
                // as "5: Agree".
                return Value.ToString();
            }
        }

        private Category category;
        private decimal? value;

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
