namespace Ixvoria.Renbetra.Model.Ddi {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class DdiItemStrings {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;
        
        internal DdiItemStrings() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Ixvoria.Renbetra.Model.Ddi.DdiItemStrings", typeof(DdiItemStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ActionActivity_Plural {
            get {
                return ResourceManager.GetString("ActionActivity_Plural", resourceCulture);
            }
        }
        
        public static string ActionActivity_Singular {
            get {
                return ResourceManager.GetString("ActionActivity_Singular", resourceCulture);
            }
        }
        
        public static string ActivityBase_Plural {
            get {
                return ResourceManager.GetString("ActivityBase_Plural", resourceCulture);
            }
        }
        
        public static string ActivityBase_Singular {
            get {
                return ResourceManager.GetString("ActivityBase_Singular", resourceCulture);
            }
        }
        
        public static string Archive_Plural {
            get {
                return ResourceManager.GetString("Archive_Plural", resourceCulture);
            }
        }
        
        public static string Archive_Singular {
            get {
                return ResourceManager.GetString("Archive_Singular", resourceCulture);
            }
        }
        
        public static string Category_Plural {
            get {
                return ResourceManager.GetString("Category_Plural", resourceCulture);
            }
        }
        
        public static string Category_Singular {
            get {
                return ResourceManager.GetString("Category_Singular", resourceCulture);
            }
        }
        
        public static string CategoryGroup_Plural {
            get {
                return ResourceManager.GetString("CategoryGroup_Plural", resourceCulture);
            }
        }
        
        public static string CategoryGroup_Singular {
            get {
                return ResourceManager.GetString("CategoryGroup_Singular", resourceCulture);
            }
        }
        
        public static string CategoryScheme_Plural {
            get {
                return ResourceManager.GetString("CategoryScheme_Plural", resourceCulture);
            }
        }
        
        public static string CategoryScheme_Singular {
            get {
                return ResourceManager.GetString("CategoryScheme_Singular", resourceCulture);
            }
        }
        
        public static string ClassificationCorrespondenceTable_Plural {
            get {
                return ResourceManager.GetString("ClassificationCorrespondenceTable_Plural", resourceCulture);
            }
        }
        
        public static string ClassificationCorrespondenceTable_Singular {
            get {
                return ResourceManager.GetString("ClassificationCorrespondenceTable_Singular", resourceCulture);
            }
        }
        
        public static string ClassificationFamily_Plural {
            get {
                return ResourceManager.GetString("ClassificationFamily_Plural", resourceCulture);
            }
        }
        
        public static string ClassificationFamily_Singular {
            get {
                return ResourceManager.GetString("ClassificationFamily_Singular", resourceCulture);
            }
        }
        
        public static string ClassificationIndex_Plural {
            get {
                return ResourceManager.GetString("ClassificationIndex_Plural", resourceCulture);
            }
        }
        
        public static string ClassificationIndex_Singular {
            get {
                return ResourceManager.GetString("ClassificationIndex_Singular", resourceCulture);
            }
        }
        
        public static string ClassificationItem_Plural {
            get {
                return ResourceManager.GetString("ClassificationItem_Plural", resourceCulture);
            }
        }
        
        public static string ClassificationItem_Singular {
            get {
                return ResourceManager.GetString("ClassificationItem_Singular", resourceCulture);
            }
        }
        
        public static string ClassificationLevel_Plural {
            get {
                return ResourceManager.GetString("ClassificationLevel_Plural", resourceCulture);
            }
        }
        
        public static string ClassificationLevel_Singular {
            get {
                return ResourceManager.GetString("ClassificationLevel_Singular", resourceCulture);
            }
        }
        
        public static string ClassificationSeries_Plural {
            get {
                return ResourceManager.GetString("ClassificationSeries_Plural", resourceCulture);
            }
        }
        
        public static string ClassificationSeries_Singular {
            get {
                return ResourceManager.GetString("ClassificationSeries_Singular", resourceCulture);
            }
        }
        
        public static string CodeList_Plural {
            get {
                return ResourceManager.GetString("CodeList_Plural", resourceCulture);
            }
        }
        
        public static string CodeList_Singular {
            get {
                return ResourceManager.GetString("CodeList_Singular", resourceCulture);
            }
        }
        
        public static string CodeListGroup_Plural {
            get {
                return ResourceManager.GetString("CodeListGroup_Plural", resourceCulture);
            }
        }
        
        public static string CodeListGroup_Singular {
            get {
                return ResourceManager.GetString("CodeListGroup_Singular", resourceCulture);
            }
        }
        
        public static string CodeListScheme_Plural {
            get {
                return ResourceManager.GetString("CodeListScheme_Plural", resourceCulture);
            }
        }
        
