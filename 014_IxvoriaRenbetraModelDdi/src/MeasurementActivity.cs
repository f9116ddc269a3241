/*
 * Wraps a single Measurement as an activity, listing it as its one extra child and borrowing its
 * header and display label. The Measurement setter also raises Header and DisplayLabel, because
 * both getters read from the wrapped measurement. ReplaceChild and RemoveChild let the parent tree
 * swap or drop the measurement by identifier. They clear or set the reference through the setter
 * so that the same notifications fire.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class MeasurementActivity : ActivityBase, IVisitable
    {
        /// <summary>
        /// The item type is MeasurementConstruct, which is distinct from the MeasurementItem type
        /// of the wrapped Measurement.
        /// </summary>
        public override System.Guid ItemType { get { return DdiItemType.MeasurementConstruct; } }

        public Measurement Measurement
        { 
            get => measurementItemField;
            set
            {
                if (Equals(measurementItemField, value))
                {
                    return;
                }

                measurementItemField = value;
                // Header and DisplayLabel have no setters and depend on the wrapped measurement,
                // so they are raised here alongside Measurement.
                RaisePropertyChanged(nameof(Header));
                RaisePropertyChanged(nameof(DisplayLabel));
                RaisePropertyChanged(nameof(Measurement));
            }
        }
        private Measurement measurementItemField;

        public CodeValue AnalysisUnit
        {
            get => AnalysisUnitField;
            set
            {
                if (Equals(AnalysisUnitField, value))
                {
                    return;
                }
                AnalysisUnitField = value;
                RaisePropertyChanged(nameof(AnalysisUnit));
                // After notifying, the new code value is handed to WatchProperty under this
                // property's name. ResponseUnit below follows the same steps.
                WatchProperty(AnalysisUnit, nameof(AnalysisUnit));
            }
        }
        private CodeValue AnalysisUnitField;

        public CodeValue ResponseUnit
        {
            get => ResponseUnitField;
            set
            {
                if (Equals(ResponseUnitField, value))
                {
                    return;
                }
                ResponseUnitField = value;
                RaisePropertyChanged(nameof(ResponseUnit));
                WatchProperty(ResponseUnit, nameof(ResponseUnit));
            }
        }
        private CodeValue ResponseUnitField;

        /// <summary>
        /// This is a public static field rather than a constant, so its value is shared by every
        /// instance and can be reassigned.
        /// </summary>
        public static string MultipleChoiceLayoutKey = "extension:MultipleChoiceLayout";

        public MultipleChoiceLayout? MultipleChoiceLayout
        {
            get => multipleChoiceLayoutField;
            set
            {
                if (Equals(multipleChoiceLayoutField, value))
                {
                    return;
                }

                multipleChoiceLayoutField = value;
                RaisePropertyChanged(nameof(MultipleChoiceLayout));
            }
        }
        /// <summary>
        /// A null value means no layout has been chosen. Equals on the nullable treats two nulls as
        /// equal, so clearing an already-clear value raises nothing.
        /// </summary>
        private MultipleChoiceLayout? multipleChoiceLayoutField;

        [NoDiff]
        public override string Header
        {
            get
            {
                // For example, a measurement whose description plain text is empty or only spaces
                // falls back to base.Header, just as having no measurement does.
                if (Measurement == null) { return base.Header; }
                if (string.IsNullOrWhiteSpace(Measurement.Description.CurrentPlainText) == false) { return Measurement.Description.CurrentPlainText; }
                return base.Header;
            }
        } 

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();
            if (Measurement != null)
            {
                children.Add(Measurement);
            }

            return children;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            int replaceCount = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.MeasurementItem)
            {
                // This branch returns only the count from TryReplaceChild, so any count from
                // base.ReplaceChild is not included for a measurement replacement.
                return TryReplaceChild(() => Measurement, (x) => { Measurement = x; }, toReplace, child);
            }

            return replaceCount;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            int removeCount = base.RemoveChild(child);

            // The match is by CompositeId. Clearing through the setter raises Header, DisplayLabel
            // and Measurement, and the removal adds one to the count.
            if (Measurement != null && Measurement.CompositeId == child)
            {
                Measurement = null;
                removeCount++;
            }

            return removeCount;
        }

        public override string DisplayLabel
        {
            get
            {
                // The wrapped measurement's label takes precedence whenever one is set.
                if (Measurement != null) { return Measurement.DisplayLabel; }

                return base.DisplayLabel;
            }
        }

        protected override void WatchProperties()
        {
            // There are no members of this class to register, so the method only honours the
            // global switch before deferring to base.
            if (VersionableBase.DisableChangeTracking) { return; }

            base.WatchProperties();
        }
    }
}
