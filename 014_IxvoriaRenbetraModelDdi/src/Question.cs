using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.Specialized;
using Ixvoria.Renbetra.Model.Utility;


namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Provides a wording to be used during an interview, questionnaire, etc.
    /// </summary>
    public class Question : CaptureBase, ISummaryText, IVisitable, IBindable, IIdentifiable, IHasCustomFields
    {
        private MultilingualString QuestionTextField = new MultilingualString { SupportsFormatting = true };
        private MultilingualString interviewerInstructionsField = new MultilingualString();
        private InterviewerInstruction otherInterviewerInstruction;
        private ObservableCollection<Concept> conceptsField = new ObservableCollection<Concept>();
        private MultilingualString questionIntentField;
        private TimeSpan estimatedTimeField;
        private MultipleResponseDomainType multipleResponseDomainType;
        private ObservableCollection<ResponseDomain> responseDomains = new ObservableCollection<ResponseDomain>();

        /// <inheritdoc />
        public override Guid ItemType => DdiItemType.QuestionItem;
        public static string AttachmentTypeExternalAid => "ExternalAid";

        [Display(GroupName = "Misc", Order = 1000)]
        public override ObservableCollection<Attachment> Attachments
        {
            get
            {
                // The base collection is extended in place, so every read appends one attachment
                // per qualifying external aid; repeated reads can add duplicates if the base
                // getter returns the same instance.
                var atts = base.Attachments;
                // Only absolute URLs using the repository scheme become attachments; relative or
                // null references and other schemes are skipped.
                foreach (var aid in this.ExternalAids.Where(aid => aid.UrlReference != null && aid.UrlReference.IsAbsoluteUri && aid.UrlReference.Scheme == Attachment.RepositoryScheme))
                {
                    var att = new Attachment
                    {
                        Location = aid.UrlReference,
                        AttachmentType = AttachmentTypeExternalAid
                    };
                    atts.Add(att);
                }
                return atts;
            }
        }

        /// <summary>
        ///  Displays the wording of the question as it appears in the instrument.
        /// </summary>
        [Display(GroupName = "Basic", Order = 15)]
        public MultilingualString QuestionText
        {
            get
            {
                return QuestionTextField;
            }
        }

        /// <summary>
        /// Instructions for the interviewer. These must not be displayed to the respondent. Please use plain text rather than markup.
        /// </summary>
        public MultilingualString InterviewerInstructions
        {
            get
            {
                return interviewerInstructionsField;
            }
        }

        /// <summary>
        /// A reference to an interviewer instruction contained in the study.
        /// </summary>
        [Display(GroupName = "Basic", Order = 18)]
        public InterviewerInstruction OtherInterviewerInstruction
        {
            get
            {
                return otherInterviewerInstruction;
            }
            set
            {
                if (Equals(otherInterviewerInstruction, value))
                {
                    return;
                }

                otherInterviewerInstruction = value;

                RaisePropertyChanged(nameof(OtherInterviewerInstruction));
            }
        }

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            if (this.OtherInterviewerInstruction != null)
            {
                children.Add(this.OtherInterviewerInstruction);
            }

            foreach (var exAid in this.ExternalAids)
            {
                children.Add(exAid);
            }

            foreach (var repVar in this.RepresentedVariables)
            {
                children.Add(repVar);
            }

            foreach (var concept in this.Concepts)
            {
                children.Add(concept);
            }

            foreach (var rd in this.ResponseDomains)
            {
                // Response domains contribute their own children rather than themselves, so codes,
                // categories and classifications they reference appear directly in this question's
                // child list.
                children.Merge(rd.GetChildren());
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

            // The base count is kept and each matching branch adds to it, so the result is the
            // total number of references replaced across all collections.
            var count = base.ReplaceChild(toReplace, child);

            // Each branch is keyed on the replacement's item type, so only collections that can
            // hold that type are searched.
            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                count += this.ExternalAids.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.Concept)
            {
                count += this.Concepts.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.RepresentedVariable)
            {
                count += this.RepresentedVariables.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.Instruction)
            {
                count += TryReplaceChild(() => this.OtherInterviewerInstruction, x => this.OtherInterviewerInstruction = x, toReplace, child);
            }

            // Code lists and statistical classifications are only referenced from code domains, so
            // other domain kinds are skipped.
            if (child.ItemType == DdiItemType.CodeList || child.ItemType == DdiItemType.StatisticalClassification)
            {
                foreach (var rd in this.ResponseDomains.OfType<CodeDomain>())
                {
                    count += rd.ReplaceChild(toReplace, child);
                }
            }

            // Categories are replaced only within scale domains.
            if (child.ItemType == DdiItemType.Category)
            {
                foreach (var rd in this.ResponseDomains.OfType<ScaleDomain>())
                {
                    count += rd.ReplaceChild(toReplace, child);
                }
            }

            // Category schemes are replaced only within category domains.
            if (child.ItemType == DdiItemType.CategoryScheme)
            {
                foreach (var rd in this.ResponseDomains.OfType<CategoryDomain>())
                {
                    count += rd.ReplaceChild(toReplace, child);
                }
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

            // Concepts, represented variables and external aids are all searched for the
            // identifier; the returned count is added to the total.
            count += RemoveChildHelper(child, this.Concepts, this.RepresentedVariables, this.ExternalAids);

            // Comparison is by composite identifier, not by reference, so a different instance
            // with the same identity is also cleared.
            if (this.OtherInterviewerInstruction != null && this.OtherInterviewerInstruction.CompositeId == child)
            {
                this.OtherInterviewerInstruction = null;
                ++count;
            }

            // Every response domain is asked, regardless of type, since any of them may hold a
            // reference to the removed item.
            foreach (var rd in this.ResponseDomains)
            {
                count += rd.RemoveChild(child);
            }

            return count;
        } 

        /// <summary>
        /// Concepts measured by the Question.
        /// </summary>
        [Display(GroupName ="Basic:Metadata", Order = 600)]
        public ObservableCollection<Concept> Concepts
        {
            get
            {
                return this.conceptsField;
            }
            // The setter is internal so outside callers edit the existing collection instead of
            // swapping it; a swapped collection would not be watched by WatchCollection already
            // registered on the old one.
            internal set
            {
                if (Equals(this.Concepts, value))
                {
                    return;
                }

                this.conceptsField = value;

                RaisePropertyChanged(nameof(Concepts));
            }
        }

        /// <summary>
        /// An explanation of why the question was asked in addition to what it is asking
        /// </summary>
        [Display(GroupName ="Basic:Metadata", Order = 500)]
        public MultilingualString QuestionIntent
        {
            get
            {
                return this.questionIntentField;
            }
            set
            {
                if (Equals(this.questionIntentField, value))
                {
                    return;
                }

                this.questionIntentField = value;

                RaisePropertyChanged(nameof(QuestionIntent));
            }
        }

        /// <summary>
        /// Expected duration of asking the Question. This may used for interviewer respondent burden analysis.
        /// </summary>
        [Display(GroupName = "Basic:Metadata", Order = 800)]
        public TimeSpan EstimatedTime
        {
            get
            {
                return this.estimatedTimeField;
            }
            set
            {
                if (this.estimatedTimeField.Equals(value))
                {
                    return;
                }

                this.estimatedTimeField = value;

                RaisePropertyChanged(nameof(EstimatedTime));
            }
        }

        /// <summary>
        /// Specifies if one response domain is sufficient to answer the question or all need to be answered. E.g. rating of quality for several criteria, or single pain rating for different conditions at several locations on the skin map. All, any or a specific number (specified by a derived class).
        /// </summary>
        [Display(GroupName = "Basic:Response", Order = 500)]
        public MultipleResponseDomainType MultipleResponseDomainType
        {
            get
            {
                return this.multipleResponseDomainType;
            }
            set
            {
                if (this.multipleResponseDomainType == value)
                {
                    return;
                }

                this.multipleResponseDomainType = value;

                RaisePropertyChanged(nameof(MultipleResponseDomainType));
            }
        }
        /// <summary>
        /// Sets the domain of possible response which are appropriate to present to the respondent.
        /// </summary>
        [Display(GroupName = "Basic:Response", Order = 600)]
        public ObservableCollection<ResponseDomain> ResponseDomains
        {
            get
            {
                return this.responseDomains;
            }
        }

        /// <summary>
        /// Indicates whether the final question is in a complete state. In particular, code domains must specify a code list or statistical classification, and not both.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A question with no response domains is never valid.
                if (this.ResponseDomains.Count == 0)
                {
                    return false;
                }

                foreach (var d in this.ResponseDomains)
                {
                    // Only code domains are checked; every other domain kind is accepted as it is.
                    var @c = d as CodeDomain;

                    // If our all of our CodeDomains are valid, then the question is considered valid.

                    if (@c != null)
                    {
                        // A code domain needs a code list or a classification, and not both.
                        if ((@c.Codes == null) == (@c.Classification == null))
                        {
                            return false;
                        }

                        // A populated code list with zero codes fails.
                        if (@c.Codes != null && @c.Codes.Codes.Count == 0 && @c.Codes.IsPopulated)
                        {
                            return false;
                        }

                    }
                }

                return true;
            }
            
        }

        /// <summary>
        /// Whether the question has more than one response domain.
        /// </summary>
        public bool HasMultipleResponseDomains
        {
            get
            {
                return this.ResponseDomains.Count > 1;
            }
        }

        /// <summary>
        /// Gets a value indicating how the Question's response domains are represented.
        /// </summary>
        [Display(GroupName = "Basic:Response", Order = 400)]
        public RepresentationType QuestionResponse
        {
            get
            {
                if (this.ResponseDomains.Count == 0)
                {
                    return RepresentationType.Unknown;
                }

                // The first domain's exact runtime type decides the result; derived types do not
                // match the comparisons below and yield Unknown.
                var rdType = this.ResponseDomains[0].GetType();

                if (this.ResponseDomains.Count > 1)
                {
                    // Check if all the domains are of the same type.

                    if (this.ResponseDomains.Any(asd => asd.GetType() != rdType))
                    {
                        return RepresentationType.Mixed;
                    }
                }

                if (rdType == typeof(CodeDomain))
                {
                    return RepresentationType.Code;
                }

                if (rdType == typeof(DateTimeDomain))
                {
                    return RepresentationType.DateTime;
                }

                if (rdType == typeof(NumericDomain))
                {
                    return RepresentationType.Numeric;
                }

                if (rdType == typeof(TextDomain))
                {
                    return RepresentationType.Text;
                }

                if (rdType == typeof(ScaleDomain))
                {
                    return RepresentationType.Scale;
                }

                return RepresentationType.Unknown;
            }
            set
            {
                // Reading the getter here avoids adding a domain when the requested representation
                // already holds.
                if (this.QuestionResponse == value)
                {
                    return;
                }

                // Domains are only created when none exist; with existing domains the value is
                // ignored and only the change notification is raised.
                if (this.ResponseDomains.Count == 0)
                {
                    switch (value)
                    {
                        // Unknown, Mixed, Category and Geography have no domain to create, so the
                        // setter returns without raising a notification.
                        case RepresentationType.Unknown:
                            {
                                return;
                            }
                        case RepresentationType.Mixed:
                            {
                                return;
                            }
                        case RepresentationType.Category:
                            {
                                return;
                            }
                        case RepresentationType.Geography:
                            {
                                return;
                            }
                        case RepresentationType.Code:
                            {
                                this.ResponseDomains.Add(new CodeDomain());
                                break;
                            }
                        case RepresentationType.Text:
                            {
                                this.ResponseDomains.Add(new TextDomain());
                                break;
                            }
                        case RepresentationType.Numeric:
                            {
                                this.ResponseDomains.Add(new NumericDomain());
                                break;
                            }
                        case RepresentationType.DateTime:
                            {
                                this.ResponseDomains.Add(new DateTimeDomain());
                                break;
                            }
                        case RepresentationType.Scale:
                            {
                                this.responseDomains.Add(new ScaleDomain());
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
                RaisePropertyChanged(nameof(QuestionResponse));
            }
        }

        /// <summary>
        /// Constructs a question.
        /// </summary>
        public Question()
        {
            // Set through the property so the default raises a change notification like any later
            // assignment.
            this.MultipleResponseDomainType = MultipleResponseDomainType.All;
            // Intent is created with formatting support, matching QuestionText; the initializer on
            // the field leaves it null until here.
            this.QuestionIntent = new MultilingualString { SupportsFormatting = true };
            // Subscribing keeps IsValid and HasMultipleResponseDomains notifications in step with
            // the collection.
            this.ResponseDomains.CollectionChanged += ResponseDomains_CollectionChanged;
        }

        /// <summary>
        /// Method to handle collection changed event on response domains
        /// </summary>
        void ResponseDomains_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(this.ResponseDomains));
            OnPropertyChanged(nameof(this.IsValid));
            OnPropertyChanged(nameof(this.HasMultipleResponseDomains));
            // Only added domains are hooked; removed domains keep this handler attached because
            // nothing unsubscribes them.
            if (e.NewItems != null)
            {
                foreach (var o in e.NewItems)
                {
                    var rd = o as ResponseDomain;
                    // While change tracking is disabled, added domains are never subscribed, and
                    // they stay unsubscribed after tracking is re-enabled.
                    if (rd != null && !VersionableBase.DisableChangeTracking)
                    {
                        rd.PropertyChanged += domain_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Method to handle ResponseDomain's PropertyChanged event
        /// </summary>
        void domain_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The raised name is the type name ResponseDomain, not the ResponseDomains property.
            OnPropertyChanged(nameof(ResponseDomain));
            OnPropertyChanged(nameof(this.IsValid));
        }
        
        /// <summary>
        /// An optional user-displayed summary text designed to contain the Question narrative.
        /// </summary>
        [NoDiff()]
        public MultilingualString Summary
        {
            get
            {
                // The summary is the question text itself, so editing one edits the other.
                return this.QuestionText;
            }
        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            // With tracking disabled no watchers are attached at all, including those of the base
            // class.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            this.WatchCollection(this.ExternalAids, nameof(this.ExternalAids));
            this.WatchCollection(this.RepresentedVariables, nameof(this.RepresentedVariables));
            // Attachments is read here, so the external-aid attachments are appended as part of
            // watching.
            this.PropagateChildChanges(this.Attachments, nameof(this.Attachments));
            this.WatchProperty(this.QuestionText, nameof(this.QuestionText));
            this.WatchProperty(this.InterviewerInstructions, nameof(this.InterviewerInstructions));
            this.WatchCollection(this.Concepts, nameof(this.Concepts));
            this.WatchProperty(this.QuestionIntent, nameof(this.QuestionIntent));
            this.PropagateChildChanges(this.ResponseDomains, nameof(this.ResponseDomains));
            this.WatchProperty(this.Summary, nameof(this.Summary));

            // The base runs after this class's watchers are registered.
            base.WatchProperties();
        }

        /// <summary>
        /// Optional list of other paper or electronic items that provide additional information or assistance specific to this question. For example, while information about the study may be provided by the Description of the Study model, it’s also possible to reference a Website that contains additional key words specific to a given Question. These terms could be used along side some other vocabulary made available to respondents. Use of this reference should be for information about a particular question rather than the universe as a whole.
        /// </summary>
        public ObservableCollection<OtherMaterial> ExternalAids { get; } = new ObservableCollection<OtherMaterial>();

        /// <summary>
        /// Indicates the Represented Variables associated with the question. The collection may also indicate the purpose of the Question’s use with respect to this Represented Variable’s concept, universe or representation.
        /// </summary>
        [Display(GroupName = "Data")]
        public ObservableCollection<RepresentedVariable> RepresentedVariables { get; } = new ObservableCollection<RepresentedVariable>();
    }
}