        public static string CodeListScheme_Singular {
            get {
                return ResourceManager.GetString("CodeListScheme_Singular", resourceCulture);
            }
        }
        
        public static string Concept_Plural {
            get {
                return ResourceManager.GetString("Concept_Plural", resourceCulture);
            }
        }
        
        public static string Concept_Singular {
            get {
                return ResourceManager.GetString("Concept_Singular", resourceCulture);
            }
        }
        
        public static string ConceptGroup_Plural {
            get {
                return ResourceManager.GetString("ConceptGroup_Plural", resourceCulture);
            }
        }
        
        public static string ConceptGroup_Singular {
            get {
                return ResourceManager.GetString("ConceptGroup_Singular", resourceCulture);
            }
        }
        
        public static string ConceptScheme_Plural {
            get {
                return ResourceManager.GetString("ConceptScheme_Plural", resourceCulture);
            }
        }
        
        public static string ConceptScheme_Singular {
            get {
                return ResourceManager.GetString("ConceptScheme_Singular", resourceCulture);
            }
        }
        
        public static string ConceptualComponent_Plural {
            get {
                return ResourceManager.GetString("ConceptualComponent_Plural", resourceCulture);
            }
        }
        
        public static string ConceptualComponent_Singular {
            get {
                return ResourceManager.GetString("ConceptualComponent_Singular", resourceCulture);
            }
        }
        
        public static string ConceptualVariable_Plural {
            get {
                return ResourceManager.GetString("ConceptualVariable_Plural", resourceCulture);
            }
        }
        
        public static string ConceptualVariable_Singular {
            get {
                return ResourceManager.GetString("ConceptualVariable_Singular", resourceCulture);
            }
        }
        
        public static string ConceptualVariableGroup_Plural {
            get {
                return ResourceManager.GetString("ConceptualVariableGroup_Plural", resourceCulture);
            }
        }
        
        public static string ConceptualVariableGroup_Singular {
            get {
                return ResourceManager.GetString("ConceptualVariableGroup_Singular", resourceCulture);
            }
        }
        
        public static string ConceptualVariableScheme_Plural {
            get {
                return ResourceManager.GetString("ConceptualVariableScheme_Plural", resourceCulture);
            }
        }
        
        public static string ConceptualVariableScheme_Singular {
            get {
                return ResourceManager.GetString("ConceptualVariableScheme_Singular", resourceCulture);
            }
        }
        
        public static string ControlConstructGroup_Plural {
            get {
                return ResourceManager.GetString("ControlConstructGroup_Plural", resourceCulture);
            }
        }
        
        public static string ControlConstructGroup_Singular {
            get {
                return ResourceManager.GetString("ControlConstructGroup_Singular", resourceCulture);
            }
        }
        
        public static string ControlConstructScheme_Plural {
            get {
                return ResourceManager.GetString("ControlConstructScheme_Plural", resourceCulture);
            }
        }
        
        public static string ControlConstructScheme_Singular {
            get {
                return ResourceManager.GetString("ControlConstructScheme_Singular", resourceCulture);
            }
        }
        
        public static string CustomIfElseActivity_Plural {
            get {
                return ResourceManager.GetString("CustomIfElseActivity_Plural", resourceCulture);
            }
        }
        
        public static string CustomIfElseActivity_Singular {
            get {
                return ResourceManager.GetString("CustomIfElseActivity_Singular", resourceCulture);
            }
        }
        
        public static string CustomLoopActivity_Plural {
            get {
                return ResourceManager.GetString("CustomLoopActivity_Plural", resourceCulture);
            }
        }
        
        public static string CustomRepeatActivity_Plural {
            get {
                return ResourceManager.GetString("CustomRepeatActivity_Plural", resourceCulture);
            }
        }
        
        public static string CustomRepeatActivity_Singular {
            get {
                return ResourceManager.GetString("CustomRepeatActivity_Singular", resourceCulture);
            }
        }
        
        public static string CustomSequenceActivity_Plural {
            get {
                return ResourceManager.GetString("CustomSequenceActivity_Plural", resourceCulture);
            }
        }
        
        public static string CustomSequenceActivity_Singular {
            get {
                return ResourceManager.GetString("CustomSequenceActivity_Singular", resourceCulture);
            }
        }
        
        public static string CustomUntilActivity_Plural {
            get {
                return ResourceManager.GetString("CustomUntilActivity_Plural", resourceCulture);
            }
        }
        
        public static string CustomUntilActivity_Singular {
            get {
                return ResourceManager.GetString("CustomUntilActivity_Singular", resourceCulture);
            }
        }
        
