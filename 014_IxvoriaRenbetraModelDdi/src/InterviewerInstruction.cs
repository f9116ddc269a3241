using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// And Instruction is a direction that pertains to processing or methodology. 
    /// It includes instructions to interviewer, coders, or other staff regarding data keying or data preparation activities. 
    /// An example might be: "Interview adults only."
    /// </summary>
    public class InterviewerInstruction : DescribableBase, ISummaryText
    {
        /// <summary>
        /// Reports the item type as Instruction, not InterviewerInstruction, so lookups by type and
        /// any parent's ChildTypesAccepted check must use DdiItemType.Instruction.
        /// </summary>
        public override Guid ItemType
        {
            get { return DdiItemType.Instruction; }
        }

        /// <summary>
        /// The content of the interviewer instruction.
        /// </summary>
        public MultilingualString Instructions
        {
            get { return instructionsField; }
            set
            {
                if (object.Equals(instructionsField, value))
                    return;

                instructionsField = value;
                // Summary returns Instructions, so listeners bound to Summary are told as well,
                // before the Instructions notice.
                RaisePropertyChanged("Summary");
                RaisePropertyChanged("Instructions");
            }
        }
        private MultilingualString instructionsField = new MultilingualString();

        public InterviewerInstruction()
            : base()
        {
            
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();
            return children;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            int replaced = base.ReplaceChild(toReplace, child);

            return replaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            // A null identifier is rejected before the base class sees it.
            if (child == null)
                throw new ArgumentNullException("child");

            int removed = base.RemoveChild(child);
            return removed;
        }
        
        /// <summary>
        /// Read-only view for ISummaryText; it always returns the same object as Instructions.
        /// </summary>
        public MultilingualString Summary
        {
            get { return Instructions; }
        }


        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            WatchProperty(Instructions, "Instructions");
            // Summary is watched under its own name even though it is the same object as
            // Instructions, so one edit is reported under both names.
            WatchProperty(Summary, "Summary");

            base.WatchProperties();
        }
    }
}
