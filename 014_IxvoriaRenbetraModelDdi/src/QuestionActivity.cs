using System;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a Question Construct used within a sequence that was built using the PipingSequence model.
    /// </summary>
    /// <remarks>
    /// <para>The PipingSequence was a 1 dimensional sequence of QuestionConstructs. Since DDI 3.2, we have a more general dimensional system for building designs. In DDI 3.2 a Question Construct has all the semantics of DDI 3.1’s era question construct while also allowing for multiple response domains.</para>
    /// </remarks>
    public class QuestionActivity : ActivityBase, IVisitable
    {
        private Question question;
        private QuestionGrid questionGrid;
        private QuestionBlock questionBlock;
        private CodeValue AnalysisUnitField;
        private CodeValue ResponseUnitField;
        private MultipleChoiceLayout? multipleChoiceLayout;

        /// <inheritdoc />
        public override Guid ItemType => DdiItemType.QuestionConstruct;

        /// <summary>
        /// Contains extra metadata about a multiple choice question's layout
        /// within a questionnaire.
        /// </summary>
        /// <remarks>
        /// DDI 3.2 does not support multiple choice layout except as an
        /// extension. This Key is the standard Renbetra uses for the
        /// MultipleChoiceLayout extension.
        /// </remarks>
        public static string MultipleChoiceLayoutKey = "extension:MultipleChoiceLayout";

        /// <summary>
        /// The question being referenced by this QuestionConstruct.
        /// </summary>
        public Question Question
        {
            get
            {
                return question;
            }
            set
            {
                if (Equals(question, value))
                {
                    return;
                }

                // Header and DisplayLabel are derived from the question, so both are announced
                // along with the question itself.
                question = value;
                RaisePropertyChanged(nameof(Header));
                RaisePropertyChanged(nameof(DisplayLabel));
                RaisePropertyChanged(nameof(Question));
            }
        }

        /// <summary>
        /// The question grid being referenced by this QuestionConstruct.
        /// </summary>
        public QuestionGrid QuestionGrid
        {
            get
            {
                return questionGrid;
            }
            set
            {
                if (Equals(questionGrid, value))
                {
                    return;
                }

                // Only DisplayLabel depends on the grid; Header reads the question alone.
                questionGrid = value;
                RaisePropertyChanged(nameof(DisplayLabel));
                RaisePropertyChanged(nameof(QuestionGrid));
            }
        }

        /// <summary>
        /// The question block being referenced by this QuestionConstruct.
        /// </summary>
        public QuestionBlock QuestionBlock
        {
            get
            {
                return questionBlock;
            }
            set
            {
                if (Equals(questionBlock, value))
                {
                    return;
                }

                // Only DisplayLabel depends on the block; Header reads the question alone.
                questionBlock = value;
                RaisePropertyChanged(nameof(DisplayLabel));
                RaisePropertyChanged(nameof(QuestionBlock));
            }
        }

        /// <summary>
        /// Metadata about the cognitive task that is the driving force behind the question.
        /// </summary>
        public CodeValue AnalysisUnit
        {
            get { return AnalysisUnitField; }
            set
            {
                if (Equals(AnalysisUnitField, value))
                {
                    return;
                }
                // A watcher is registered on each new value so edits inside the code value are
                // reported; previous values are not unwatched here.
                AnalysisUnitField = value;
                RaisePropertyChanged(nameof(AnalysisUnit));
                WatchProperty(AnalysisUnit, nameof(AnalysisUnit));
            }
        }

        /// <summary>
        /// The focus of the person who is responding to the question. A person using a survey creates their own “image” in relationship to the survey which is in turn based on how they identify themselves. That image is how they are viewing the survey. What they see. The prime “lens” that is operating can be thought of as the Response Unit. In typical household surveys, the respondent is asked about more than themselves. The response unit thus represents the prime unit being reported. e.g. “This person is a Person”. Could be presented in UML as a “link” to a metadata class.
        /// </summary>
        public CodeValue ResponseUnit
        {
            get { return ResponseUnitField; }
            set
            {
                if (Equals(ResponseUnitField, value))
                {
                    return;
                }
                // As with AnalysisUnit, each assigned value gets its own watcher.
                ResponseUnitField = value;
                RaisePropertyChanged(nameof(ResponseUnit));
                WatchProperty(ResponseUnit, nameof(ResponseUnit));
            }
        }

        /// <summary>
        /// Specifies the multiple choice layout hint in a questionnaire.
        /// </summary>
        /// <remarks>
        /// DDI 3.2 does not support multiple choice layout except as an
        /// extension. This field is the standard Renbetra uses for the
        /// MultipleChoiceLayout extension.
        /// </remarks>
        public MultipleChoiceLayout? MultipleChoiceLayout
        {
            get
            {
                return multipleChoiceLayout;
            }
            set
            {
                // Equals on the nullable value treats two nulls as equal, so clearing an already
                // empty layout raises nothing.
                if (Equals(multipleChoiceLayout, value))
                {
                    return;
                }

                multipleChoiceLayout = value;
                OnPropertyChanged(nameof(MultipleChoiceLayout));
            }
        }

        /// <inheritdoc />
        [NoDiff]
        public override string Header
        {
            get
            {
                if (Question == null)
                {
                    return base.Header;
                }
                // The question's plain text is used only when it has visible characters;
                // whitespace-only text falls back to the base header.
                if (string.IsNullOrWhiteSpace(Question.QuestionText.CurrentPlainText) == false)
                {
                    return Question.QuestionText.CurrentPlainText;
                }
                return base.Header;
            }
        }

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            if (Question != null)
            {
                children.Add(Question);
            }
            if (QuestionBlock != null)
            {
                children.Add(QuestionBlock);
            }
            if (QuestionGrid != null)
            {
                children.Add(QuestionGrid);
            }

            return children;
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }

            var count = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.QuestionItem)
            {
                // These branches return only the result of the typed replacement and discard the
                // count from the base call.
                return TryReplaceChild(() => Question, x => Question = x, toReplace, child);
            }

            if (child.ItemType == DdiItemType.QuestionGrid)
            {
                return TryReplaceChild(() => QuestionGrid, x => QuestionGrid = x, toReplace, child);
            }

            if (child.ItemType == DdiItemType.QuestionBlock)
            {
                return TryReplaceChild(() => QuestionBlock, x => QuestionBlock = x, toReplace, child);
            }

            return count;
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }

            var count = base.RemoveChild(child);

            // Each reference slot is checked separately by composite identifier, so the count can
            // rise by up to three beyond the base.
            if (Question != null && Question.CompositeId == child)
            {
                Question = null;
                ++count;
            }

            if (QuestionGrid != null && QuestionGrid.CompositeId == child)
            {
                QuestionGrid = null;
                ++count;
            }

            if (QuestionBlock != null && QuestionBlock.CompositeId == child)
            {
                QuestionBlock = null;
                ++count;
            }

            return count;
        }

        /// <inheritdoc />
        public override string DisplayLabel
        {
            get
            {
                // The question's label wins over the grid's, which wins over the block's; blank
                // labels are skipped.
                if (!string.IsNullOrWhiteSpace(Question?.DisplayLabel))
                {
                    return Question.DisplayLabel;
                }
                if (!string.IsNullOrWhiteSpace(QuestionGrid?.DisplayLabel))
                {
                    return QuestionGrid.DisplayLabel;
                }
                if (!string.IsNullOrWhiteSpace(QuestionBlock?.DisplayLabel))
                {
                    return QuestionBlock.DisplayLabel;
                }
                return base.DisplayLabel;
            }
        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            // With tracking disabled the base watchers are also skipped.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            base.WatchProperties();
        }
    }
}