        public static string CustomWhileActivity_Plural {
            get {
                return ResourceManager.GetString("CustomWhileActivity_Plural", resourceCulture);
            }
        }
        
        public static string CustomWhileActivity_Singular {
            get {
                return ResourceManager.GetString("CustomWhileActivity_Singular", resourceCulture);
            }
        }
        
        public static string DataCollection_Plural {
            get {
                return ResourceManager.GetString("DataCollection_Plural", resourceCulture);
            }
        }
        
        public static string DataCollection_Singular {
            get {
                return ResourceManager.GetString("DataCollection_Singular", resourceCulture);
            }
        }
        
        public static string DataCollectionMethodology_Plural {
            get {
                return ResourceManager.GetString("DataCollectionMethodology_Plural", resourceCulture);
            }
        }
        
        public static string DataCollectionMethodology_Singular {
            get {
                return ResourceManager.GetString("DataCollectionMethodology_Singular", resourceCulture);
            }
        }
        
        public static string DataRelationship_Plural {
            get {
                return ResourceManager.GetString("DataRelationship_Plural", resourceCulture);
            }
        }
        
        public static string DataRelationship_Singular {
            get {
                return ResourceManager.GetString("DataRelationship_Singular", resourceCulture);
            }
        }
        
        public static string DdiInstance_Plural {
            get {
                return ResourceManager.GetString("DdiInstance_Plural", resourceCulture);
            }
        }
        
        public static string DdiInstance_Singular {
            get {
                return ResourceManager.GetString("DdiInstance_Singular", resourceCulture);
            }
        }
        
        public static string GeneralInstruction_Plural {
            get {
                return ResourceManager.GetString("GeneralInstruction_Plural", resourceCulture);
            }
        }
        
        public static string GeneralInstruction_Singular {
            get {
                return ResourceManager.GetString("GeneralInstruction_Singular", resourceCulture);
            }
        }
        
        public static string GeneralInstructionCoding_Plural {
            get {
                return ResourceManager.GetString("GeneralInstructionCoding_Plural", resourceCulture);
            }
        }
        
        public static string GeneralInstructionCoding_Singular {
            get {
                return ResourceManager.GetString("GeneralInstructionCoding_Singular", resourceCulture);
            }
        }
        
        public static string GenerationInstruction_Plural {
            get {
                return ResourceManager.GetString("GenerationInstruction_Plural", resourceCulture);
            }
        }
        
        public static string GenerationInstruction_Singular {
            get {
                return ResourceManager.GetString("GenerationInstruction_Singular", resourceCulture);
            }
        }
        
        public static string GenerationInstructionCoding_Plural {
            get {
                return ResourceManager.GetString("GenerationInstructionCoding_Plural", resourceCulture);
            }
        }
        
        public static string GenerationInstructionCoding_Singular {
            get {
                return ResourceManager.GetString("GenerationInstructionCoding_Singular", resourceCulture);
            }
        }
        
        public static string GeographicLocation_Plural {
            get {
                return ResourceManager.GetString("GeographicLocation_Plural", resourceCulture);
            }
        }
        
        public static string GeographicLocation_Singular {
            get {
                return ResourceManager.GetString("GeographicLocation_Singular", resourceCulture);
            }
        }
        
        public static string GeographicLocationScheme_Plural {
            get {
                return ResourceManager.GetString("GeographicLocationScheme_Plural", resourceCulture);
            }
        }
        
        public static string GeographicLocationScheme_Singular {
            get {
                return ResourceManager.GetString("GeographicLocationScheme_Singular", resourceCulture);
            }
        }
        
        public static string Group_Plural {
            get {
                return ResourceManager.GetString("Group_Plural", resourceCulture);
            }
        }
        
        public static string Group_Singular {
            get {
                return ResourceManager.GetString("Group_Singular", resourceCulture);
            }
        }
        
        public static string Individual_Plural {
            get {
                return ResourceManager.GetString("Individual_Plural", resourceCulture);
            }
        }
        
        public static string Individual_Singular {
            get {
                return ResourceManager.GetString("Individual_Singular", resourceCulture);
            }
        }
        
        public static string InformationClassification_Plural {
            get {
                return ResourceManager.GetString("InformationClassification_Plural", resourceCulture);
            }
        }
        
        public static string InformationClassification_Singular {
            get {
                return ResourceManager.GetString("InformationClassification_Singular", resourceCulture);
            }
        }
        
        public static string InstructionGroup_Plural {
            get {
                return ResourceManager.GetString("InstructionGroup_Plural", resourceCulture);
            }
        }
        
        public static string InstructionGroup_Singular {
            get {
                return ResourceManager.GetString("InstructionGroup_Singular", resourceCulture);
            }
        }
        
