/*
 * Models a question block as an ordered list of members, each of which can hold a question, a
 * question grid or stimulus material, along with concepts, external aids and multilingual text for
 * intent and interviewer instructions. GetChildren, AddChild, RemoveChild and ReplaceChild walk
 * the members and collections so the repository can list, attach, detach or swap referenced items.
 * The counts they return add up every slot or entry affected. The Attachments getter extends the
 * base attachments with entries for external aids and member stimulus material whose URL uses the
 * repository scheme. Change tracking is wired in WatchProperties unless it is globally disabled,
 * and QuestionBlockMember re-raises DisplayLabel whenever one of its slots is reassigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Defines a series of content-wise linked Question, for example, “Rent” for all rental types of housing, 
    /// “Mortgage” for home-owners, and then “How much do/does you/your contribute to its cost?” split by sex.
    /// </summary>
    public class QuestionBlock : CaptureBase, IBindable
    {
        /// <summary>
        /// Get-only: the multilingual object is created with the block and edited in place, so
        /// bindings to it never see it replaced. InterviewerInstructions below follows the same
        /// pattern.
        /// </summary>
        public MultilingualString QuestionIntent
        {
            get { return QuestionIntentField; }
        }

        private MultilingualString QuestionIntentField = new MultilingualString();

        public MultilingualString InterviewerInstructions
        {
            get { return InterviewerInstructionsField; }
        }

        private MultilingualString InterviewerInstructionsField = new MultilingualString();

        /// <summary>
        /// RemoveChild clears matching slots but leaves the member in this list, so a member can
        /// end up with all three slots null.
        /// </summary>
        public ObservableCollection<QuestionBlockMember> Items
        {
            get { return itemsField; }
        }

        private ObservableCollection<QuestionBlockMember> itemsField = new ObservableCollection<QuestionBlockMember>();

        private SequenceExecutionOrder _questionOrder;
        
        public SequenceExecutionOrder QuestionOrder
        {
            get { return _questionOrder; }
            set
            {
                // Returning early on an unchanged value keeps change tracking from reporting edits
                // that did not alter anything.
                if (_questionOrder == value) return;
                _questionOrder = value;
                RaisePropertyChanged("QuestionOrder");
            }
        }

        private ObservableCollection<OtherMaterial> ExternalAidsField = new ObservableCollection<OtherMaterial>();

        public ObservableCollection<OtherMaterial> ExternalAids
        {
            get { return ExternalAidsField; }
        }

        /// <summary>
        /// Used as the AttachmentType for attachments built from member stimulus material. External
        /// aids use the constant from Question instead.
        /// </summary>
        public static string AttachmentTypeStimulusMaterial { get { return "StimulusMaterial"; } }

        /// <summary>
        /// Builds on whatever the base returns by appending one Attachment for each external aid
        /// and each member stimulus material that points into the repository. References that are
        /// relative or use another scheme add nothing.
        /// </summary>
        public override ObservableCollection<Attachment> Attachments
        {
            get
            {
                var atts = base.Attachments;
                foreach (var ext in ExternalAids)
                {
                    // IsAbsoluteUri must be checked before Scheme, because Uri.Scheme throws
                    // InvalidOperationException on a relative URI.
                    if (ext.UrlReference != null 
                        && ext.UrlReference.IsAbsoluteUri
                        && ext.UrlReference.Scheme == Attachment.RepositoryScheme)
                    {
                        var att = new Attachment
                        {
                            Location = ext.UrlReference,
                            AttachmentType = Question.AttachmentTypeExternalAid,
                        };
                        atts.Add(att);
                    }
                }

                foreach (var item in Items)
                {
                    // Stimulus material needs an extra null check, because a member's slot may be
                    // empty, while external aid entries are used directly.
                    if (item.StimulusMaterial != null
                        && item.StimulusMaterial.UrlReference != null
                        && item.StimulusMaterial.UrlReference.IsAbsoluteUri 
                        && item.StimulusMaterial.UrlReference.Scheme == Attachment.RepositoryScheme)
                    {
                        var att = new Attachment
                        {
                            Location = item.StimulusMaterial.UrlReference,
                            AttachmentType = AttachmentTypeStimulusMaterial,
                        };
                        atts.Add(att);
                    }
                }
                
                return atts;
            }
        }

        /// <summary>
        /// Indicates the estimated time of the QuestionBlock, as defined by the creator of the block.
        /// </summary>
        public TimeSpan EstimatedTime
        {
            get { return _estimatedTime; }
            set
            {
                // TimeSpan.Equals compares ticks, so only a real change in duration raises
                // EstimatedTime.
                if (TimeSpan.Equals(_estimatedTime, value)) return;
                _estimatedTime = value;
                RaisePropertyChanged("EstimatedTime");
            }
        }

        private TimeSpan _estimatedTime;

        /// <summary>
        /// Additional contextual Concept in which the QuestionBlock is designed to be used.
        /// </summary>
        public ObservableCollection<Concept> Concepts
        {
            get { return ConceptsField; }
        }

        private ObservableCollection<Concept> ConceptsField = new ObservableCollection<Concept>();

        /// <summary>
        /// Children come in a fixed order: base children, then for each member its question, grid
        /// and stimulus material in that order, then concepts, then external aids. Empty slots are
        /// skipped.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection result = base.GetChildren();

            foreach (var item in Items)
            {
                if (item.Question != null)
                {
                    result.Add(item.Question);
                }
                if (item.QuestionGrid != null)
                {
                    result.Add(item.QuestionGrid);
                }
                if (item.StimulusMaterial != null)
                {
                    result.Add(item.StimulusMaterial);
                }
            }
            
            foreach (var cnc in Concepts)
            {
                result.Add(cnc);
            }

            foreach (var mat in ExternalAids)
            {
                result.Add(mat);
            }

            return result;
        }

        /// <summary>
        /// Each Question or QuestionGrid becomes a member of its own, so adding a question and then
        /// a grid yields two members rather than one with both slots filled. Any type other than
        /// Question, QuestionGrid or Concept is silently ignored.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child is Question)
            {
                var member = new QuestionBlockMember { Question = child as Question };
                Items.Add(member);
            }
            
            if (child is QuestionGrid)
            {
                var member = new QuestionBlockMember { QuestionGrid = child as QuestionGrid };
                Items.Add(member);
            }

            if (child is Concept)
            {
                Concepts.Add(child as Concept);
            }
        }

        /// <summary>
        /// Only child is null-checked. For members, a matching slot is set to null and counted, but
        /// the member stays. For example, if two members both hold the question being removed, the
        /// loop adds 2 to the base and helper counts.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int result = base.RemoveChild(child);

            result += IdentifiableBase.RemoveChildHelper(child, new IList[] { ExternalAids });

            foreach (var item in Items)
            {
                if (item.Question != null && item.Question.CompositeId == child)
                {
                    item.Question = null;
                    result++;
                }
                if (item.QuestionGrid != null && item.QuestionGrid.CompositeId == child)
                {
                    item.QuestionGrid = null;
                    result++;
                }
                if (item.StimulusMaterial != null && item.StimulusMaterial.CompositeId == child)
                {
                    item.StimulusMaterial = null;
                    result++;
                }
            }
            
            result += IdentifiableBase.RemoveChildHelper(child, new IList[] { Concepts });

            return result;
        }

        /// <summary>
        /// Each of a member's three slots goes through TryReplaceChild with its own getter and
        /// setter lambdas. Each lambda captures that iteration's member, so each setter writes to
        /// the right member. External aids are always passed to ReplaceChild, but concepts only
        /// when the child's item type is Concept.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int result = base.ReplaceChild(toReplace, child);

            result += ExternalAids.ReplaceChild(toReplace, child);

            foreach (var member in Items)
            {
                result += TryReplaceChild(
                    () => member.Question, x => { member.Question = x; },
                    toReplace, child);

                result += TryReplaceChild(
                    () => member.QuestionGrid, x => { member.QuestionGrid = x; },
                    toReplace, child);

                result += TryReplaceChild(
                    () => member.StimulusMaterial, x => { member.StimulusMaterial = x; },
                    toReplace, child);
            }

            if (child.ItemType == DdiItemType.Concept)
            {
                result += Concepts.ReplaceChild(toReplace, child);
            }

            return result;
        }

        /// <summary>
        /// Static, so one instance serves every block. It lists the three item types AddChild
        /// handles.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.QuestionItem,
            DdiItemType.QuestionGrid,
            DdiItemType.Concept,
        };

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        public override Guid ItemType
        {
            get { return DdiItemType.QuestionBlock; }
        }
        
        /// <summary>
        /// Text fields are watched as properties. Items uses PropagateChildChanges so that edits
        /// inside a member surface on the block. The Attachments getter runs here, so what gets
        /// watched is the collection it returns at that moment. The base is called last.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            WatchProperty(QuestionIntent, "QuestionIntent");

            WatchProperty(InterviewerInstructions, "InterviewerInstructions");

            PropagateChildChanges(Items, "Items");

            WatchCollection(ExternalAids, "ExternalAids");
            PropagateChildChanges(Attachments, "Attachments");

            WatchCollection(Concepts, "Concepts");
            
            base.WatchProperties();
        }
    }

    /// <summary>
    /// One entry in a block. Any of its slots may be set, and DisplayLabel picks among them by
    /// priority.
    /// </summary>
    public class QuestionBlockMember : NotificationObject
    {
        private OtherMaterial _stimulusMaterial;

        public OtherMaterial StimulusMaterial
        {
            get { return _stimulusMaterial; }
            set
            {
                if (object.Equals(_stimulusMaterial, value)) return;
                _stimulusMaterial = value;
                // DisplayLabel is derived from the slots, so it is raised alongside the slot's own
                // name. The same pair is raised in the other two setters.
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("StimulusMaterial");
            }
        }

        private Question _question;

        public Question Question
        {
            get { return _question; }
            set
            {
                if (object.Equals(_question, value)) return;
                _question = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Question");
            }
        }

        private QuestionGrid _questionGrid;

        public QuestionGrid QuestionGrid
        {
            get { return _questionGrid; }
            set
            {
                if (object.Equals(_questionGrid, value)) return;
                _questionGrid = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("QuestionGrid");
            }
        }

        /// <summary>
        /// Priority runs question, then grid, then stimulus material title, then fixed text. A
        /// member holding both a question and stimulus material shows the question's label.
        /// Stimulus material with a blank title falls through to the fixed text.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (Question != null)
                {
                    return Question.DisplayLabel;
                }
                if (QuestionGrid != null)
                {
                    return QuestionGrid.DisplayLabel;
                }
                if (StimulusMaterial != null && !string.IsNullOrWhiteSpace(StimulusMaterial.DublinCoreMetadata.Title.Best))
                {
                    return StimulusMaterial.DublinCoreMetadata.Title.Best;
                }
                return "Question Block Member";
            }
        }

        /// <summary>
        /// Only adds the change-tracking guard; the member watches no properties of its own.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }
            
            base.WatchProperties();
        }
    }
}
