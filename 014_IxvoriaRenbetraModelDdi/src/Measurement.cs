/*
 * Models a measurement item that holds response domains, concepts, represented variables, external
 * aids and an optional interviewer instruction, and passes their changes on to listeners.
 * GetChildren, ReplaceChild and RemoveChild walk the same members, so the item tree can list, swap
 * or drop child references by identifier. Each of these routes by item type and adds up a count. A
 * CollectionChanged handler wired in the constructor re-raises the derived IsValid and
 * HasMultipleResponseDomains whenever response domains change. MeasurementResponse gives a
 * single-type view of the domains and can create the first one. WatchProperties registers the
 * members for change tracking unless tracking is globally switched off.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
//This Component is defined by DDI

    public class Measurement : CaptureBase, ISummaryText, IVisitable, IBindable, IIdentifiable, IHasCustomFields
    {
        public override Guid ItemType
        {
            // The MeasurementItem type id is what MeasurementScheme and MeasurementActivity test
            // in their ReplaceChild methods to route a replacement to a Measurement.
            get { return DdiItemType.MeasurementItem; }
        }

        /// <summary>
        /// The type of this measurement item, for example, ordinal, nominal, ratio, etc.
        /// </summary>
        public CodeValue TypeOfMeasurement
        {
            get => TypeOfMeasurementField;
            set
            {
                // An equal value returns early, so setting the same code value raises no
                // PropertyChanged and does not register it again with WatchProperty.
                if (Equals(TypeOfMeasurementField, value))
                {
                    return;
                }
                TypeOfMeasurementField = value;
                RaisePropertyChanged(nameof(TypeOfMeasurement));
                WatchProperty(TypeOfMeasurement, nameof(TypeOfMeasurement));
            }
        }
        private CodeValue TypeOfMeasurementField;

        /// <summary>
        /// The collection is get-only, and its contents are walked by GetChildren, RemoveChild,
        /// ReplaceChild and WatchProperties.
        /// </summary>
        public ObservableCollection<RepresentedVariable> RepresentedVariables { get; } = new ObservableCollection<RepresentedVariable>();

        /// <summary>
        /// This is the AttachmentType stamped on the attachments that the Attachments getter builds
        /// from external aids.
        /// </summary>
        public static string AttachmentTypeExternalAid => "ExternalAid";

        public override ObservableCollection<Attachment> Attachments
        {
            get
            {
                ObservableCollection<Attachment> attachments = base.Attachments;
                // A null UrlReference is tested first, so IsAbsoluteUri is never read on null. For
                // example, a relative URI, or an absolute one whose scheme differs from
                // Attachment.RepositoryScheme, is left out. Only absolute repository-scheme aids
                // become attachments.
                foreach (Attachment externalAid in from aid in ExternalAids
                    // Only include this item as a dependency if it's hosted in the repository.
                    where Equals(aid.UrlReference, null) == false && aid.UrlReference.IsAbsoluteUri && aid.UrlReference.Scheme == Attachment.RepositoryScheme
                    select new Attachment { Location = aid.UrlReference, AttachmentType = AttachmentTypeExternalAid })
                {
                    // The getter appends to whatever base.Attachments returned, so the base
                    // attachments come first, followed by one freshly built Attachment per
                    // qualifying aid, each time the getter runs.
                    attachments.Add(externalAid);
                }

                return attachments;
            }
        }

        /// <summary>
        /// The text to be read to a respondent by an interview.
        /// </summary>
        public MultilingualString InterviewerInstructions { get => interviewerInstructionsField; }
        /// <summary>
        /// There is no setter, so this keeps the instance created here. It is tracked through
        /// WatchProperties rather than through a setter.
        /// </summary>
        private MultilingualString interviewerInstructionsField = new MultilingualString();

        /// <summary>
        /// Additional instructions for interviewers to reference regarding this measurement item, stored as an instruction item.
        /// </summary>
        public InterviewerInstruction OtherInterviewerInstruction
        {
            get => otherInterviewerInstructionField;
            set
            {
                if (Equals(otherInterviewerInstructionField, value))
                {
                    return;
                }
                otherInterviewerInstructionField = value;
                RaisePropertyChanged(nameof(OtherInterviewerInstruction));
            }
        }
        private InterviewerInstruction otherInterviewerInstructionField;

        /// <summary>
        /// The order of children is the instruction, then external aids, represented variables and
        /// concepts. Response domains come last, and they contribute their own children rather than
        /// themselves.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();
            if (OtherInterviewerInstruction != null)
            {
                children.Add(OtherInterviewerInstruction);
            }

            foreach (OtherMaterial aid in ExternalAids)
            {
                children.Add(aid);
            }
            foreach (RepresentedVariable variable in RepresentedVariables)
            {
                children.Add(variable);
            }

            foreach (Concept concept in Concepts)
            {
                children.Add(concept);
            }

            foreach (ResponseDomain domain in ResponseDomains)
            {
                // Merge pulls in each domain's child list, so items reached only through a domain
                // still appear under this measurement.
                children.Merge(domain.GetChildren());
            }

            return children;
        }

        /// <summary>
        /// Base replacement runs first. Then each independent type check adds the matches found in
        /// the member that can hold that type. For example, a Concept replacement returns the base
        /// count plus the number of matches found in Concepts.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                // The guard must come before any branch reads child.ItemType.
                throw new ArgumentNullException("child");
            }

            int replaceCount = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                replaceCount += ExternalAids.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.Concept)
            {
                replaceCount += Concepts.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.RepresentedVariable)
            {
                replaceCount += RepresentedVariables.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.Instruction)
            {
                // The setter lambda goes through the OtherInterviewerInstruction property, so a
                // successful swap raises its PropertyChanged.
                replaceCount += TryReplaceChild(() => OtherInterviewerInstruction, (x) => { OtherInterviewerInstruction = x; }, toReplace, child);
            }

            // Code lists and statistical classifications are offered only to CodeDomain entries,
            // categories only to ScaleDomain entries and category schemes only to CategoryDomain
            // entries. Domains of other types are skipped.
            if (child.ItemType == DdiItemType.CodeList || child.ItemType == DdiItemType.StatisticalClassification)
            {
                foreach (ResponseDomain domain in ResponseDomains)
                {
                    CodeDomain codeDomain = domain as CodeDomain;
                    if (codeDomain != null)
                    {
                        replaceCount += codeDomain.ReplaceChild(toReplace, child);
                    }
                }
            }

            if (child.ItemType == DdiItemType.Category)
            {
                foreach (ResponseDomain domain in ResponseDomains)
                {
                    ScaleDomain scaleDomain = domain as ScaleDomain;
                    if (scaleDomain != null)
                    {
                        replaceCount += scaleDomain.ReplaceChild(toReplace, child);
                    }
                }
            }

            if (child.ItemType == DdiItemType.CategoryScheme)
            {
                foreach (ResponseDomain domain in ResponseDomains)
                {
                    CategoryDomain categoryDomain = domain as CategoryDomain;
                    if (categoryDomain != null)
                    {
                        replaceCount += categoryDomain.ReplaceChild(toReplace, child);
                    }
                }
            }

            return replaceCount;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int removedCount = base.RemoveChild(child);

            // One call covers Concepts, RepresentedVariables and ExternalAids, and its total is
            // added to the count from base.
            removedCount += RemoveChildHelper(child, Concepts, RepresentedVariables, ExternalAids);

            // A match is cleared through the property setter, which raises PropertyChanged, and it
            // counts as exactly one removal.
            if (OtherInterviewerInstruction != null && OtherInterviewerInstruction.CompositeId == child)
            {
                OtherInterviewerInstruction = null;
                removedCount++;
            }

            // Unlike ReplaceChild, every domain is asked to remove the identifier whatever its
            // concrete type, and each domain's count is added.
            foreach (ResponseDomain domain in ResponseDomains)
            {
                removedCount += domain.RemoveChild(child);
            }

            return removedCount;
        }

        /// <summary>
        /// Gets the data or measurement concepts that this Measurement item measures.
        /// </summary>
        public ObservableCollection<Concept> Concepts
        {
            get => conceptsField;
            // The setter is internal and compares against the current collection. Assigning the
            // same instance raises nothing, while a new collection raises Concepts.
            internal set
            {
                if (Equals(Concepts, value))
                {
                    return;
                }

                conceptsField = value;
                RaisePropertyChanged(nameof(Concepts));
            }
        }
        private ObservableCollection<Concept> conceptsField = new ObservableCollection<Concept>();

        public MultilingualString MeasureIntent
        {
            get => measureIntentField;
            set
            {
                // The constructor assigns a formatting-enabled string through this setter, but a
                // caller may still set null.
                if (Equals(measureIntentField, value))
                {
                    return;
                }
                measureIntentField = value;
                RaisePropertyChanged(nameof(MeasureIntent));
            }
        }
        private MultilingualString measureIntentField;

        public TimeSpan EstimatedTime
        {
            get => estimatedTimeField;
            set
            {
                // The value stays TimeSpan.Zero until set, and an unchanged value raises nothing.
                if (TimeSpan.Equals(estimatedTimeField, value))
                {
                    return;
                }

                estimatedTimeField = value;
                RaisePropertyChanged(nameof(EstimatedTime));
            }
        }
        private TimeSpan estimatedTimeField;

        public MultipleResponseDomainType MultipleResponseDomainType
        {
            get => multipleResponseDomainTypeField;
            set
            {
                if (multipleResponseDomainTypeField == value)
                {
                    return;
                }
                multipleResponseDomainTypeField = value;
                RaisePropertyChanged(nameof(MultipleResponseDomainType));
            }
        }
        /// <summary>
        /// The field holds the enum's default value until the constructor sets it to All.
        /// </summary>
        private MultipleResponseDomainType multipleResponseDomainTypeField;

        /// <summary>
        /// Gets a collection of response domains.
        /// </summary>
        public ObservableCollection<ResponseDomain> ResponseDomains
        {
            // The collection instance is not reassigned in this class, so the CollectionChanged
            // subscription made in the constructor stays attached for the object's lifetime.
            get { return responseDomains; }
        }
        private ObservableCollection<ResponseDomain> responseDomains = new ObservableCollection<ResponseDomain>();

        /// <summary>
        /// For example, no domains gives false. A CodeDomain with neither Codes nor Classification
        /// gives false. A NumericDomain alone gives true. Domains other than CodeDomain never make
        /// the result false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A measurement is invalid if it has no ResponseDomain.
                if (ResponseDomains.Count == 0) { return false; }

                // A measurement is invalid if its CodeDomain has no Code List or Statistical Classification.
                foreach (ResponseDomain domain in ResponseDomains)
                {
                    CodeDomain code = domain as CodeDomain;
                    if (code != null)
                    {
                        if (code.Codes == null && code.Classification == null)
                        {
                            return false;
                        }
                        // Invalid if the item's Code List has no codes.
                        if (code.Codes != null && code.Codes.Codes.Count == 0 && code.Codes.IsPopulated)
                        {
                            // A code list with zero codes makes the measurement invalid only when
                            // its IsPopulated flag is true. An empty list with IsPopulated false
                            // passes.
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Gets whether this Measurement item has multiple ResponseDomains, which is the case when the user wants a mixed representation type.
        /// </summary>
        public bool HasMultipleResponseDomains
        {
            get
            {
                // This value is computed on each read and has no setter, so listeners learn of
                // changes only through the CollectionChanged handler.
                return ResponseDomains.Count > 1;
            }
        }

        public Measurement()
        {
            // These assignments go through the setters, so PropertyChanged is raised for both
            // during construction.
            MultipleResponseDomainType = Ddi.MultipleResponseDomainType.All;
            MeasureIntent = new MultilingualString { SupportsFormatting = true };
            // The handler is subscribed once here, while the collection is still empty. Every
            // later add or remove goes through it.
            ResponseDomains.CollectionChanged += ResponseDomains_CollectionChanged;
        }

        void ResponseDomains_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // I'm not sure why this is required, but for some added/removed Response Domains, IsValid won't change accordingly.
            OnPropertyChanged(nameof(ResponseDomains));
            // IsValid and HasMultipleResponseDomains are derived from ResponseDomains and have no
            // setters, so they are raised here for every add, remove or reset.
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(HasMultipleResponseDomains));

            if (e.NewItems != null)
            {
                foreach (object z in e.NewItems)
                {
                    ResponseDomain domain = z as ResponseDomain;
                    // Only newly added items are subscribed, and only while change tracking is
                    // enabled. A domain added while tracking is off does not get the
                    // PropertyChanged handler, even after tracking is turned back on.
                    if (domain != null && VersionableBase.DisableChangeTracking == false)
                    {
                        domain.PropertyChanged += domain_PropertyChanged;
                    }
                }
            }
        }

        void domain_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Probably not the right way to go about this.
            OnPropertyChanged(nameof(ResponseDomain));
            // A change inside a domain can flip IsValid, for example when a CodeDomain gains a
            // code list, so IsValid is raised again.
            OnPropertyChanged(nameof(IsValid));
        }

        /// <summary>
        /// Helper method for getting or setting the measurement type like numeric, text, or datetime directly.
        /// </summary>
        public RepresentationType MeasurementResponse
        {
            get
            {
                if (ResponseDomains.Count == 0)
                {
                    return RepresentationType.Unknown;
                }

                // If there are more than one types, return mixed.
                Type types = ResponseDomains[0].GetType();
                // With two or more domains, any domain whose exact runtime type differs from the
                // first one's makes the result Mixed. For example, CodeDomain plus TextDomain
                // gives Mixed, while two CodeDomains fall through and give Code.
                if (ResponseDomains.Count > 1)
                {
                    foreach (var domain in ResponseDomains)
                    {
                        // GetType compares exact types, so a subclass of CodeDomain counts as a
                        // different type here.
                        if (domain.GetType() != types)
                        {
                            return RepresentationType.Mixed;
                        }
                    }
                }

                // Return the appropriate value.
                if (types == typeof(CodeDomain))
                {
                    return RepresentationType.Code;
                }
                else if (types == typeof(DateTimeDomain))
                {
                    return RepresentationType.DateTime;
                }
                else if (types == typeof(NumericDomain))
                {
                    return RepresentationType.Numeric;
                }
                else if (types == typeof(TextDomain))
                {
                    return RepresentationType.Text;
                }
                else if (types == typeof(ScaleDomain))
                {
                    return RepresentationType.Scale;
                }
               
                // Reached when the shared type is none of the five listed, including
                // CategoryDomain.
                return RepresentationType.Unknown;
            }
            // The setter can only create the first domain. Code, DateTime, Numeric, Text and Scale
            // each add one new domain of the matching class. Category, Geography, Mixed and
            // Unknown return without any change.
            set
            {
                // The early return is decided from the computed getter. For example, setting Code
                // while one CodeDomain exists does nothing.
                if (MeasurementResponse == value)
                {
                    return;
                }

                // Only add a representation when there is none yet.
                if (ResponseDomains.Count == 0)
                {
                    // Update the representation.
                    switch (value)
                    {
                        case RepresentationType.Category:
                            // Not being used.
                            return;
                        case RepresentationType.Code:
                            ResponseDomains.Add(new CodeDomain());
                            break;
                        case RepresentationType.DateTime:
                            ResponseDomains.Add(new DateTimeDomain());
                            break;
                        case RepresentationType.Numeric:
                            ResponseDomains.Add(new NumericDomain());
                            break;
                        case RepresentationType.Text:
                            ResponseDomains.Add(new TextDomain());
                            break;
                        case RepresentationType.Scale:
                            // This uses the backing field, which is the same collection as
                            // ResponseDomains, so the CollectionChanged handler still runs.
                            responseDomains.Add(new ScaleDomain());
                            break;
                        case RepresentationType.Geography:
                            // Not being used.
                            return;
                        case RepresentationType.Mixed:
                            // Cannot start with a Mixed type.
                            return;
                        case RepresentationType.Unknown:
                            // No need for changes.
                            return;
                    }
                }

                // This line is also reached when domains already exist and the value differs. In
                // that case the domains are left untouched, yet PropertyChanged is still raised.
                RaisePropertyChanged(nameof(MeasurementResponse));
            }
        }

        /// <summary>
        /// This returns the Description instance itself, so watching Summary watches the same
        /// object as Description.
        /// </summary>
        [NoDiff]
        public MultilingualString Summary { get => this.Description; }

        protected override void WatchProperties()
        {
            // When the static flag is set, none of this class's members are registered and the
            // base registration is skipped too.
            if (VersionableBase.DisableChangeTracking) { return; }

            WatchCollection(ExternalAids);
            WatchCollection(RepresentedVariables);
            PropagateChildChanges(Attachments, nameof(Attachments));
            WatchProperty(InterviewerInstructions);
            WatchCollection(Concepts);
            WatchProperty(MeasureIntent);
            PropagateChildChanges(ResponseDomains, nameof(ResponseDomains));
            WatchProperty(Summary);

            // Base registration runs after this class's members have been registered.
            base.WatchProperties();
        }

        /// <summary>
        /// This collection feeds the Attachments getter as well as child listing, replacement and
        /// removal.
        /// </summary>
        public ObservableCollection<OtherMaterial> ExternalAids { get; } = new ObservableCollection<OtherMaterial>();
    }
}