        public static string Instrument_Plural {
            get {
                return ResourceManager.GetString("Instrument_Plural", resourceCulture);
            }
        }
        
        public static string Instrument_Singular {
            get {
                return ResourceManager.GetString("Instrument_Singular", resourceCulture);
            }
        }
        
        public static string InstrumentGroup_Plural {
            get {
                return ResourceManager.GetString("InstrumentGroup_Plural", resourceCulture);
            }
        }
        
        public static string InstrumentGroup_Singular {
            get {
                return ResourceManager.GetString("InstrumentGroup_Singular", resourceCulture);
            }
        }
        
        public static string InstrumentScheme_Plural {
            get {
                return ResourceManager.GetString("InstrumentScheme_Plural", resourceCulture);
            }
        }
        
        public static string InstrumentScheme_Singular {
            get {
                return ResourceManager.GetString("InstrumentScheme_Singular", resourceCulture);
            }
        }
        
        public static string InterviewerInstruction_Plural {
            get {
                return ResourceManager.GetString("InterviewerInstruction_Plural", resourceCulture);
            }
        }
        
        public static string InterviewerInstruction_Singular {
            get {
                return ResourceManager.GetString("InterviewerInstruction_Singular", resourceCulture);
            }
        }
        
        public static string InterviewerInstructionScheme_Plural {
            get {
                return ResourceManager.GetString("InterviewerInstructionScheme_Plural", resourceCulture);
            }
        }
        
        public static string InterviewerInstructionScheme_Singular {
            get {
                return ResourceManager.GetString("InterviewerInstructionScheme_Singular", resourceCulture);
            }
        }
        
        public static string LocalItems {
            get {
                return ResourceManager.GetString("LocalItems", resourceCulture);
            }
        }
        
        public static string LogicalProduct_Plural {
            get {
                return ResourceManager.GetString("LogicalProduct_Plural", resourceCulture);
            }
        }
        
        public static string LogicalProduct_Singular {
            get {
                return ResourceManager.GetString("LogicalProduct_Singular", resourceCulture);
            }
        }
        
        public static string LogicalRecord_Plural {
            get {
                return ResourceManager.GetString("LogicalRecord_Plural", resourceCulture);
            }
        }
        
        public static string LogicalRecord_Singular {
            get {
                return ResourceManager.GetString("LogicalRecord_Singular", resourceCulture);
            }
        }
        
        public static string Loop_Plural {
            get {
                return ResourceManager.GetString("Loop_Plural", resourceCulture);
            }
        }
        
        public static string Loop_Singular {
            get {
                return ResourceManager.GetString("Loop_Singular", resourceCulture);
            }
        }
        
        public static string ManagedDateTimeRepresentation_Plural {
            get {
                return ResourceManager.GetString("ManagedDateTimeRepresentation_Plural", resourceCulture);
            }
        }
        
        public static string ManagedDateTimeRepresentation_Singular {
            get {
                return ResourceManager.GetString("ManagedDateTimeRepresentation_Singular", resourceCulture);
            }
        }
        
        public static string ManagedMissingValuesRepresentation_Plural {
            get {
                return ResourceManager.GetString("ManagedMissingValuesRepresentation_Plural", resourceCulture);
            }
        }
        
        public static string ManagedMissingValuesRepresentation_Singular {
            get {
                return ResourceManager.GetString("ManagedMissingValuesRepresentation_Singular", resourceCulture);
            }
        }
        
        public static string ManagedNumericRepresentation_Plural {
            get {
                return ResourceManager.GetString("ManagedNumericRepresentation_Plural", resourceCulture);
            }
        }
        
        public static string ManagedNumericRepresentation_Singular {
            get {
                return ResourceManager.GetString("ManagedNumericRepresentation_Singular", resourceCulture);
            }
        }
        
        public static string ManagedRepresentationGroup_Plural {
            get {
                return ResourceManager.GetString("ManagedRepresentationGroup_Plural", resourceCulture);
            }
        }
        
        public static string ManagedRepresentationGroup_Singular {
            get {
                return ResourceManager.GetString("ManagedRepresentationGroup_Singular", resourceCulture);
            }
        }
        
        public static string ManagedRepresentationScheme_Plural {
            get {
                return ResourceManager.GetString("ManagedRepresentationScheme_Plural", resourceCulture);
            }
        }
        
        public static string ManagedRepresentationScheme_Singular {
            get {
                return ResourceManager.GetString("ManagedRepresentationScheme_Singular", resourceCulture);
            }
        }
        
        public static string ManagedScaleRepresentation_Plural {
            get {
                return ResourceManager.GetString("ManagedScaleRepresentation_Plural", resourceCulture);
            }
        }
        
