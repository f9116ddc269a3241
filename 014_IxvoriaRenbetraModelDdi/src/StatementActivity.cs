using System;
using System.Diagnostics;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Corresponds to the reusable complex type StatementItemType in DDI 3.2.
    /// </summary>
    /// <remarks>
    /// The StatementType has two elements in common with the QuestionType, 
    /// but must be separate from the QuestionType due to the large number 
    /// of differences.  For example, StatementType does not use the Concept, 
    /// QuestionItemReference, LiteralQuestion, ConceptualQuestion, Instruction 
    /// and NumericTypeCode elements that are available in QuestionType.  
    /// The ResponseCardinality element is also not included in StatementType.
    /// </remarks>
    public class StatementActivity : ActivityBase, IVisitable 
    {
        /// <summary> 
        /// Corresponds to the InterviewerInstructions element of a DDI StatementType (see DDI 3.2)
        /// </summary>
        private MultilingualString InterviewerInstructionsField = new MultilingualString();
        /// <summary> 
        /// Corresponds to the StatementText element of a DDI StatementType (see DDI 3.2)
        /// </summary>
        private MultilingualString StatementTextField = new MultilingualString();
        private TimeSpan EstimatedTimeField;

        /// <summary>
        /// Identifies this item as a statement item in the type registry.
        /// </summary>
        public override Guid ItemType => DdiItemType.StatementItem;

        public MultilingualString InterviewerInstructions
        {
            [DebuggerStepThrough]
            get { return InterviewerInstructionsField; }
            set
            {
                // Equals is reference or overridden equality, so a different instance with the
                // same text still replaces the old one. The old instance's handler that feeds
                // Header is not moved to the new one.
                if (Equals(InterviewerInstructionsField, value)) return;
                InterviewerInstructionsField = value;
                RaisePropertyChanged("InterviewerInstructions");
            }
        }

        public MultilingualString StatementText
        {
            [DebuggerStepThrough]
            get { return StatementTextField; }
            set
            {
                if (Equals(StatementTextField, value)) return;
                StatementTextField = value;
                // Header is derived from StatementText, so it is notified first.
                RaisePropertyChanged("Header");
                RaisePropertyChanged("StatementText");
            }
        }

        public StatementActivity() : base()
        {
            if (!DisableChangeTracking) 
                StatementText.PropertyChanged += (s, e) => OnPropertyChanged("Header");
        }

        public TimeSpan EstimatedTime 
        { 
            [DebuggerStepThrough]
            get { return EstimatedTimeField;}
            set
            {
                // Equal durations are ignored, so no notification is raised for them.
                if (TimeSpan.Equals(EstimatedTimeField, value)) return;
                EstimatedTimeField = value;
                OnPropertyChanged(nameof(EstimatedTime));
            }
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new System.ArgumentNullException(nameof(child));
            int replacements = 0;

            replacements += base.ReplaceChild(toReplace, child);

            return replacements;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if(child == null) throw new System.ArgumentNullException(nameof(child));

            return base.RemoveChild(child);
        }

        public override string Header
        {
            get
            {
                // A whitespace-only statement text falls back to the base header.
                if (!string.IsNullOrWhiteSpace(this.StatementText.CurrentPlainText))
                {
                    return this.StatementText.CurrentPlainText;
                }
                return base.Header;
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;
            WatchProperty(InterviewerInstructions, "InterviewerInstructions");
            WatchProperty(StatementText, "StatementText");
            base.WatchProperties();
        }
    }
}
