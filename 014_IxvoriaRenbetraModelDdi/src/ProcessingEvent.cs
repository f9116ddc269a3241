/*
 * Describes a processing event as two Operation objects, one for control and one for cleaning,
 * plus four multilingual text fields on weighting, response rate, sampling error and other
 * appraisal. Each operation setter ignores a value equal to the current one. Otherwise it stores
 * the value, passes it to WatchProperty and raises a change under the property's name. When change
 * tracking is enabled, WatchProperties registers all six members under those same names.
 * GetChildren adds the organizations of both operations to the children reported by the base
 * class.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Serilog;

namespace Ixvoria.Renbetra.Model.Ddi
{
    [ExcludeFromCodeCoverage]
    public class ProcessingEvent : DescribableBase, IDescribable
    {
        /// <summary>
        /// Starts as a new Operation, so GetChildren and WatchProperties have an object to read
        /// from the moment of construction.
        /// </summary>
        private Operation controlOperation = new Operation();

        public Operation ControlOperation
        {
            get
            {
                return this.controlOperation;
            }
            set
            {
                // Object.Equals is true when both are null, both are the same reference, or
                // Operation's Equals says so. In that case nothing is watched or raised again.
                if (Object.Equals(this.controlOperation, value))
                {
                    return;
                }

                this.controlOperation = value;
                // Uses the name "ControlOperation", which WatchProperties also uses, so the object
                // registered on assignment and the one registered on a full watch go under the
                // same key.
                this.WatchProperty(value, "ControlOperation");
                this.RaisePropertyChanged("ControlOperation");
            }
        }

        private Operation cleaningOperation = new Operation();

        public Operation CleaningOperation
        {
            get
            {
                return this.cleaningOperation;
            }
            set
            {
                if (Object.Equals(this.cleaningOperation, value))
                {
                    return;
                }

                this.cleaningOperation = value;
                this.WatchProperty(value, "CleaningOperation");
                this.RaisePropertyChanged("CleaningOperation");
            }
        }

        /// <summary>
        /// Only Weighting turns on SupportsFormatting; the other three text fields use a default
        /// MultilingualString.
        /// </summary>
        private MultilingualString WeightingField = new MultilingualString { SupportsFormatting = true };

        /// <summary>
        /// The property is get-only, so one instance lasts for the object's lifetime. Callers edit
        /// its content rather than replace it, and WatchProperties always sees the same object.
        /// </summary>
        public MultilingualString Weighting
        {
            get
            {
                return this.WeightingField;
            }
        }

        private MultilingualString ResponseRateDescriptionField = new MultilingualString();

        public MultilingualString ResponseRateDescription
        {
            get
            {
                return this.ResponseRateDescriptionField;
            }
        }

        private MultilingualString SamplingErrorField = new MultilingualString();

        public MultilingualString SamplingError
        {
            get
            {
                return this.SamplingErrorField;
            }
        }

        private MultilingualString OtherAppraisalProcessField = new MultilingualString();

        public MultilingualString OtherAppraisalProcess
        {
            get
            {
                return this.OtherAppraisalProcessField;
            }
        }

        public ProcessingEvent() : base()
        {
        }

        /// <summary>
        /// Delegates to ToString, so every processing event shows the same fixed label.
        /// </summary>
        public override string DisplayLabel
        {
            get
            {
                return this.ToString();
            }
        }

        public override string ToString()
        {
            return "Processing Event";
        }

        public override System.Guid ItemType
        {
            get
            {
                return DdiItemType.ProcessingEvent;
            }
        }

        /// <summary>
        /// Children come in this order: base items, then each control organization, then each
        /// cleaning organization. For example, if control holds A and B and cleaning holds B, Add
        /// is called for A, B and then B again.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            foreach (var org in this.ControlOperation.Organizations)
            {
                children.Add(org);
            }

            foreach (var org in this.CleaningOperation.Organizations)
            {
                children.Add(org);
            }

            return children;
        }

        /// <summary>
        /// Override the default behavior to watch properties under this object.
        /// </summary>
        protected override void WatchProperties()
        {
            // Don't watch unless change tracking is on.
            if (VersionableBase.DisableChangeTracking)
            {
                // Returning here also skips base.WatchProperties, so nothing at all is registered
                // while tracking is disabled.
                return;
            }

            this.WatchProperty(this.ControlOperation, "ControlOperation");
            this.WatchProperty(this.CleaningOperation, "CleaningOperation");
            this.WatchProperty(this.Weighting, "Weighting");
            this.WatchProperty(this.ResponseRateDescription, "ResponseRateDescription");
            this.WatchProperty(this.SamplingError, "SamplingError");
            this.WatchProperty(this.OtherAppraisalProcess, "OtherAppraisalProcess");

            // The base registration runs after this class's six members.
            base.WatchProperties();
        }

    }
}