        public static string ManagedScaleRepresentation_Singular {
            get {
                return ResourceManager.GetString("ManagedScaleRepresentation_Singular", resourceCulture);
            }
        }
        
        public static string ManagedTextRepresentation_Plural {
            get {
                return ResourceManager.GetString("ManagedTextRepresentation_Plural", resourceCulture);
            }
        }
        
        public static string ManagedTextRepresentation_Singular {
            get {
                return ResourceManager.GetString("ManagedTextRepresentation_Singular", resourceCulture);
            }
        }
        
        public static string Measurement_Plural {
            get {
                return ResourceManager.GetString("Measurement_Plural", resourceCulture);
            }
        }
        
        public static string Measurement_Single {
            get {
                return ResourceManager.GetString("Measurement_Single", resourceCulture);
            }
        }
        
        public static string Measurement_Singular {
            get {
                return ResourceManager.GetString("Measurement_Singular", resourceCulture);
            }
        }
        
        public static string MeasurementGroup_Plural {
            get {
                return ResourceManager.GetString("MeasurementGroup_Plural", resourceCulture);
            }
        }
        
        public static string MeasurementGroup_Singular {
            get {
                return ResourceManager.GetString("MeasurementGroup_Singular", resourceCulture);
            }
        }
        
        public static string MeasurementScheme_Plural {
            get {
                return ResourceManager.GetString("MeasurementScheme_Plural", resourceCulture);
            }
        }
        
        public static string MeasurementScheme_Singular {
            get {
                return ResourceManager.GetString("MeasurementScheme_Singular", resourceCulture);
            }
        }
        
        public static string MeasurementActivity_Plural {
            get {
                return ResourceManager.GetString("MeasurementActivity_Plural", resourceCulture);
            }
        }
        
        public static string MeasurementActivity_Singular {
            get {
                return ResourceManager.GetString("MeasurementActivity_Singular", resourceCulture);
            }
        }
        
        public static string NCube_Plural {
            get {
                return ResourceManager.GetString("NCube_Plural", resourceCulture);
            }
        }
        
        public static string NCube_Singular {
            get {
                return ResourceManager.GetString("NCube_Singular", resourceCulture);
            }
        }
        
        public static string NCubeGroup_Plural {
            get {
                return ResourceManager.GetString("NCubeGroup_Plural", resourceCulture);
            }
        }
        
        public static string NCubeGroup_Singular {
            get {
                return ResourceManager.GetString("NCubeGroup_Singular", resourceCulture);
            }
        }
        
        public static string NCubeScheme_Plural {
            get {
                return ResourceManager.GetString("NCubeScheme_Plural", resourceCulture);
            }
        }
        
        public static string NCubeScheme_Singular {
            get {
                return ResourceManager.GetString("NCubeScheme_Singular", resourceCulture);
            }
        }
        
        public static string Organization_Plural {
            get {
                return ResourceManager.GetString("Organization_Plural", resourceCulture);
            }
        }
        
        public static string Organization_Singular {
            get {
                return ResourceManager.GetString("Organization_Singular", resourceCulture);
            }
        }
        
        public static string OrganizationGroup_Plural {
            get {
                return ResourceManager.GetString("OrganizationGroup_Plural", resourceCulture);
            }
        }
        
        public static string OrganizationGroup_Singular {
            get {
                return ResourceManager.GetString("OrganizationGroup_Singular", resourceCulture);
            }
        }
        
        public static string OrganizationScheme_Plural {
            get {
                return ResourceManager.GetString("OrganizationScheme_Plural", resourceCulture);
            }
        }
        
        public static string OrganizationScheme_Singular {
            get {
                return ResourceManager.GetString("OrganizationScheme_Singular", resourceCulture);
            }
        }
        
        public static string OtherMaterial_Plural {
            get {
                return ResourceManager.GetString("OtherMaterial_Plural", resourceCulture);
            }
        }
        
        public static string OtherMaterial_Singular {
            get {
                return ResourceManager.GetString("OtherMaterial_Singular", resourceCulture);
            }
        }
        
        public static string OtherMaterialGroup_Plural {
            get {
                return ResourceManager.GetString("OtherMaterialGroup_Plural", resourceCulture);
            }
        }
        
        public static string OtherMaterialGroup_Singular {
            get {
                return ResourceManager.GetString("OtherMaterialGroup_Singular", resourceCulture);
            }
        }
        
        public static string OtherMaterialScheme_Plural {
            get {
                return ResourceManager.GetString("OtherMaterialScheme_Plural", resourceCulture);
            }
        }
        
        public static string OtherMaterialScheme_Singular {
            get {
                return ResourceManager.GetString("OtherMaterialScheme_Singular", resourceCulture);
            }
        }
        
