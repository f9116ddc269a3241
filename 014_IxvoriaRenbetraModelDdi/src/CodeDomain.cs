/*
 * A response domain whose answers are codes taken from a code list, a statistical classification,
 * or both. ToString and GetLabelsAsCodes consult Codes first and fall back to Classification.
 * Child maintenance calls ResponseDomain's out-parameter handling first and then adds counts for
 * the two references. WatchProperties re-attaches watchers to both references whenever change
 * tracking is enabled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data constraints for Code Response Domains.
    /// </summary>
    public class CodeDomain
        : ResponseDomain
    {
        private CodeList codes;
        private StatisticalClassification classification;

        /// <summary>
        /// Gets or sets the type of the multiple choice.
        /// </summary>
        /// <value>Whether the domain allows only one choice or multiple choice.</value>
        public MultipleChoiceType MultipleChoiceType
        {
            get { return multipleChoiceType; }
            set
            {
                if (multipleChoiceType == value)
                {
                    return;
                }

                multipleChoiceType = value;
                RaisePropertyChanged("MultipleChoiceType");
            }
        }

        /// <summary>
        /// Gets or sets the select up to number.
        /// </summary>
        /// <value>The select up to number.</value>
        public int? SelectUpTo
        {
            get { return selectUpTo; }
            set
            {
                // Equals compares the nullable values, so null equals null and 3 equals 3. Only a
                // real change, including to or from null, raises SelectUpTo.
                if (Equals(selectUpTo, value))
                {
                    return;
                }

                selectUpTo = value;
                RaisePropertyChanged("SelectUpTo");
            }
        }

        /// <summary>
        /// Gets or sets the code list.
        /// </summary>
        /// <value>The code list.</value>
        public CodeList Codes
        {
            get { return codes; }
            set
            {
                if (Equals(codes, value))
                {
                    return;
                }

                codes = value;
                RaisePropertyChanged("Codes");
                // The new list is passed to WatchProperty under the name Codes right after the
                // notification, so a replaced list is registered as well.
                WatchProperty(Codes, "Codes");
            }
        }

        /// <summary>
        /// Gets or sets the statistical classification.
        /// </summary>
        /// <value>The statistical classification.</value>
        public StatisticalClassification Classification
        {
            get { return classification; }
            set
            {
                if (Equals(classification, value))
                {
                    return;
                }

                classification = value;
                RaisePropertyChanged("Classification");
                WatchProperty(Classification, "Classification");
            }
        }

        private MultipleChoiceType multipleChoiceType;
        private int? selectUpTo;

        /// <summary>
        /// Initializes a new instance of the <see cref="CodeDomain"/> class.
        /// </summary>
        public CodeDomain()
        {
            // A new code domain starts as SelectOne with the Code representation type, and both
            // values are set through their setters.
            MultipleChoiceType = MultipleChoiceType.SelectOne;
            RepresentationType = RepresentationType.Code;
        }

        public override string ToString()
        {
            // Codes wins when both sources are set. With neither set, the fixed label Code is
            // returned.
            if (Codes != null)
            {
                return Codes.DisplayLabel;
            }

            if (Classification != null)
            {
                return Classification.DisplayLabel;
            }

            return "Code";
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection results = base.GetChildren();

            if (Codes != null)
            {
                results.Add(Codes);
            }

            if (Classification != null)
            {
                results.Add(Classification);
            }

            return results;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            int replaced = base.ReplaceChild(toReplace, child);

            // Replacement needs an existing reference of the matching item type, unlike removal. A
            // CodeList child can only replace Codes, and only when Codes is already set.
            if (child.ItemType == DdiItemType.CodeList && Codes != null)
            {
                replaced += VersionableBase.TryReplaceChild(delegate { return Codes; }, x => Codes = x, toReplace, child);
            }

            if (child.ItemType == DdiItemType.StatisticalClassification && Classification != null)
            {
                replaced += VersionableBase.TryReplaceChild(delegate { return Classification; }, x => Classification = x, toReplace, child);
            }

            return replaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            int removed = base.RemoveChild(child);

            // Both checks run, so one identifier matching both references adds 2. Each clear goes
            // through its setter and raises a change.
            if (Codes != null && Codes.CompositeId == child)
            {
                Codes = null;
                removed++;
            }

            if (Classification != null && Classification.CompositeId == child)
            {
                Classification = null;
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Gets a flat collection containing code values and their labels.
        /// </summary>
        public Collection<Code> GetLabelsAsCodes()
        {
            // The code list result is returned as GetFlattenedCodes gives it. Classification items
            // are converted instead, and with no source an empty collection is returned rather
            // than null.
            if (Codes != null)
            {
                return Codes.GetFlattenedCodes();
            }

            if (Classification != null)
            {
                var items = Classification.GetAllClassificationItems();

                var results = new Collection<Code>();

                foreach (var item in items)
                {
                    // Each classification item becomes a new Code carrying its Value and a fresh
                    // Category, and the item's label is passed to Copy on that category's Label. A
                    // classification with 5 items yields 5 Codes, in the order
                    // GetAllClassificationItems returns them.
                    Code ourItem = new Code { Value = item.Value, Category = new Category() };
                    ourItem.Category.Label.Copy(item.Label);
                    results.Add(ourItem);
                }

                return results;
            }

            return new Collection<Code>();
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

            // Both references are watched here as well as in their setters, before the base
            // watches the shared ResponseDomain properties.
            WatchProperty(Codes, "Codes");
            WatchProperty(Classification, "Classification");
            base.WatchProperties();
        }
    }
}
