/*
 * Models a question grid: question text, intent and instructions shared across the grid, a list of
 * dimensions each backed by a code domain or a roster, response domains, and collections of
 * concepts, represented variables, instruction references and external aids. The child-management
 * overrides also reach into each dimension's code domain and each response domain, calling their
 * own GetChildren, RemoveChild and ReplaceChild and adding up the results. As a result, items
 * referenced there are listed, removed or replaced along with the grid's own.
 * QuestionGridDimension re-raises DisplayLabel when its code domain or roster changes, and
 * QuestionRoster holds numeric settings that default to one. The last three classes are plain
 * containers that select grid cells by dimension rank and value, with no change notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Defines a detailed question where all rows answer the same question text for separate items,
    /// while columns have multiple domains where an [unique] answer are needed in each cell. The number
    /// of rows and columns are not restricted, while column widths and types may differ. The columns may differ
    /// in measurement level and/or code structure. Optionally the rows may identify short or long names.
    /// </summary>
    public class QuestionGrid : CaptureBase, ISummaryText, IBindable
    {
        /// <summary>
        /// Fields declared without a modifier are private. They are created once, and the get-only
        /// properties expose the same objects for in-place editing.
        /// </summary>
        MultilingualString QuestionTextField = new MultilingualString();

        public MultilingualString QuestionText
        {
            get { return QuestionTextField; }
        }

        MultilingualString QuestionIntentField = new MultilingualString();

        public MultilingualString QuestionIntent
        {
            get { return QuestionIntentField; }
        }

        MultilingualString InterviewerInstructionsField = new MultilingualString();

        public MultilingualString InterviewerInstructions
        {
            get { return InterviewerInstructionsField; }
        }

        private TimeSpan EstimatedTimeField;

        public TimeSpan EstimatedTime
        {
            get { return EstimatedTimeField; }
            set
            {
                // Equal durations return without notifying. Unlike the other setters in this file,
                // this one calls OnPropertyChanged rather than RaisePropertyChanged.
                if (TimeSpan.Equals(EstimatedTimeField, value))
                {
                    return;
                }
                EstimatedTimeField = value;
                OnPropertyChanged("EstimatedTime");
            }
        }

        public static string QuestionGridTypeKey = "extension:QuestionGridType";

        /// <summary>
        /// Nullable, so "no grid type set" is distinct from every enum value. Nullable.Equals
        /// treats two nulls as equal, so setting null over null raises nothing.
        /// </summary>
        private QuestionGridType? _questionGridType;

        public QuestionGridType? QuestionGridType
        {
            get { return _questionGridType; }
            set
            {
                if (Nullable.Equals(_questionGridType, value))
                {
                    return;
                }
                _questionGridType = value;
                RaisePropertyChanged("QuestionGridType");
            }
        }

        ObservableCollection<QuestionGridDimension> DimensionsField = new ObservableCollection<QuestionGridDimension>();

        public ObservableCollection<QuestionGridDimension> Dimensions
        {
            get { return DimensionsField; }
        }

        /// <summary>
        /// Auto-property with an initializer and no setter, so the collection reference never
        /// changes after construction.
        /// </summary>
        public ObservableCollection<RepresentedVariable> RepresentedVariables { get; } = new ObservableCollection<RepresentedVariable>();

        ObservableCollection<ResponseDomain> ResponseDomainsField = new ObservableCollection<ResponseDomain>();

        public ObservableCollection<ResponseDomain> ResponseDomains
        {
            get { return ResponseDomainsField; }
        }

        ObservableCollection<Concept> ConceptsField = new ObservableCollection<Concept>();

        public ObservableCollection<Concept> Concepts
        {
            get { return ConceptsField; }
        }

        ObservableCollection<OtherMaterial> ExternalAidsField = new ObservableCollection<OtherMaterial>();

        public ObservableCollection<OtherMaterial> ExternalAids
        {
            get { return ExternalAidsField; }
        }

        /// <summary>
        /// Same rule as in QuestionBlock, covering external aids only: each absolute reference with
        /// the repository scheme becomes an external-aid attachment appended to the base
        /// collection.
        /// </summary>
        public override ObservableCollection<Attachment> Attachments
        {
            get
            {
                var atts = base.Attachments;
                foreach (var ext in ExternalAids)
                {
                    if (ext.UrlReference != null && ext.UrlReference.IsAbsoluteUri && ext.UrlReference.Scheme == Attachment.RepositoryScheme)
                    {
                        var att = new Attachment
                        {
                            Location = ext.UrlReference,
                            AttachmentType = Question.AttachmentTypeExternalAid,
                        };
                        atts.Add(att);
                    }
                }
                return atts;
            }
        }

        ObservableCollection<InterviewerInstruction> InterviewerInstructionReferencesField = new ObservableCollection<InterviewerInstruction>();

        public ObservableCollection<InterviewerInstruction> InterviewerInstructionReferences
        {
            get { return InterviewerInstructionReferencesField; }
        }

        public QuestionGrid() { }

        /// <summary>
        /// Code domains and response domains contribute their own children, merged in, rather than
        /// themselves. A dimension without a code domain passes null to Merge, so roster-only
        /// dimensions add nothing. Concepts, instruction references, represented variables and
        /// external aids are then added directly, in that order.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection result = base.GetChildren();

            foreach (var dimension in Dimensions)
            {
                result.Merge(dimension.CodeDomain?.GetChildren());
            }

            foreach (var rd in ResponseDomains)
            {
                result.Merge(rd?.GetChildren());
            }

            foreach (var concept in Concepts)
            {
                result.Add(concept);
            }

            foreach (var iir in InterviewerInstructionReferences)
            {
                result.Add(iir);
            }

            foreach (var rv in RepresentedVariables)
            {
                result.Add(rv);
            }

            foreach (var mat in ExternalAids)
            {
                result.Add(mat);
            }

            return result;
        }

        /// <summary>
        /// Concept returns right after being added. InterviewerInstruction goes to the references
        /// list. Any other type is ignored, which matches ChildTypesAccepted. Represented variables
        /// and external aids cannot be attached through this method.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child is Concept)
            {
                Concepts.Add(child as Concept);
                return;
            }

            if (child is InterviewerInstruction)
            {
                InterviewerInstructionReferences.Add(child as InterviewerInstruction);
            }
        }

        /// <summary>
        /// A single helper call covers four flat collections. Each dimension's code domain and each
        /// response domain then removes on its own behalf. The "?? 0" makes a missing one count as
        /// zero. For example, a dimension with no code domain adds 0, while one whose code domain
        /// reports 2 removals adds 2.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int result = base.RemoveChild(child);

            result += RemoveChildHelper(child, new IList[] { Concepts, InterviewerInstructionReferences, RepresentedVariables, ExternalAids });

            foreach (var dimension in Dimensions)
            {
                result += dimension.CodeDomain?.RemoveChild(child) ?? 0;
            }

            foreach (var rd in ResponseDomains)
            {
                result += rd?.RemoveChild(child) ?? 0;
            }

            return result;
        }

        /// <summary>
        /// The flat collections are each gated on the child's item type. Code domains and response
        /// domains are always asked, whatever the type, and decide for themselves. Only child is
        /// null-checked; toReplace is passed on as given.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int result = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Concept)
            {
                result += Concepts.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.Instruction)
            {
                result += InterviewerInstructionReferences.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                result += ExternalAids.ReplaceChild(toReplace, child);
            }

            foreach (var dimension in Dimensions)
            {
                result += dimension.CodeDomain?.ReplaceChild(toReplace, child) ?? 0;
            }

            foreach (var rd in ResponseDomains)
            {
                result += rd?.ReplaceChild(toReplace, child) ?? 0;
            }

            if (child.ItemType == DdiItemType.RepresentedVariable)
            {
                result += RepresentedVariables.ReplaceChild(toReplace, child);
            }

            return result;
        }

        /// <summary>
        /// Lists only Concept and Instruction, the two types AddChild handles, even though removal
        /// and replacement reach more collections.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.Concept,
            DdiItemType.Instruction,
        };

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        public override Guid ItemType
        {
            get { return DdiItemType.QuestionGrid; }
        }
        
        /// <summary>
        /// Returns the QuestionText object itself, not a copy, so edits to the question text show
        /// up in the summary used through ISummaryText.
        /// </summary>
        [NoDiff]
        public MultilingualString Summary
        {
            get
            {
                return QuestionText;
            }
        }
        
        /// <summary>
        /// Dimensions and response domains propagate changes from inside their elements, while
        /// concepts, external aids and instruction references are watched as collections.
        /// Attachments is evaluated here, so the watched collection is whatever the getter builds
        /// at this point.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            WatchProperty(QuestionText, "QuestionText");

            WatchProperty(QuestionIntent, "QuestionIntent");

            WatchProperty(InterviewerInstructions, "InterviewerInstructions");

            PropagateChildChanges(Dimensions, "Dimensions");

            PropagateChildChanges(ResponseDomains, "ResponseDomains");

            WatchCollection(Concepts, "Concepts");

            WatchCollection(ExternalAids, "ExternalAids");
            PropagateChildChanges(Attachments, "Attachments");

            WatchCollection(InterviewerInstructionReferences, "InterviewerInstructionReferences");

            WatchProperty(Summary, "Summary");

            base.WatchProperties();
        }
    }

    /// <summary>
    /// One axis of the grid, defined by a code domain or a roster. If both are set, the code domain
    /// wins in DisplayLabel.
    /// </summary>
    public class QuestionGridDimension : NotificationObject
    {
        public QuestionGridDimension()
        {
            // Set through the setters, so both flags start true, and since the backing fields
            // start false each assignment raises its change notification.
            ShouldCodeBeDisplayed = true;
            ShouldLabelBeDisplayed = true;
        }

        private bool _shouldCodeBeDisplayed;

        public bool ShouldCodeBeDisplayed
        {
            get
            {
                return _shouldCodeBeDisplayed;
            }
            set
            {
                if (_shouldCodeBeDisplayed == value) return;
                _shouldCodeBeDisplayed = value;
                RaisePropertyChanged("ShouldCodeBeDisplayed");
            }
        }

        private bool _shouldLabelBeDisplayed;

        public bool ShouldLabelBeDisplayed
        {
            get
            {
                return _shouldLabelBeDisplayed;
            }
            set
            {
                if (_shouldLabelBeDisplayed == value) return;
                _shouldLabelBeDisplayed = value;
                RaisePropertyChanged("ShouldLabelBeDisplayed");
            }
        }

        CodeDomain codeDomain;

        public CodeDomain CodeDomain
        {
            get
            {
                return codeDomain;
            }
            // Raises DisplayLabel and CodeDomain, then hooks the new domain so that later changes
            // on it also re-raise DisplayLabel. No hook is added when the value is null or change
            // tracking is disabled. WatchProperty runs in every case, with the new value even when
            // it is null.
            set
            {
                if (object.Equals(codeDomain, value))
                {
                    return;
                }
                codeDomain = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("CodeDomain");

                if (codeDomain != null && !VersionableBase.DisableChangeTracking)
                {
                    codeDomain.PropertyChanged += (s, e) =>
                    {
                        // Any property change on the code domain triggers this, not only its
                        // label.
                        this.OnPropertyChanged("DisplayLabel");
                    };
                }

                WatchProperty(this.CodeDomain, "CodeDomain");
            }
        }

        private QuestionRoster roster;

        public QuestionRoster Roster
        {
            get { return roster; }
            // Follows the same pattern as CodeDomain: two notifications, a hook on the new roster
            // unless it is null or tracking is disabled, then WatchProperty with the new value.
            set
            {
                if (object.Equals(roster, value))
                {
                    return;
                }
                roster = value;
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Roster");

                if (roster != null && !VersionableBase.DisableChangeTracking)
                {
                    roster.PropertyChanged += (s, e) =>
                    {
                        this.OnPropertyChanged("DisplayLabel");
                    };
                }

                WatchProperty(this.Roster, "Roster");
            }
        }

        public string DisplayLabel
        {
            get
            {
                // Fallback chain. A code domain with an empty label and a Codes object whose
                // DisplayLabel is blank gives "Code Dimension". A roster with an empty label gives
                // "Roster". Neither set gives "Dimension".
                if (CodeDomain != null)
                {
                    if (!CodeDomain.Label.IsEmpty)
                    {
                        return CodeDomain.Label.Best;
                    }
                    else if (CodeDomain.Codes != null && !string.IsNullOrWhiteSpace(CodeDomain.Codes.DisplayLabel))
                    {
                        return CodeDomain.Codes.DisplayLabel;
                    }
                    else
                    {
                        return "Code Dimension";
                    }
                }
                else if (Roster != null)
                {
                    if (!Roster.Label.IsEmpty)
                    {
                        return this.Roster.Label.Best;
                    }
                    else
                    {
                        return "Roster";
                    }
                }
                else
                {
                    return "Dimension";
                }
            }
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // Both are watched even when null, matching what the setters do on assignment.
            WatchProperty(this.CodeDomain, "CodeDomain");
            WatchProperty(this.Roster, "Roster");

            base.WatchProperties();
        }
    }

    /// <summary>
    /// Numeric settings for a roster dimension. The setters only compare and store, so any int is
    /// accepted.
    /// </summary>
    public class QuestionRoster : NotificationObject
    {
        public QuestionRoster()
        {
            // Assigned through the setters, so each value moves from 0 to 1 and raises its change
            // notification.
            FirstValue = 1;
            IterationValue = 1;
            MinimumRequired = 1;
        }

        int _firstValue;

        public int FirstValue
        {
            get
            {
                return _firstValue;
            }
            set
            {
                if (_firstValue == value)
                {
                    return;
                }
                _firstValue = value;
                RaisePropertyChanged("FirstValue");
            }
        }
        
        int _iterationValue;

        public int IterationValue
        {
            get
            {
                return _iterationValue;
            }
            set
            {
                if (_iterationValue == value)
                {
                    return;
                }
                _iterationValue = value;
                RaisePropertyChanged("IterationValue");
            }
        }

        int _minimumRequired;

        public int MinimumRequired
        {
            get
            {
                return _minimumRequired;
            }
            set
            {
                if (_minimumRequired == value)
                {
                    return;
                }
                _minimumRequired = value;
                RaisePropertyChanged("MinimumRequired");
            }
        }

        int? _maximumAllowed;

        public int? MaximumAllowed
        {
            get
            {
                return _maximumAllowed;
            }
            set
            {
                // Starts as null. Nullable.Equals makes null-to-null a no-op, while null-to-value
                // and value-to-null both notify.
                if (Nullable.Equals(_maximumAllowed, value))
                {
                    return;
                }
                _maximumAllowed = value;
                RaisePropertyChanged("MaximumAllowed");
            }
        }
        
        private MultilingualString LabelField = new MultilingualString();

        public MultilingualString Label
        {
            get { return LabelField; }
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // Only Label needs watching here, because the numeric setters raise their own
            // notifications.
            WatchProperty(Label, "Label");

            base.WatchProperties();
        }
    }

    /// <summary>
    /// Holds the list of cell coordinates for an attachment. The list is get-only and created once.
    /// This class and the two below are plain objects with no change notification.
    /// </summary>
    public class QuestionGridAttachment
    {
        List<CellCoordinatesAsDefined> CellCoordinatesAsDefinedField = new List<CellCoordinatesAsDefined>();

        public List<CellCoordinatesAsDefined> CellCoordinatesAsDefined
        {
            get { return CellCoordinatesAsDefinedField; }
        }
    }

    /// <summary>
    /// One cell coordinate, given as one SelectDimension per grid dimension it constrains.
    /// </summary>
    public class CellCoordinatesAsDefined
    {
        List<SelectDimension> SelectDimensionsField = new List<SelectDimension>();

        public List<SelectDimension> SelectDimensions
        {
            get { return SelectDimensionsField; }
        }
    }

    /// <summary>
    /// All properties are plain auto-properties that store whatever is assigned, with values and
    /// range bounds kept as strings. The rules in the comments below are not checked in this class.
    /// </summary>
    public class SelectDimension
    {
        //describes one of the dimensions defining a CellCoordinates

        public int Rank { get; set; }
        //defines the rank order of the dimension

        public bool AllValues { get; set; }
        //“true” identifies the invocation of all values associated with the dimension. “false” identifies the invocation of a specific value. A value is required when AllValues is “false”.

        public string SpecificValue { get; set; }
        //identifies the specific value associated with a SelectDimension.

        public string RangeMinimum { get; set; }
        //identifies the minimum value associated with a range of values

        public string RangeMaximum { get; set; }
        //identifies the maximum value associated with a range of values
    }
}