        public static string PhysicalDataProduct_Plural {
            get {
                return ResourceManager.GetString("PhysicalDataProduct_Plural", resourceCulture);
            }
        }
        
        public static string PhysicalDataProduct_Singular {
            get {
                return ResourceManager.GetString("PhysicalDataProduct_Singular", resourceCulture);
            }
        }
        
        public static string PhysicalInstance_Plural {
            get {
                return ResourceManager.GetString("PhysicalInstance_Plural", resourceCulture);
            }
        }
        
        public static string PhysicalInstance_Singular {
            get {
                return ResourceManager.GetString("PhysicalInstance_Singular", resourceCulture);
            }
        }
        
        public static string PhysicalInstanceGroup_Plural {
            get {
                return ResourceManager.GetString("PhysicalInstanceGroup_Plural", resourceCulture);
            }
        }
        
        public static string PhysicalInstanceGroup_Singular {
            get {
                return ResourceManager.GetString("PhysicalInstanceGroup_Singular", resourceCulture);
            }
        }
        
        public static string PhysicalProduct_Plural {
            get {
                return ResourceManager.GetString("PhysicalProduct_Plural", resourceCulture);
            }
        }
        
        public static string PhysicalProduct_Singular {
            get {
                return ResourceManager.GetString("PhysicalProduct_Singular", resourceCulture);
            }
        }
        
        public static string PhysicalStructure_Plural {
            get {
                return ResourceManager.GetString("PhysicalStructure_Plural", resourceCulture);
            }
        }
        
        public static string PhysicalStructure_Singular {
            get {
                return ResourceManager.GetString("PhysicalStructure_Singular", resourceCulture);
            }
        }
        
        public static string PhysicalStructureScheme_Plural {
            get {
                return ResourceManager.GetString("PhysicalStructureScheme_Plural", resourceCulture);
            }
        }
        
        public static string PhysicalStructureScheme_Singular {
            get {
                return ResourceManager.GetString("PhysicalStructureScheme_Singular", resourceCulture);
            }
        }
        
        public static string ProcessingEvent_Plural {
            get {
                return ResourceManager.GetString("ProcessingEvent_Plural", resourceCulture);
            }
        }
        
        public static string ProcessingEvent_Singular {
            get {
                return ResourceManager.GetString("ProcessingEvent_Singular", resourceCulture);
            }
        }
        
        public static string ProcessingEventGroup_Plural {
            get {
                return ResourceManager.GetString("ProcessingEventGroup_Plural", resourceCulture);
            }
        }
        
        public static string ProcessingEventGroup_Singular {
            get {
                return ResourceManager.GetString("ProcessingEventGroup_Singular", resourceCulture);
            }
        }
        
        public static string ProcessingEventScheme_Plural {
            get {
                return ResourceManager.GetString("ProcessingEventScheme_Plural", resourceCulture);
            }
        }
        
        public static string ProcessingEventScheme_Singular {
            get {
                return ResourceManager.GetString("ProcessingEventScheme_Singular", resourceCulture);
            }
        }
        
        public static string ProcessingInstructionGroup_Plural {
            get {
                return ResourceManager.GetString("ProcessingInstructionGroup_Plural", resourceCulture);
            }
        }
        
        public static string ProcessingInstructionGroup_Singular {
            get {
                return ResourceManager.GetString("ProcessingInstructionGroup_Singular", resourceCulture);
            }
        }
        
        public static string ProcessingInstructionScheme_Plural {
            get {
                return ResourceManager.GetString("ProcessingInstructionScheme_Plural", resourceCulture);
            }
        }
        
        public static string ProcessingInstructionScheme_Singular {
            get {
                return ResourceManager.GetString("ProcessingInstructionScheme_Singular", resourceCulture);
            }
        }
        
        public static string QualityStandard_Plural {
            get {
                return ResourceManager.GetString("QualityStandard_Plural", resourceCulture);
            }
        }
        
        public static string QualityStandard_Singular {
            get {
                return ResourceManager.GetString("QualityStandard_Singular", resourceCulture);
            }
        }
        
        public static string QualityStatement_Plural {
            get {
                return ResourceManager.GetString("QualityStatement_Plural", resourceCulture);
            }
        }
        
        public static string QualityStatement_Singular {
            get {
                return ResourceManager.GetString("QualityStatement_Singular", resourceCulture);
            }
        }
        
        public static string QualityStatementGroup_Plural {
            get {
                return ResourceManager.GetString("QualityStatementGroup_Plural", resourceCulture);
            }
        }
        
        public static string QualityStatementGroup_Singular {
            get {
                return ResourceManager.GetString("QualityStatementGroup_Singular", resourceCulture);
            }
        }
        
