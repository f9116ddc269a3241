/*
 * Holds statistics for one variable: an optional weight variable, a total response count, a list
 * of summary statistics keyed by type code, and filtered and unfiltered category statistics. The
 * named properties from Minimum to Invalid are views over that one list. Each getter finds the
 * first entry whose type code equals the enum member's name, and each setter adds, updates or
 * removes that entry and then raises its own notification. Replacing the whole list raises a
 * notification for every view. GetChildren, ReplaceChild and RemoveChild expose the referenced
 * variables (main, weight, and each category statistic's filter variable) to the base item-tree
 * protocol.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class VariableStatistic : VersionableBase
    {
        /// <summary>
        /// These back the properties below; only the setters write them, and each setter raises a
        /// notification only on a real change.
        /// </summary>
        Variable _variableReference;
        long? _totalResponses;
        Variable _weightVariable;

        public VariableStatistic()
	    {
            // Do nothing.
	    }

        public Variable VariableReference
        {
            get { return _variableReference; }
            set
            {
                // Equals treats two nulls as equal, so assigning null over null raises nothing.
                // DisplayLabel is notified too because it is built from this reference.
                if (Equals(_variableReference, value))
                {
                    return;
                }
                _variableReference = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("VariableReference");
            }
        }

        public long? TotalResponses
        {
            get { return this._totalResponses; }
            set
            {
                // Both values are boxed before the compare, so null equals null and a value equals
                // the same value; only a different value gets through.
                if (Nullable<long>.Equals(_totalResponses, value))
                {
                    return;
                }
                this._totalResponses = value;
                RaisePropertyChanged("TotalResponses");
            }
        }

        public Variable WeightVariable
        {
            get { return _weightVariable; }
            set
            {
                if (Equals(_weightVariable, value))
                {
                    return;
                }
                _weightVariable = value;
                // The weight variable also appears in DisplayLabel, so that label is notified as
                // well.
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("WeightVariable");
            }
        }

        #region DisplayLabel

        /// <summary>
        /// With no weight, this returns the main variable's best name, or null if there is no main
        /// variable. With both set, names "age" and "wt" give "age (weighted by wt)". With only a
        /// weight, the null part joins as empty and gives " (weighted by wt)".
        /// </summary>
        public override string DisplayLabel
        {
            get
            {
                if (this.WeightVariable == null)
                {
                    return VariableReference?.ItemName.Best;
                }
                return VariableReference?.ItemName.Best + " (weighted by " + this.WeightVariable.ItemName.Best + ")";
            }
        }

        #endregion

        #region SummaryStatistics

        /// <summary>
        /// This is a plain Collection rather than an observable one. Set and Remove raise no
        /// notifications themselves; only the named property setters and the setter below do.
        /// </summary>
        Collection<SummaryStatistic> _summaryStatistics = new Collection<SummaryStatistic>();

        public Collection<SummaryStatistic> SummaryStatistics
        {
            get { return this._summaryStatistics; }
            // Equals here is reference equality, so only a different list instance gets through.
            // Every named view reads this list, so all of them are notified along with the list
            // itself.
            set
            {
                if (Equals(_summaryStatistics, value))
                {
                    return;
                }
                _summaryStatistics = value;
                RaisePropertyChanged("Minimum");
                RaisePropertyChanged("Maximum");
                RaisePropertyChanged("Mean");
                RaisePropertyChanged("StandardDeviation");
                RaisePropertyChanged("Valid");
                RaisePropertyChanged("Kurtosis");
                RaisePropertyChanged("Skewness");
                RaisePropertyChanged("Variance");
                RaisePropertyChanged("Invalid");
                RaisePropertyChanged("SummaryStatistics");
            }
        }

        #endregion

        #region CategoryStatistics

        /// <summary>
        /// Only this unfiltered list decides HasCategoryStatistics. Both lists are searched for
        /// filter variables in the child methods below.
        /// </summary>
        ObservableCollection<CategoryStatistics> UnfilteredCategoryStatisticsField = new ObservableCollection<CategoryStatistics>();
        public ObservableCollection<CategoryStatistics> UnfilteredCategoryStatistics
        {
            get { return this.UnfilteredCategoryStatisticsField; }
        }

        ObservableCollection<CategoryStatistics> FilteredCategoryStatisticsField = new ObservableCollection<CategoryStatistics>();
        public ObservableCollection<CategoryStatistics> FilteredCategoryStatistics
        {
            get { return this.FilteredCategoryStatisticsField; }
        }
        #endregion

        #region Explicit Summary Statistics

        public double? Minimum
        {
            get
            {
                // The enum member's name becomes the type code for the lookup. A missing entry
                // yields null rather than zero.
                var minStat = GetSummaryStatistic(SummaryStatisticType.Minimum.ToString());
                return minStat != null ? (double?)minStat.Value : null;
            }
            set
            {
                // The compare is against the value derived from the list. So assigning null when
                // no Minimum entry exists, or assigning the stored number again, changes nothing
                // and raises nothing.
                if (Nullable<double>.Equals(Minimum, value))
                {
                    return;
                }
                // Through SetOrRemove, an existing entry keeps its IsWeighted flag. A new entry
                // gets the default flag.
                SetOrRemove(SummaryStatisticType.Minimum, value);
                RaisePropertyChanged("Minimum");
            }
        }

        public double? Maximum
        {
            get
            {
                var maxStat = GetSummaryStatistic(SummaryStatisticType.Maximum.ToString());
                return maxStat != null ? (double?)maxStat.Value : null;
            }
            set
            {
                if (Nullable<double>.Equals(Maximum, value))
                {
                    return;
                }
                SetOrRemove(SummaryStatisticType.Maximum, value);
                RaisePropertyChanged("Maximum");
            }
        }

        public double? Mean
        {
            get
            {
                var meanStat = GetSummaryStatistic(SummaryStatisticType.Mean.ToString());
                return meanStat != null ? (double?)meanStat.Value : null;
            }
            set
            {
                if (Nullable<double>.Equals(Mean, value))
                {
                    return;
                }
                SetOrRemove(SummaryStatisticType.Mean, value);
                RaisePropertyChanged("Mean");
            }
        }

        public double? StandardDeviation
        {
            get
            {
                var sdStat = GetSummaryStatistic(SummaryStatisticType.StandardDeviation.ToString());
                return sdStat != null ? (double?)sdStat.Value : null;
            }
            set
            {
                if (Nullable<double>.Equals(StandardDeviation, value))
                {
                    return;
                }
                SetOrRemove(SummaryStatisticType.StandardDeviation, value);
                RaisePropertyChanged("StandardDeviation");
            }
        }


        public double? Valid
        {
            get
            {
                // The Valid view reads entries typed ValidCases, so the property name and the
                // stored type code differ.
                var validStat = GetSummaryStatistic(SummaryStatisticType.ValidCases.ToString());
                return validStat != null ? (double?)validStat.Value : null;
            }
            set
            {
                if (Nullable<double>.Equals(Valid, value))
                {
                    return;
                }
                SetOrRemove(SummaryStatisticType.ValidCases, value);
                RaisePropertyChanged("Valid");
            }
        }

        /// <summary>
        /// This updates only the first matching entry, overwriting both its value and its weighted
        /// flag; otherwise it appends a new entry. For example, Set(Mean, 3.5, true) on a list
        /// without Mean appends {Mean, 3.5, weighted}. A later Set(Mean, 4.0) updates that same
        /// entry to 4.0 and resets it to unweighted.
        /// </summary>
        public void Set(SummaryStatisticType statType, double value, bool isWeighted = false)
        {
            var foundStat = GetSummaryStatistic(statType.ToString());
            if (foundStat != null)
            {
                foundStat.Value = value;
                foundStat.IsWeighted = isWeighted;
            }
            else
            {
                SummaryStatistics.Add(new SummaryStatistic()
                                                  {
                                                      SummaryStatisticType = statType.ToString(),
                                                      Value = value,
                                                      IsWeighted = isWeighted
                                                  });
            }
        }

        /// <summary>
        /// This returns the first matching entry's value, or null when no entry has that type code.
        /// </summary>
        public double? Get(SummaryStatisticType statType)
        {
            var foundStat = GetSummaryStatistic(statType.ToString());
            return foundStat?.Value;
        }

        /// <summary>
        /// Every matching entry is removed, not just the first. Entries with a blank type code are
        /// skipped.
        /// </summary>
        public void Remove(SummaryStatisticType statType)
        {
            for (var i = 0; i < SummaryStatistics.Count; i++)
            {
                if (!CodeValue.IsNullOrWhiteSpace(SummaryStatistics[i].SummaryStatisticType) &&
                    SummaryStatistics[i].SummaryStatisticType.Value == statType.ToString())
                {
                    SummaryStatistics.RemoveAt(i);
                    // Stepping back keeps the entry that shifted into slot i from being skipped.
                    // For example, [Mean, Mean, Max] goes to [Mean, Max] and then to [Max] when
                    // removing Mean.
                    i--;
                }
            }
        }

        /// <summary>
        /// A null value removes every entry of the type. Otherwise this acts like Set but leaves an
        /// existing entry's IsWeighted untouched.
        /// </summary>
        void SetOrRemove(SummaryStatisticType statType, double? value)
        {
            if (value == null)
            {
                Remove(statType);
                return;
            }

            var foundStat = GetSummaryStatistic(statType.ToString());
            if (foundStat != null)
            {
                foundStat.Value = value.Value;
            }
            else
            {
                SummaryStatistics.Add(new SummaryStatistic()
                {
                    SummaryStatisticType = statType.ToString(),
                    Value = value.Value
                });
            }
        }

        public double? Kurtosis
        {
            // Kurtosis, Skewness and Variance use Set and Remove directly. Because Set's
            // isWeighted defaults to false, assigning through these properties marks an existing
            // entry as unweighted, unlike Minimum and the other SetOrRemove-based views.
            get { return Get(SummaryStatisticType.Kurtosis); }
            set
            {
                if (Nullable<double>.Equals(Kurtosis, value))
                {
                    return;
                }
                if (value.HasValue)
                {
                    Set(SummaryStatisticType.Kurtosis, value.Value);
                }
                else
                {
                    Remove(SummaryStatisticType.Kurtosis);
                }
                RaisePropertyChanged("Kurtosis");
            }
        }

        public double? Skewness
        {
            get { return Get(SummaryStatisticType.Skewness); }
            set
            {
                if (Nullable<double>.Equals(Skewness, value))
                {
                    return;
                }
                if (value.HasValue)
                {
                    Set(SummaryStatisticType.Skewness, value.Value);
                }
                else
                {
                    Remove(SummaryStatisticType.Skewness);
                }
                RaisePropertyChanged("Skewness");
            }
        }

        public double? Variance
        {
            get { return Get(SummaryStatisticType.Variance); }
            set
            {
                if (Nullable<double>.Equals(Variance, value))
                {
                    return;
                }
                if (value.HasValue)
                {
                    Set(SummaryStatisticType.Variance, value.Value);
                }
                else
                {
                    Remove(SummaryStatisticType.Variance);
                }
                RaisePropertyChanged("Variance");
            }
        }

        public double? Invalid
        {
            get
            {
                var invalidStat = GetSummaryStatistic(SummaryStatisticType.InvalidCases.ToString());
                return invalidStat != null ? (double?)invalidStat.Value : null;
            }
            set
            {
                if (Nullable<double>.Equals(Invalid, value))
                {
                    return;
                }
                // The Invalid view stores entries typed InvalidCases.
                SetOrRemove(SummaryStatisticType.InvalidCases, value);
                RaisePropertyChanged("Invalid");
            }
        }

        #endregion

        /// <summary>
        /// This is a linear scan that returns the first entry with a non-blank type code whose
        /// Value matches, or null if none matches. Later duplicates are never seen by the getters.
        /// </summary>
        SummaryStatistic GetSummaryStatistic(CodeValue type)
        {
            return
                this.SummaryStatistics.Where(
                    s => !CodeValue.IsNullOrWhiteSpace(s.SummaryStatisticType) && s.SummaryStatisticType.Value == type.Value).
                    FirstOrDefault();
        }

        /// <summary>
        /// Filtered category statistics are ignored here, so a statistic with only filtered entries
        /// reports false.
        /// </summary>
        public bool HasCategoryStatistics
        {
            get { return this.UnfilteredCategoryStatistics.Count > 0; }
        }

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.VariableStatistic;
            }
        }

        /// <summary>
        /// The order is base children, then the main variable, then the weight variable, then
        /// filter variables from the filtered and then the unfiltered category statistics. Nulls
        /// are skipped. A variable used in several slots is added once per slot, because this
        /// method does not check for duplicates.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var childItemCollection = base.GetChildren();

            if (VariableReference != null)
            {
                childItemCollection.Add(VariableReference);
            }

            if (this.WeightVariable != null)
            {
                childItemCollection.Add(this.WeightVariable);
            }

            foreach (var stat in this.FilteredCategoryStatistics)
            {
                if (stat.FilterVariable != null)
                {
                    childItemCollection.Add(stat.FilterVariable);
                }
            }

            foreach (var stat in this.UnfilteredCategoryStatistics)
            {
                if (stat.FilterVariable != null)
                {
                    childItemCollection.Add(stat.FilterVariable);
                }
            }

            return childItemCollection;
        }

        /// <summary>
        /// Only Variable items can fill these slots, so any other type returns just the base count.
        /// Each slot gets its own TryReplaceChild call with a getter and setter pair, and the count
        /// sums every call's result.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            Debug.Assert(child != null, "'child' must not be a null reference (Nothing in Visual Basic).");
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Variable)
            {
                // Variable reference.
                count += TryReplaceChild(() => VariableReference,
                    x => VariableReference = x,
                    toReplace,
                    child);

                // Weight variable.
                count += TryReplaceChild(() => WeightVariable,
                    x => WeightVariable = x,
                    toReplace,
                    child);

                // Filter variables.
                foreach (var stat in this.FilteredCategoryStatistics)
                {
                    count += TryReplaceChild(() => stat.FilterVariable,
                                             x => stat.FilterVariable = x,
                                             toReplace,
                                             child);
                }

                // Unfiltered filter variables.
                foreach (var stat in this.UnfilteredCategoryStatistics)
                {
                    count += TryReplaceChild(() => stat.FilterVariable,
                                             x => stat.FilterVariable = x,
                                             toReplace,
                                             child);
                }
            }

            return count;
        }

        /// <summary>
        /// Each slot whose variable's CompositeId equals the given identifier is cleared to null
        /// and adds one. For example, a variable used as the main reference and as the filter
        /// variable of two filtered statistics gives the base count plus 3. Clearing the reference
        /// or weight goes through their setters, so DisplayLabel is notified.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            Debug.Assert(child != null, "'child' must not be a null reference (Nothing in Visual Basic).");
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.RemoveChild(child);

            // If the child is referenced in any property, remove it.

            // Variable reference.
            if (VariableReference != null && VariableReference.CompositeId == child)
            {
                this.VariableReference = null;
                count++;
            }

            // Weight variable.
            if (this.WeightVariable != null && this.WeightVariable.CompositeId == child)
            {
                this.WeightVariable = null;
                count++;
            }

            // Filtered filter variables.
            foreach (var stat in this.FilteredCategoryStatistics)
            {
                if (stat.FilterVariable != null && stat.FilterVariable.CompositeId == child)
                {
                    stat.FilterVariable = null;
                    count++;
                }
            }

            // Unfiltered filter variables.
            foreach (var stat in this.UnfilteredCategoryStatistics)
            {
                if (stat.FilterVariable != null && stat.FilterVariable.CompositeId == child)
                {
                    stat.FilterVariable = null;
                    count++;
                }
            }
            return count;
		}

        protected override void WatchProperties()
        {
            // Don't bother going further if this isn't tracking changes anyway.
            if (DisableChangeTracking)
            {
                return;
            }

            // Only the two category lists are registered here; SummaryStatistics is not. The base
            // is called last.
            PropagateChildChanges(this.UnfilteredCategoryStatistics, "UnfilteredCategoryStatistics");
            PropagateChildChanges(this.FilteredCategoryStatistics, "FilteredCategoryStatistics");

            base.WatchProperties();
        }
    }
}
