/*
 * Models one data variable as a change-notifying object. It holds the items the variable was
 * derived from, links to concept, universe and unit type, layout positions, weighting and
 * instruction codings, and up to four response domains. RepresentationType, ActiveRepresentation
 * and IsValid are all derived from which of the code, text, numeric and date-time domains is
 * non-null, checked in that order. Each domain setter resets the two frequency flags and
 * subscribes the domain so that edits inside it raise IsValid. GetChildren, RemoveChild and
 * ReplaceChild walk the same set of referenced items, so a new reference property must be added to
 * all three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentModelDataAnnotations = System.ComponentModel.DataAnnotations;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi {
    /// <summary>
    /// Each setter compares the new value with the stored one first and returns without raising an
    /// event when nothing changed, so assigning the same value twice does nothing. Reference-typed
    /// values use Object.Equals, strings use ordinal comparison and nullable integers use
    /// Nullable.Equals.
    /// </summary>
    public class Variable : DescribableBase, IVisitable {

        #region Constants
        /// <summary>
        /// Each key joins the prefix "extension:" to the name of a property below: StartPosition,
        /// EndPosition, ArrayPosition, Width, StorageFormat and the two frequency flags. The keys
        /// are internal, so only code in this assembly can refer to them.
        /// </summary>
        internal static string StartPositionKey = "extension:StartPosition";
        internal static string EndPositionKey = "extension:EndPosition";
        internal static string ArrayPositionKey = "extension:ArrayPosition";
        internal static string WidthKey = "extension:Width";
        internal static string StorageFormatKey = "extension:StorageFormat";
        internal static string ShouldCalculateFrequenciesForValidValuesKey = "extension:ShouldCalculateFrequenciesForValidValues";
        internal static string ShouldCalculateFrequenciesForInvalidValuesKey = "extension:ShouldCalculateFrequenciesForInvalidValues";
        #endregion

        /// <summary>
        /// The list is created once and exposed without a setter, so callers add and remove
        /// universes in place rather than replacing it. WatchProperties subscribes to this same
        /// instance, and all three child methods read it.
        /// </summary>
        private ObservableCollection<Universe> universes = new ObservableCollection<Universe>();

        [ComponentModelDataAnnotations.Display(GroupName = "Basic", Order = 500)]
        public ObservableCollection<Universe> Universes {
            get { return this.universes; }
        }

        /// <summary>
        /// Concept slot. GetChildren adds it, RemoveChild clears it on a CompositeId match, and
        /// ReplaceChild swaps it when the new item has the Concept type.
        /// </summary>
        private Concept conceptField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic", Order = 400)]
        public Concept Concept {
            get {
                return this.conceptField;
            }
            set {
                // Object.Equals also treats two nulls as equal, so clearing an already empty
                // concept raises nothing and subscribes nothing.
                if (Object.Equals(this.conceptField, value)) {
                    return;
                }
                this.conceptField = value;
                this.OnPropertyChanged("Concept");
                // When change tracking is on, every property change inside the new concept is
                // re-raised on this variable under the concept's own property name, so listeners
                // of the variable hear about edits to its concept. Assigning null skips the
                // subscription.
                if (this.Concept != null && !VersionableBase.DisableChangeTracking) {
                    this.Concept.PropertyChanged += (s, e) => {
                        this.OnPropertyChanged(e.PropertyName);
                        return;
                    };
                }
            }
        }
        /// <summary>Gets a value indicating the object's item type.</summary>
        /// <value>The object's item type.</value>
        public override Guid ItemType {
            // ReplaceChild compares child.ItemType against constants like this one. A Variable
            // child is therefore tried both in SourceVariables and in WeightVariableReference.
            get { return DdiItemType.Variable; }
        }

        /// <summary>
        /// These are questions the variable is derived from. Like the other source lists, the
        /// collection has no setter, is watched in WatchProperties and is returned by GetChildren.
        /// </summary>
        private ObservableCollection<Question> sourceQuestions = new ObservableCollection<Question>();
        [ComponentModelDataAnnotations.Display(GroupName = "Sources", Order = 500)]
        public ObservableCollection<Question> SourceQuestions {
            get { return this.sourceQuestions; }
        }

        private ObservableCollection<QuestionGrid> sourceQuestionGrids = new ObservableCollection<QuestionGrid>();

        [ComponentModelDataAnnotations.Display(GroupName = "Sources", Order = 510)]
        public ObservableCollection<QuestionGrid> SourceQuestionGrids {
            get { return this.sourceQuestionGrids; }
        }

        private ObservableCollection<QuestionBlock> sourceQuestionBlocks = new ObservableCollection<QuestionBlock>();

        [ComponentModelDataAnnotations.Display(GroupName = "Sources", Order = 520)]
        public ObservableCollection<QuestionBlock> SourceQuestionBlocks {
            get { return this.sourceQuestionBlocks; }
        }

        private ObservableCollection<Measurement> sourceMeasurements = new ObservableCollection<Measurement>();

        [ComponentModelDataAnnotations.Display(GroupName = "Sources", Order = 525)]
        public ObservableCollection<Measurement> SourceMeasurements {
            get { return this.sourceMeasurements; }
        }

        private Parameter sourceParameter;

        [ComponentModelDataAnnotations.Display(GroupName = "Misc", Order = 1000)]
        public Parameter SourceParameter {
            get {
                return this.sourceParameter;
            }
            set {
                if (Object.Equals(this.sourceParameter, value)) {
                    return;
                }
                this.sourceParameter = value;
                this.RaisePropertyChanged("SourceParameter");

                // Passes the newly assigned parameter to WatchProperty, as WatchProperties also
                // does, so a replacement parameter is watched and not only the one present when
                // watching began.
                this.WatchProperty(this.SourceParameter, "sourceParameter");
            }
        }

        /// <summary>
        /// These are other variables this one is derived from. One variable can sit here and also
        /// be WeightVariableReference, and ReplaceChild then updates both places in a single call.
        /// </summary>
        private ObservableCollection<Variable> SourceVariablesField = new ObservableCollection<Variable>();

        [ComponentModelDataAnnotations.Display(GroupName = "Sources", Order = 530)]
        public ObservableCollection<Variable> SourceVariables {
            get {
                return this.SourceVariablesField;
            }
        }

        /// <summary>
        /// ConceptualVariable slot. It appears in all three child methods and is replaced when the
        /// new item has the ConceptualVariable type.
        /// </summary>
        private ConceptualVariable conceptualVariableField;

        [ComponentModelDataAnnotations.Display(GroupName = "Concept", Order = 500)]
        public ConceptualVariable ConceptualVariable {
            get {
                return this.conceptualVariableField;
            }
            set {
                if (Object.Equals(this.conceptualVariableField, value)) {
                    return;
                }
                this.conceptualVariableField = value;
                this.RaisePropertyChanged("ConceptualVariable");
            }
        }

        private RepresentedVariable representedVariableField;

        [ComponentModelDataAnnotations.Display(GroupName = "Concept", Order = 500)]
        public RepresentedVariable RepresentedVariable {
            get {
                return this.representedVariableField;
            }
            set {
                if (Object.Equals(this.representedVariableField, value)) {
                    return;
                }
                this.representedVariableField = value;
                this.RaisePropertyChanged("RepresentedVariable");
            }
        }

        /// <summary>Gets the children of this instance.</summary>
        /// <returns>An enumerable collection of children.</returns>
        public override ChildItemCollection GetChildren() {
            // Starts from the base class's children and appends references in a fixed order:
            // universes, concept, unit type, source questions, grids, blocks, measurements and
            // variables; then the parameter's children, code list and classification; then the
            // weight variable, conceptual and represented variables, imputation, both instructions
            // and missing values. Null single references are skipped.
            ChildItemCollection children = base.GetChildren();

            foreach (Universe universe in this.Universes) {
                children.Add(universe);
            }
            if (this.Concept != null) {
                children.Add(this.Concept);
            }
            if (this.UnitType != null) {
                children.Add(this.UnitType);
            }
            foreach (Question question in this.SourceQuestions) {
                children.Add(question);
            }
            foreach (QuestionGrid grid in this.SourceQuestionGrids) {
                children.Add(grid);
            }
            foreach (QuestionBlock block in this.SourceQuestionBlocks) {
                children.Add(block);
            }
            foreach (Measurement measurement in this.SourceMeasurements) {
                children.Add(measurement);
            }
            foreach (Variable sourceVariable in this.SourceVariables) {
                children.Add(sourceVariable);
            }
            // The parameter's own children are merged in instead of the parameter itself, so the
            // items it points to appear as children of this variable.
            if (this.SourceParameter != null) {
                children.Merge(this.SourceParameter.GetChildren());
            }

            // The response domain itself is not a child. Only the code list and the classification
            // it points to are, and each is added only when set.
            if (this.CodeRepresentation != null && this.CodeRepresentation.Codes != null) {
                children.Add(this.CodeRepresentation.Codes);
            }
            if (this.CodeRepresentation?.Classification != null) {
                children.Add(this.CodeRepresentation.Classification);
            }
            if (this.WeightVariableReference != null) {
                children.Add(this.WeightVariableReference);
            }
            if (this.ConceptualVariable != null) {
                children.Add(this.ConceptualVariable);
            }
            if (this.RepresentedVariable != null) {
                children.Add(this.RepresentedVariable);
            }
            if (this.Imputation != null) {
                children.Add(this.Imputation);
            }
            if (this.ProcessingInstructionGeneral != null) {
                children.Add(this.ProcessingInstructionGeneral);
            }
            if (this.ProcessingInstructionGeneration != null) {
                children.Add(this.ProcessingInstructionGeneration);
            }
            if (this.MissingValues != null) {
                children.Add(this.MissingValues);
            }
            return children;
        }

        /// <summary>If the input is a child of the object, removes it.</summary>
        /// <param name="child">The identifying reference to the child to remove.</param>
        /// <returns>The number of removals that happened.</returns>
        public override int RemoveChild(IdentifierTriple child) {
            // A null child is rejected before the base class or any collection is touched.
            if (child == null) {
                throw new ArgumentNullException("child");
            }

            // The result sums every slot that held the child: base removals, matches in the six
            // collections, the parameter's own removals, and one for each single reference cleared
            // below.
            int removed = base.RemoveChild(child);
            removed += IdentifiableBase.RemoveChildHelper(child, new IList[] {
                this.Universes,
                this.SourceQuestions,
                this.sourceQuestionGrids,
                this.sourceQuestionBlocks,
                this.SourceMeasurements,
                this.SourceVariables
            });

            // The parameter removes the child from its own references, and its count is added to
            // this one.
            if (this.SourceParameter != null) {
                removed += this.SourceParameter.RemoveChild(child);
            }
            // Each single reference is matched by CompositeId and cleared through its property
            // setter, so its change event fires. A child held in two slots counts twice: a
            // GeneralInstructionCoding used as both Imputation and ProcessingInstructionGeneral
            // adds 2. Clearing the code list leaves a code domain without codes, which makes
            // IsValid false.
            if (this.CodeRepresentation != null && this.CodeRepresentation.Codes != null && this.CodeRepresentation.Codes.CompositeId == child) {
                this.CodeRepresentation.Codes = null;
                removed++;
            }
            if (this.CodeRepresentation != null && this.CodeRepresentation.Classification != null && this.CodeRepresentation.Classification.CompositeId == child) {
                this.CodeRepresentation.Classification = null;
                removed++;
            }
            if (this.Concept != null && this.Concept.CompositeId == child) {
                this.Concept = null;
                removed++;
            }
            if (this.UnitType != null && this.UnitType.CompositeId == child) {
                this.UnitType = null;
                removed++;
            }
            if (this.WeightVariableReference != null && this.WeightVariableReference.CompositeId == child) {
                this.WeightVariableReference = null;
                removed++;
            }
            if (this.ConceptualVariable != null && this.ConceptualVariable.CompositeId == child) {
                this.ConceptualVariable = null;
                removed++;
            }
            if (this.RepresentedVariable != null && this.RepresentedVariable.CompositeId == child) {
                this.RepresentedVariable = null;
                removed++;
            }
            if (this.Imputation != null && this.Imputation.CompositeId == child) {
                this.Imputation = null;
                removed++;
            }
            if (this.ProcessingInstructionGeneral != null && this.ProcessingInstructionGeneral.CompositeId == child) {
                this.ProcessingInstructionGeneral = null;
                removed++;
            }
            if (this.ProcessingInstructionGeneration != null && this.ProcessingInstructionGeneration.CompositeId == child) {
                this.ProcessingInstructionGeneration = null;
                removed++;
            }
            if (this.MissingValues != null && this.MissingValues.CompositeId == child) {
                this.MissingValues = null;
                removed++;
            }
            return removed;
        }

        /// <summary>Replaces a value for a child.</summary>
        /// <param name="toReplace">The identifying reference to the child to replace.</param>
        /// <param name="child">The child to insert in place of the child to remove.</param>
        /// <returns>The number of replacements that happened.</returns>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child) {
            // Only the new child is checked for null; toReplace is passed on unchecked.
            if (child == null) {
                throw new ArgumentNullException("child");
            }

            // Base replacements come first. After that, only the slots whose type matches
            // child.ItemType are tried, so a child of an unlisted type reaches only the base class
            // and the parameter.
            int replaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Universe) {
                // Collections go through Extensions.ReplaceChild. Single references go through
                // TryReplaceChild, which receives a getter and a setter lambda, so any assignment
                // it makes goes through the property setter and its change event.
                replaced += Extensions.ReplaceChild<Universe>(this.Universes, toReplace, child);
            }
            if (child.ItemType == DdiItemType.Concept) {
                replaced += VersionableBase.TryReplaceChild<Concept>(() => this.Concept, x => this.Concept = x, toReplace, child);
            }
            if (child.ItemType == DdiItemType.UnitType) {
                replaced += VersionableBase.TryReplaceChild<UnitType>(() => this.UnitType, x => this.UnitType = x, toReplace, child);
            }
            if (child.ItemType == DdiItemType.ConceptualVariable) {
                replaced += VersionableBase.TryReplaceChild<ConceptualVariable>(() => this.ConceptualVariable, x => this.ConceptualVariable = x, toReplace, child);
            }
            if (child.ItemType == DdiItemType.RepresentedVariable) {
                replaced += VersionableBase.TryReplaceChild<RepresentedVariable>(() => this.RepresentedVariable, x => this.RepresentedVariable = x, toReplace, child);
            }
            if (child.ItemType == DdiItemType.QuestionItem) {
                replaced += Extensions.ReplaceChild<Question>(this.SourceQuestions, toReplace, child);
            }
            if (child.ItemType == DdiItemType.QuestionGrid) {
                replaced += Extensions.ReplaceChild<QuestionGrid>(this.sourceQuestionGrids, toReplace, child);
            }
            if (child.ItemType == DdiItemType.QuestionBlock) {
                replaced += Extensions.ReplaceChild<QuestionBlock>(this.sourceQuestionBlocks, toReplace, child);
            }
            if (child.ItemType == DdiItemType.MeasurementItem) {
                replaced += Extensions.ReplaceChild<Measurement>(this.SourceMeasurements, toReplace, child);
            }
            // A Variable can fill two kinds of slot, so both the source list and the weight
            // reference are tried and their counts are summed.
            if (child.ItemType == DdiItemType.Variable) {
                replaced += Extensions.ReplaceChild<Variable>(this.SourceVariables, toReplace, child);
                replaced += VersionableBase.TryReplaceChild<Variable>(() => this.WeightVariableReference, x => this.WeightVariableReference = x, toReplace, child);
            }
            // Imputation and ProcessingInstructionGeneral share the GeneralInstruction type, so
            // both are tried and each match adds one.
            if (child.ItemType == DdiItemType.GeneralInstruction) {
                replaced += VersionableBase.TryReplaceChild<GeneralInstructionCoding>(() => this.Imputation, x => this.Imputation = x, toReplace, child);
                replaced += VersionableBase.TryReplaceChild<GeneralInstructionCoding>(() => this.ProcessingInstructionGeneral, x => this.ProcessingInstructionGeneral = x, toReplace, child);
            }
            if (child.ItemType == DdiItemType.GenerationInstruction) {
                replaced += VersionableBase.TryReplaceChild<GenerationInstructionCoding>(() => this.ProcessingInstructionGeneration, x => this.ProcessingInstructionGeneration = x, toReplace, child);
            }
            if (child.ItemType == DdiItemType.ManagedMissingValuesRepresentation) {
                replaced += VersionableBase.TryReplaceChild<ManagedMissingValuesRepresentation>(() => this.MissingValues, x => this.MissingValues = x, toReplace, child);
            }
            // A code list is replaced only inside an existing code domain that already holds one.
            // A code domain with no list is not filled by this call.
            if (child.ItemType == DdiItemType.CodeList && this.CodeRepresentation != null && this.CodeRepresentation.Codes != null) {
                replaced += VersionableBase.TryReplaceChild<CodeList>(() => this.CodeRepresentation.Codes, x => this.CodeRepresentation.Codes = x, toReplace, child);
            }
            // The classification slot follows the same rule and is tried only when the code domain
            // already has a classification.
            if (child.ItemType == DdiItemType.StatisticalClassification) {
                if (this.CodeRepresentation?.Classification != null) {
                    replaced += VersionableBase.TryReplaceChild<StatisticalClassification>(() => this.CodeRepresentation.Classification, x => this.CodeRepresentation.Classification = x, toReplace, child);
                }
            }
            // The parameter is asked on every call, whatever the child's type, and its count is
            // added.
            if (this.SourceParameter != null) {
                replaced += this.SourceParameter.ReplaceChild(toReplace, child);
            }
            return replaced;
        }

        private string responseUnitField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public string ResponseUnit {
            get {
                return this.responseUnitField;
            }
            set {
                // Ordinal comparison means a case-only edit, such as "kg" to "KG", counts as a
                // change and raises the event.
                if (String.Equals(this.responseUnitField, value, StringComparison.Ordinal)) {
                    return;
                }
                this.responseUnitField = value;
                this.RaisePropertyChanged("ResponseUnit");
            }
        }

        private string analysisUnitField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public string AnalysisUnit {
            get {
                return this.analysisUnitField;
            }
            set {
                if (String.Equals(this.analysisUnitField, value, StringComparison.Ordinal)) {
                    return;
                }
                this.analysisUnitField = value;
                this.RaisePropertyChanged("AnalysisUnit");
            }
        }

        /// <summary>
        /// Unit type slot. It is returned by GetChildren, cleared by RemoveChild on a match and
        /// replaced for the UnitType item type.
        /// </summary>
        private UnitType unitTypeField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic", Order = 500)]
        public UnitType UnitType {
            get {
                return this.unitTypeField;
            }
            set {
                if (Object.Equals(this.unitTypeField, value)) {
                    return;
                }
                this.unitTypeField = value;
                this.RaisePropertyChanged("UnitType");
            }
        }

        private Nullable<int> startPositionField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public Nullable<int> StartPosition {
            get {
                return this.startPositionField;
            }
            set {
                // Nullable.Equals treats two nulls as equal and null against any number as
                // different. Clearing a set position therefore raises the event, while clearing an
                // empty one does not.
                if (Nullable.Equals(this.startPositionField, value)) {
                    return;
                }
                this.startPositionField = value;
                this.RaisePropertyChanged("StartPosition");
            }
        }

        private Nullable<int> endPositionField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public Nullable<int> EndPosition {
            get {
                return this.endPositionField;
            }
            set {
                if (Nullable.Equals(this.endPositionField, value)) {
                    return;
                }
                this.endPositionField = value;
                this.RaisePropertyChanged("EndPosition");
            }
        }

        private Nullable<int> arrayPositionField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public Nullable<int> ArrayPosition {
            get {
                return this.arrayPositionField;
            }
            set {
                if (Nullable.Equals(this.arrayPositionField, value)) {
                    return;
                }
                this.arrayPositionField = value;
                this.RaisePropertyChanged("ArrayPosition");
            }
        }

        private Nullable<int> widthField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public Nullable<int> Width {
            get {
                return this.widthField;
            }
            set {
                if (Nullable.Equals(this.widthField, value)) {
                    return;
                }
                this.widthField = value;
                this.RaisePropertyChanged("Width");
            }
        }

        private CodeValue StorageFormatField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public CodeValue StorageFormat {
            get {
                return this.StorageFormatField;
            }
            set {
                if (Object.Equals(this.StorageFormatField, value)) {
                    return;
                }
                this.StorageFormatField = value;
                this.RaisePropertyChanged("StorageFormat");
                // WatchProperty is called after the event with the value just stored, so the new
                // CodeValue is the one watched.
                this.WatchProperty(this.StorageFormat, "StorageFormat");
            }
        }

        private AggregationMethodType aggregationMethodField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public AggregationMethodType AggregationMethod {
            get {
                return this.aggregationMethodField;
            }
            set {
                if (this.aggregationMethodField == value) {
                    return;
                }
                this.aggregationMethodField = value;
                this.RaisePropertyChanged("AggregationMethod");
            }
        }

        private string measurementUnitField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public string MeasurementUnit {
            get {
                return this.measurementUnitField;
            }
            set {
                if (String.Equals(this.measurementUnitField, value, StringComparison.Ordinal)) {
                    return;
                }
                this.measurementUnitField = value;
                this.RaisePropertyChanged("MeasurementUnit");
            }
        }

        private CodeValue RoleField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public CodeValue Role {
            get {
                return this.RoleField;
            }
            set {
                if (Object.Equals(this.RoleField, value)) {
                    return;
                }
                this.RoleField = value;
                this.RaisePropertyChanged("Role");
                // Role is watched the same way as StorageFormat, after the event and with the
                // newly assigned value.
                this.WatchProperty(this.Role, "Role");
            }
        }

        private bool _isWeight;

        /// <summary>
        /// The weight flag has two stores. The getter reads the numeric domain's IsWeight when a
        /// numeric domain exists, and otherwise the local _isWeight field.
        /// </summary>
        public bool IsWeight {
            get {
                // Try to pull from the IsWeight field on the numeric domain if we have it.
                if (this.NumericRepresentation != null) {
                    return this.NumericRepresentation.IsWeight;
                }

                // If we have no numeric representation just return what
                // we already have from the IsWeight placeholder field.
                return _isWeight;
            }
            set {
                // The early return needs both the local field and the numeric domain's flag to
                // already match.
                if (_isWeight == value && this.IsWeight == value) { return; }

                // If we have a numeric representation, try to set
                // the value here as well. 
                if (this.NumericRepresentation != null) {
                    // Example: a numeric domain's flag is false and _isWeight is already true.
                    // Setting true still runs because the getter reports false, so the domain is
                    // set to true and the event fires.
                    this.NumericRepresentation.IsWeight = value;
                }

                // Save it to the placeholder, just in case
                // we don't have a numeric representation at this point,
                // this will effectively then delay setting until
                // we do have one.
                _isWeight = value;

                this.RaisePropertyChanged("IsWeight");
            }
        }

        private bool isTemporalField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public bool IsTemporal {
            get {
                return this.isTemporalField;
            }
            set {
                if (this.isTemporalField == value) {
                    return;
                }
                this.isTemporalField = value;
                this.RaisePropertyChanged("IsTemporal");
            }
        }

        private bool isGeographicField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public bool IsGeographic {
            get {
                return this.isGeographicField;
            }
            set {
                if (this.isGeographicField == value) {
                    return;
                }
                this.isGeographicField = value;
                this.RaisePropertyChanged("IsGeographic");
            }
        }

        private AdditivityType additivityField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public AdditivityType Additivity {
            get {
                return this.additivityField;
            }
            set {
                if (this.additivityField == value) {
                    return;
                }
                this.additivityField = value;
                this.RaisePropertyChanged("Additivity");
            }
        }

        /// <summary>
        /// Missing-value set slot, handled by all three child methods for the
        /// ManagedMissingValuesRepresentation item type.
        /// </summary>
        private ManagedMissingValuesRepresentation missingValuesField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public ManagedMissingValuesRepresentation MissingValues {
            get {
                return this.missingValuesField;
            }
            set {
                if (Object.Equals(this.missingValuesField, value)) {
                    return;
                }
                this.missingValuesField = value;
                this.RaisePropertyChanged("MissingValues");
            }
        }

        /// <summary>
        /// Reference to another variable. RemoveChild and ReplaceChild treat it as a child slot
        /// alongside SourceVariables.
        /// </summary>
        private Variable weightVariableReferenceField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public Variable WeightVariableReference {
            get {
                return this.weightVariableReferenceField;
            }
            set {
                if (Object.Equals(this.weightVariableReferenceField, value)) {
                    return;
                }
                this.weightVariableReferenceField = value;
                this.RaisePropertyChanged("WeightVariableReference");
            }
        }

        private StandardWeightCoding standardWeight;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public StandardWeightCoding StandardWeight {
            get {
                return this.standardWeight;
            }
            set {
                if (Object.Equals(this.standardWeight, value)) {
                    return;
                }
                this.standardWeight = value;
                this.RaisePropertyChanged("StandardWeight");
                // This coding is watched for inner changes, but unlike WeightVariableReference it
                // is not returned by GetChildren or handled by the remove and replace methods.
                this.WatchProperty(this.StandardWeight, "StandardWeight");
            }
        }

        /// <summary>
        /// Imputation and ProcessingInstructionGeneral hold the same type, so ReplaceChild tries
        /// both when a general instruction is replaced.
        /// </summary>
        private GeneralInstructionCoding imputationField;

        [ComponentModelDataAnnotations.Display(GroupName = "Basic:Metadata", Order = 500)]
        public GeneralInstructionCoding Imputation {
            get {
                return this.imputationField;
            }
            set {
                if (Object.Equals(this.imputationField, value)) {
                    return;
                }
                this.imputationField = value;
                this.RaisePropertyChanged("Imputation");
            }
        }

        private GeneralInstructionCoding processingInstructionGeneralField;

        public GeneralInstructionCoding ProcessingInstructionGeneral {
            get {
                return this.processingInstructionGeneralField;
            }
            set {
                if (Object.Equals(this.processingInstructionGeneralField, value)) {
                    return;
                }
                this.processingInstructionGeneralField = value;
                this.RaisePropertyChanged("ProcessingInstructionGeneral");
            }
        }

        private GenerationInstructionCoding processingInstructionGenerationField;

        /// <summary>
        /// Generation instruction slot, the only one ReplaceChild fills for the
        /// GenerationInstruction item type.
        /// </summary>
        public GenerationInstructionCoding ProcessingInstructionGeneration {
            get {
                return this.processingInstructionGenerationField;
            }
            set {
                if (Object.Equals(this.processingInstructionGenerationField, value)) {
                    return;
                }
                this.processingInstructionGenerationField = value;
                this.RaisePropertyChanged("ProcessingInstructionGeneration");
            }
        }

        private DateTimeDomain dateTimeRepresentationField;

        public DateTimeDomain DateTimeRepresentation {
            get {
                return this.dateTimeRepresentationField;
            }
            set {
                // Assigning this domain does not clear the other three. If a code, text or numeric
                // domain is also set, that domain still wins in RepresentationType and
                // ActiveRepresentation, while the flags reflect this assignment.
                if (Object.Equals(this.dateTimeRepresentationField, value)) {
                    return;
                }
                this.dateTimeRepresentationField = value;
                // RepresentationType is announced because it is derived from which domains are
                // non-null.
                this.RaisePropertyChanged("RepresentationType");
                this.RaisePropertyChanged("DateTimeRepresentation");
                // A date-time domain sets both flags false, the same pair the RepresentationType
                // setter uses. The numeric setter uses false/true, text uses false/false and code
                // uses true/true.
                this.ShouldCalculateFrequenciesForValidValues = false;
                this.ShouldCalculateFrequenciesForInvalidValues = false;

                // The new domain is watched, and WatchRepresentationType subscribes every non-null
                // domain so that edits inside it raise IsValid.
                this.WatchProperty(this.DateTimeRepresentation, "DateTimeRepresentation");
                this.WatchRepresentationType();

                // The derived properties are announced last, after the flags and subscriptions are
                // in place.
                this.OnPropertyChanged("ActiveRepresentation");
                this.OnPropertyChanged("IsValid");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForValidValues");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForInvalidValues");
            }
        }

        private NumericDomain numericRepresentationField;

        public NumericDomain NumericRepresentation {
            get {
                return this.numericRepresentationField;
            }
            set {
                if (Object.Equals(this.numericRepresentationField, value)) {
                    return;
                }
                this.numericRepresentationField = value;
                // IsWeight is announced because its getter reads the numeric domain, so its value
                // can change with the domain.
                RaisePropertyChanged("IsWeight");
                this.RaisePropertyChanged("RepresentationType");
                this.RaisePropertyChanged("NumericRepresentation");
                // A numeric domain counts frequencies only for invalid values.
                this.ShouldCalculateFrequenciesForValidValues = false;
                this.ShouldCalculateFrequenciesForInvalidValues = true;

                this.WatchProperty(this.NumericRepresentation, "NumericRepresentation");
                this.WatchRepresentationType();

                this.OnPropertyChanged("ActiveRepresentation");
                this.OnPropertyChanged("IsValid");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForValidValues");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForInvalidValues");
            }
        }

        private TextDomain textRepresentationField;

        public TextDomain TextRepresentation {
            get {
                return this.textRepresentationField;
            }
            set {
                if (Object.Equals(this.textRepresentationField, value)) {
                    return;
                }
                this.textRepresentationField = value;
                this.RaisePropertyChanged("RepresentationType");
                this.RaisePropertyChanged("TextRepresentation");
                // A text domain turns off both frequency flags.
                this.ShouldCalculateFrequenciesForValidValues = false;
                this.ShouldCalculateFrequenciesForInvalidValues = false;

                this.WatchProperty(this.TextRepresentation, "TextRepresentation");
                this.WatchRepresentationType();

                this.OnPropertyChanged("ActiveRepresentation");
                this.OnPropertyChanged("IsValid");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForValidValues");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForInvalidValues");
            }
        }

        private CodeDomain codeRepresentationField;

        public CodeDomain CodeRepresentation {
            get {
                return this.codeRepresentationField;
            }
            set {
                if (Object.Equals(this.codeRepresentationField, value)) {
                    return;
                }
                this.codeRepresentationField = value;
                this.RaisePropertyChanged("RepresentationType");
                this.RaisePropertyChanged("CodeRepresentation");
                // A code domain is the only one that turns on both frequency flags.
                this.ShouldCalculateFrequenciesForValidValues = true;
                this.ShouldCalculateFrequenciesForInvalidValues = true;

                this.WatchProperty(this.CodeRepresentation, "CodeRepresentation");

                this.WatchRepresentationType();

                this.OnPropertyChanged("ActiveRepresentation");
                this.OnPropertyChanged("IsValid");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForValidValues");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForInvalidValues");

            }
        }

        /// <summary>
        /// This value is derived, not stored, and JsonIgnore keeps it out of Newtonsoft JSON
        /// output. It returns the first non-null domain in the order code, text, numeric,
        /// date-time, or null when none is set.
        /// </summary>
        [Renbetra.Model.NoDiff]
        [JsonIgnore]
        [DoNotPropagate]
        public ResponseDomain ActiveRepresentation {
            get {

                if (this.CodeRepresentation != null) {
                    return this.CodeRepresentation;
                }

                if (this.TextRepresentation != null) {
                    return this.TextRepresentation;
                }

                if (this.NumericRepresentation != null) {
                    return this.NumericRepresentation;
                }

                if (this.DateTimeRepresentation != null) {
                    return this.DateTimeRepresentation;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the response domain type.
        /// </summary>
        /// <value>The response domain type.</value>
        public RepresentationType RepresentationType {
            // Uses the same order as ActiveRepresentation, so the two always name the same domain.
            // The result is Unknown when all four domains are null.
            get {
                if (this.CodeRepresentation != null) {
                    return RepresentationType.Code;
                }
                if (this.TextRepresentation != null) {
                    return RepresentationType.Text;
                }
                if (this.NumericRepresentation != null) {
                    return RepresentationType.Numeric;
                }
                if (this.DateTimeRepresentation != null) {
                    return RepresentationType.DateTime;
                }
                return RepresentationType.Unknown;
            }
            set {
                // Choosing the current type returns early and keeps the existing domain and its
                // contents. Any other choice builds a fresh, empty domain and discards the old
                // one.
                if (this.RepresentationType == value)
                    return;
                switch (value) {
                    // Each nested setter runs its own events and flag resets, so the explicit flag
                    // assignments at the end of each case decide the final values. Example, Code
                    // to Numeric: clearing CodeRepresentation sets both flags true, assigning the
                    // new NumericDomain sets false/true, and the case then sets false/true again.
                    case RepresentationType.Code:
                        this.CodeRepresentation = new CodeDomain();
                        this.TextRepresentation = null;
                        this.NumericRepresentation = null;
                        this.DateTimeRepresentation = null;
                        this.ShouldCalculateFrequenciesForValidValues = true;
                        this.ShouldCalculateFrequenciesForInvalidValues = true;
                        break;
                    case RepresentationType.Text:
                        this.CodeRepresentation = null;
                        this.TextRepresentation = new TextDomain();
                        this.NumericRepresentation = null;
                        this.DateTimeRepresentation = null;
                        this.ShouldCalculateFrequenciesForValidValues = false;
                        this.ShouldCalculateFrequenciesForInvalidValues = false;
                        break;
                    case RepresentationType.Numeric:
                        this.CodeRepresentation = null;
                        this.TextRepresentation = null;
                        this.NumericRepresentation = new NumericDomain();
                        this.DateTimeRepresentation = null;
                        this.ShouldCalculateFrequenciesForValidValues = false;
                        this.ShouldCalculateFrequenciesForInvalidValues = true;
                        break;
                    case RepresentationType.DateTime:
                        this.CodeRepresentation = null;
                        this.TextRepresentation = null;
                        this.NumericRepresentation = null;
                        this.DateTimeRepresentation = new DateTimeDomain();
                        this.ShouldCalculateFrequenciesForValidValues = false;
                        this.ShouldCalculateFrequenciesForInvalidValues = false;
                        break;
                    default:
                        // Unknown and any other value clear all four domains but leave the flags
                        // as the last setter that ran left them. From Code, that setter is the one
                        // clearing CodeRepresentation, so both flags stay true.
                        this.CodeRepresentation = null;
                        this.TextRepresentation = null;
                        this.NumericRepresentation = null;
                        this.DateTimeRepresentation = null;
                        break;
                }

                // These events are raised after all four domain setters have run, so listeners
                // hear the final combined state.
                this.OnPropertyChanged("RepresentationType");
                this.OnPropertyChanged("ActiveRepresentation");
                this.OnPropertyChanged("CodeRepresentation");
                this.OnPropertyChanged("IsValid");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForValidValues");
                this.OnPropertyChanged("ShouldCalculateFrequenciesForInvalidValues");

                // Subscribes whichever domain is now set, so that edits inside it raise IsValid.
                this.WatchRepresentationType();
            }
        }

        /// <summary>
        /// The enum values are read once, when the type is initialized, and the same array is
        /// returned on every access.
        /// </summary>
        private static Array additivityTypes = Enum.GetValues(typeof(AdditivityType));

        [Renbetra.Model.NoDiff]
        [ComponentModelDataAnnotations.UIHint("skip")]
        public static Array AdditivityTypes {
            get {
                return Variable.additivityTypes;
            }
        }


        private bool shouldCalculateFrequenciesForValidValuesField;

        /// <summary>
        /// The domain setters and the RepresentationType setter assign this flag. Elsewhere in this
        /// class it is only stored and announced.
        /// </summary>
        public bool ShouldCalculateFrequenciesForValidValues {
            get {
                return this.shouldCalculateFrequenciesForValidValuesField;
            }
            set {
                if (this.shouldCalculateFrequenciesForValidValuesField == value) {
                    return;
                }
                this.shouldCalculateFrequenciesForValidValuesField = value;
                this.RaisePropertyChanged("ShouldCalculateFrequenciesForValidValues");
            }
        }

        private bool shouldCalculateFrequenciesForInvalidValuesField;

        public bool ShouldCalculateFrequenciesForInvalidValues {
            get {
                return this.shouldCalculateFrequenciesForInvalidValuesField;
            }
            set {
                if (this.shouldCalculateFrequenciesForInvalidValuesField == value) {
                    return;
                }
                this.shouldCalculateFrequenciesForInvalidValuesField = value;
                this.RaisePropertyChanged("ShouldCalculateFrequenciesForInvalidValues");
            }
        }

        public Variable() {
            // Subscribes whichever response domains are already non-null at this point.
            this.WatchRepresentationType();
        }

        /// <summary>
        /// Each non-null domain gets a handler that turns any of its property changes into an
        /// IsValid event. Nothing is subscribed while change tracking is disabled.
        /// </summary>
        private void WatchRepresentationType() {
            if (this.CodeRepresentation != null && !VersionableBase.DisableChangeTracking) {
                this.CodeRepresentation.PropertyChanged += (s, e) => {
                    this.OnPropertyChanged("IsValid");
                    return;
                };
            }
            if (this.TextRepresentation != null && !VersionableBase.DisableChangeTracking) {
                this.TextRepresentation.PropertyChanged += (s, e) => {
                    this.OnPropertyChanged("IsValid");
                    return;
                };
            }
            if (this.NumericRepresentation != null && !VersionableBase.DisableChangeTracking) {
                this.NumericRepresentation.PropertyChanged += (s, e) => {
                    this.OnPropertyChanged("IsValid");
                    return;
                };
            }
            if (this.DateTimeRepresentation != null && !VersionableBase.DisableChangeTracking) {
                this.DateTimeRepresentation.PropertyChanged += (s, e) => {
                    this.OnPropertyChanged("IsValid");
                    return;
                };
            }
        }

        /// <summary>
        /// Returns false when no domain is set or when a code domain has no code list, and true
        /// otherwise, whatever a text, numeric or date-time domain contains. Example: after
        /// RemoveChild clears the code list, RepresentationType is still Code but IsValid is false.
        /// </summary>
        public bool IsValid {
            get {
                if (this.RepresentationType == RepresentationType.Unknown) {
                    return false;
                }
                if (this.CodeRepresentation != null &&
                    this.CodeRepresentation.Codes == null) {
                    return false;
                }
                return true;
            }
        }

        protected override void WatchProperties() {
            // Nothing is watched while change tracking is disabled. Concept is not listed here
            // because its own setter subscribes to it.
            if (VersionableBase.DisableChangeTracking) {
                return;
            }
            this.WatchCollection(this.Universes, "Universes");
            this.WatchCollection(this.SourceQuestions, "SourceQuestions");
            this.WatchCollection(this.SourceQuestionGrids, "SourceQuestionGrids");
            this.WatchCollection(this.SourceQuestionBlocks, "SourceQuestionBlocks");
            this.WatchCollection(this.SourceMeasurements, "SourceMeasurements");
            this.WatchProperty(this.SourceParameter, "SourceParameter");
            this.WatchCollection(this.SourceVariables, "SourceVariables");
            this.WatchProperty(this.StandardWeight, "StandardWeight");
            this.WatchProperty(this.DateTimeRepresentation, "DateTimeRepresentation");
            this.WatchProperty(this.NumericRepresentation, "NumericRepresentation");
            this.WatchProperty(this.TextRepresentation, "TextRepresentation");
            this.WatchProperty(this.CodeRepresentation, "CodeRepresentation");
            // The collections and object-valued properties above are registered by name first, and
            // then the base class watches its own.
            base.WatchProperties();
        }
    }
}