        public static string QualityStatementScheme_Plural {
            get {
                return ResourceManager.GetString("QualityStatementScheme_Plural", resourceCulture);
            }
        }
        
        public static string QualityStatementScheme_Singular {
            get {
                return ResourceManager.GetString("QualityStatementScheme_Singular", resourceCulture);
            }
        }
        
        public static string Question_Plural {
            get {
                return ResourceManager.GetString("Question_Plural", resourceCulture);
            }
        }
        
        public static string Question_Singular {
            get {
                return ResourceManager.GetString("Question_Singular", resourceCulture);
            }
        }
        
        public static string QuestionActivity_Plural {
            get {
                return ResourceManager.GetString("QuestionActivity_Plural", resourceCulture);
            }
        }
        
        public static string QuestionActivity_Singular {
            get {
                return ResourceManager.GetString("QuestionActivity_Singular", resourceCulture);
            }
        }
        
        public static string QuestionBlock_Plural {
            get {
                return ResourceManager.GetString("QuestionBlock_Plural", resourceCulture);
            }
        }
        
        public static string QuestionBlock_Singular {
            get {
                return ResourceManager.GetString("QuestionBlock_Singular", resourceCulture);
            }
        }
        
        public static string QuestionGrid_Plural {
            get {
                return ResourceManager.GetString("QuestionGrid_Plural", resourceCulture);
            }
        }
        
        public static string QuestionGrid_Singular {
            get {
                return ResourceManager.GetString("QuestionGrid_Singular", resourceCulture);
            }
        }
        
        public static string QuestionGroup_Plural {
            get {
                return ResourceManager.GetString("QuestionGroup_Plural", resourceCulture);
            }
        }
        
        public static string QuestionGroup_Singular {
            get {
                return ResourceManager.GetString("QuestionGroup_Singular", resourceCulture);
            }
        }
        
        public static string QuestionScheme_Plural {
            get {
                return ResourceManager.GetString("QuestionScheme_Plural", resourceCulture);
            }
        }
        
        public static string QuestionScheme_Singular {
            get {
                return ResourceManager.GetString("QuestionScheme_Singular", resourceCulture);
            }
        }
        
        public static string RecordLayout_Plural {
            get {
                return ResourceManager.GetString("RecordLayout_Plural", resourceCulture);
            }
        }
        
        public static string RecordLayout_Singular {
            get {
                return ResourceManager.GetString("RecordLayout_Singular", resourceCulture);
            }
        }
        
        public static string RecordLayoutScheme_Plural {
            get {
                return ResourceManager.GetString("RecordLayoutScheme_Plural", resourceCulture);
            }
        }
        
        public static string RecordLayoutScheme_Singular {
            get {
                return ResourceManager.GetString("RecordLayoutScheme_Singular", resourceCulture);
            }
        }
        
        public static string RecordRelationship_Plural {
            get {
                return ResourceManager.GetString("RecordRelationship_Plural", resourceCulture);
            }
        }
        
        public static string RecordRelationship_Singular {
            get {
                return ResourceManager.GetString("RecordRelationship_Singular", resourceCulture);
            }
        }
        
        public static string RepresentedVariable_Plural {
            get {
                return ResourceManager.GetString("RepresentedVariable_Plural", resourceCulture);
            }
        }
        
        public static string RepresentedVariable_Singular {
            get {
                return ResourceManager.GetString("RepresentedVariable_Singular", resourceCulture);
            }
        }
        
        public static string RepresentedVariableGroup_Plural {
            get {
                return ResourceManager.GetString("RepresentedVariableGroup_Plural", resourceCulture);
            }
        }
        
        public static string RepresentedVariableGroup_Singular {
            get {
                return ResourceManager.GetString("RepresentedVariableGroup_Singular", resourceCulture);
            }
        }
        
        public static string RepresentedVariableScheme_Plural {
            get {
                return ResourceManager.GetString("RepresentedVariableScheme_Plural", resourceCulture);
            }
        }
        
        public static string RepresentedVariableScheme_Singular {
            get {
                return ResourceManager.GetString("RepresentedVariableScheme_Singular", resourceCulture);
            }
        }
        
        public static string ResourcePackage_Plural {
            get {
                return ResourceManager.GetString("ResourcePackage_Plural", resourceCulture);
            }
        }
        
        public static string ResourcePackage_Singular {
            get {
                return ResourceManager.GetString("ResourcePackage_Singular", resourceCulture);
            }
        }
        
        public static string StatementActivity_Plural {
            get {
                return ResourceManager.GetString("StatementActivity_Plural", resourceCulture);
            }
        }
        
        public static string StatementActivity_Singular {
            get {
                return ResourceManager.GetString("StatementActivity_Singular", resourceCulture);
            }
        }
        
        public static string StatisticalClassification_Plural {
            get {
                return ResourceManager.GetString("StatisticalClassification_Plural", resourceCulture);
            }
        }
        
        public static string StatisticalClassification_Singular {
            get {
                return ResourceManager.GetString("StatisticalClassification_Singular", resourceCulture);
            }
        }
        
        public static string StudyUnit_Plural {
            get {
                return ResourceManager.GetString("StudyUnit_Plural", resourceCulture);
            }
        }
        
        public static string StudyUnit_Singular {
            get {
                return ResourceManager.GetString("StudyUnit_Singular", resourceCulture);
            }
        }
        
        public static string SubGroup_Plural {
            get {
                return ResourceManager.GetString("SubGroup_Plural", resourceCulture);
            }
        }
        
        public static string SubGroup_Singular {
            get {
                return ResourceManager.GetString("SubGroup_Singular", resourceCulture);
            }
        }
        
        public static string UnitType_Plural {
            get {
                return ResourceManager.GetString("UnitType_Plural", resourceCulture);
            }
        }
        
        public static string UnitType_Singular {
            get {
                return ResourceManager.GetString("UnitType_Singular", resourceCulture);
            }
        }
        
        public static string UnitTypeGroup_Plural {
            get {
                return ResourceManager.GetString("UnitTypeGroup_Plural", resourceCulture);
            }
        }
        
        public static string UnitTypeGroup_Singular {
            get {
                return ResourceManager.GetString("UnitTypeGroup_Singular", resourceCulture);
            }
        }
        
        public static string UnitTypeScheme_Plural {
            get {
                return ResourceManager.GetString("UnitTypeScheme_Plural", resourceCulture);
            }
        }
        
        public static string UnitTypeScheme_Singular {
            get {
                return ResourceManager.GetString("UnitTypeScheme_Singular", resourceCulture);
            }
        }
        
        public static string Universe_Plural {
            get {
                return ResourceManager.GetString("Universe_Plural", resourceCulture);
            }
        }
        
        public static string Universe_Singular {
            get {
                return ResourceManager.GetString("Universe_Singular", resourceCulture);
            }
        }
        
        public static string UniverseGroup_Plural {
            get {
                return ResourceManager.GetString("UniverseGroup_Plural", resourceCulture);
            }
        }
        
        public static string UniverseGroup_Singular {
            get {
                return ResourceManager.GetString("UniverseGroup_Singular", resourceCulture);
            }
        }
        
        public static string UniverseScheme_Plural {
            get {
                return ResourceManager.GetString("UniverseScheme_Plural", resourceCulture);
            }
        }
        
        public static string UniverseScheme_Singular {
            get {
                return ResourceManager.GetString("UniverseScheme_Singular", resourceCulture);
            }
        }
        
        public static string Unnamed0 {
            get {
                return ResourceManager.GetString("Unnamed0", resourceCulture);
            }
        }
        
        public static string UnnamedItem {
            get {
                return ResourceManager.GetString("UnnamedItem", resourceCulture);
            }
        }
        
        public static string Variable_Plural {
            get {
                return ResourceManager.GetString("Variable_Plural", resourceCulture);
            }
        }
        
        public static string Variable_Singular {
            get {
                return ResourceManager.GetString("Variable_Singular", resourceCulture);
            }
        }
        
        public static string VariableGroup_Plural {
            get {
                return ResourceManager.GetString("VariableGroup_Plural", resourceCulture);
            }
        }
        
        public static string VariableGroup_Singular {
            get {
                return ResourceManager.GetString("VariableGroup_Singular", resourceCulture);
            }
        }
        
        public static string VariableScheme_Plural {
            get {
                return ResourceManager.GetString("VariableScheme_Plural", resourceCulture);
            }
        }
        
        public static string VariableScheme_Singular {
            get {
                return ResourceManager.GetString("VariableScheme_Singular", resourceCulture);
            }
        }
        
        public static string VariableStatistic_Plural {
            get {
                return ResourceManager.GetString("VariableStatistic_Plural", resourceCulture);
            }
        }
        
        public static string VariableStatistic_Singular {
            get {
                return ResourceManager.GetString("VariableStatistic_Singular", resourceCulture);
            }
        }
        
        public static string WeightingMethodology_Plural {
            get {
                return ResourceManager.GetString("WeightingMethodology_Plural", resourceCulture);
            }
        }
        
        public static string WeightingMethodology_Singular {
            get {
                return ResourceManager.GetString("WeightingMethodology_Singular", resourceCulture);
            }
        }
    }
}
