/*
 * Acts as a static registry for DDI item types. Each type is a fixed Guid, and a set of lazily
 * built dictionaries map that Guid to its model class, its prefixed schema element name, its
 * object-type string, its icon file names, and the types that may contain it or that it may
 * reference, with reverse tables for reading names back into Guids. The public Guid properties are
 * the keys that every table and every if-chain compares against, so a type missing from one table
 * simply misses in that lookup. Each table is a Lazy factory that runs on first Value access, so
 * nothing depends on the textual order of the static fields, and afterwards the dictionaries are
 * only read. Three class tables nest: typeMap31 sits inside typeMap32, which sits inside typeMap.
 * The format-aware SupportsItemType and the Ddi31ItemTypes and Ddi32ItemTypes lists choose among
 * them.
 */
using System.Globalization;
using Ixvoria.Renbetra.Model.Repository;
 
namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// DDI item types.
/// </summary>
public static class DdiItemType
{

    #region Item Type Definitions

    /// <summary>
    /// Each Guid in this region is compared by value and used as a dictionary key in every map
    /// below and in the label and sort if-chains. Changing a literal changes which entries every
    /// lookup finds. A malformed literal makes the Guid constructor throw during type
    /// initialization, so every member of this class would then fail with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Guid studyUnit = new("30EA0200-7121-4F01-8D21-A931A182B86D");

    /// <summary>
    /// Group lists itself among its referenced types in childTypesMap, and SubGroup lists both
    /// Group and SubGroup as parents. A walk down or up from a Group can revisit the same type
    /// without end unless the caller tracks what it has visited.
    /// </summary>
    private static readonly Guid group = new("4BD6EEF6-99DF-40E6-9B11-5B8F64E5CB23");

    /// <summary>
    /// subGroup is a separate key everywhere in this class. However, TryGetDdiTypeOfObject33 writes
    /// its object type as "Group", and CompatItemTypes removes it from all three ItemTypes lists.
    /// </summary>
    private static readonly Guid subGroup = new("2D57296D-095C-485A-B970-8C63C215C1D0");
    /// <summary>
    /// Most schemes name resourcePackage as their parent in parentTypesMap, and its childTypesMap
    /// entry lists the schemes it may reference. GetSortOrder gives it 20, second only to
    /// ddiInstance.
    /// </summary>
    private static readonly Guid resourcePackage = new("679A61F5-4246-4C89-B482-924DEC09AF98");

    /// <summary>
    /// conceptualComponent has ResourcePackage as its only parent, yet childTypesMap also lists it
    /// under Group, SubGroup and StudyUnit. The two maps are written independently, so an edge in
    /// one is not guaranteed to appear inverted in the other.
    /// </summary>
    private static readonly Guid conceptualComponent = new("D747D7DB-ED2A-4339-A156-127F8786D5EC");


    /// <summary>
    /// archive is in all three class tables and parses from the local name "Archive", but it has no
    /// entry in itemToSchemaElementMap, so TryGetSchemaTypeForItemType returns false for it.
    /// </summary>
    private static readonly Guid archive = new("AE8EE886-70A2-4C30-A879-B7D92605BA68");

    private static readonly Guid organizationScheme = new("08ED326A-8043-4DA2-ACE9-3F5BD19B6196");
    private static readonly Guid organization = new("BE33A54F-CA93-454F-9164-8C41DF6212CB");
    /// <summary>
    /// individual is absent from typeMap31. SupportsItemType(individual, RepositoryFormats.Ddi31)
    /// therefore returns false, while the Ddi32 and Ddi33 formats accept it.
    /// </summary>
    private static readonly Guid individual = new("1DD920A2-DED8-48B8-B085-D62E49DFC627");

    private static readonly Guid conceptScheme = new("63C9F58D-1EA3-4239-99CF-E4418EC384C5");
    /// <summary>
    /// concept has the longest parent list in parentTypesMap: seven entries covering its scheme,
    /// its group and several item types such as variables, categories and questions. Its own
    /// childTypesMap entry is empty.
    /// </summary>
    private static readonly Guid concept = new("48B7D4B4-72BF-470A-A885-720F89BFBC40");

    private static readonly Guid universeScheme = new("101F901A-2C28-4931-88D6-8F80B36D5650");
    /// <summary>
    /// universe lists itself as a referenced type in childTypesMap, and NCube also lists universe
    /// among the types it may reference.
    /// </summary>
    private static readonly Guid universe = new("66DFCB67-4915-41AE-9B13-C8EBFF6D8E00");

    private static readonly Guid interviewerInstructionScheme = new("5BF598A9-9333-4C84-8C10-46195776800A");
    /// <summary>
    /// This Guid maps to the InterviewerInstruction class and to the
    /// InterviewerInstruction_Singular and _Plural resources, while its schema local name and
    /// object type stay "Instruction".
    /// </summary>
    private static readonly Guid instruction = new("F53F37B2-6F1B-4AF3-B89A-4909D512DFB2");

    private static readonly Guid controlConstructScheme = new("ED3801FE-6798-4EA6-808B-73052CC1C633");
    /// <summary>
    /// The control-construct Guids map to activity classes with other names: computationItem to
    /// ActionActivity, ifThenElse to CustomIfElseActivity, loop to CustomLoopActivity,
    /// questionConstruct to QuestionActivity, the repeat types to CustomUntilActivity and
    /// CustomWhileActivity, sequence to CustomSequenceActivity and statementItem to
    /// StatementActivity.
    /// </summary>
    private static readonly Guid computationItem = new("0B70F0BA-602A-4575-A15C-91F0915BAE36");
    private static readonly Guid ifThenElse = new("2AF9A279-89EE-4D06-B2D2-54563A6946EA");
    /// <summary>
    /// loop and repeatWhile share the file name "while.png" in both image maps. Loop reads
    /// Loop_Singular rather than an activity-named resource.
    /// </summary>
    private static readonly Guid loop = new("7482A1BF-FEA5-4955-9FC0-F76C053E5B2D");
    private static readonly Guid questionConstruct = new("F433E43D-29A4-4C25-9610-9DD9819A0519");
    private static readonly Guid repeatUntil = new("3A4E92C0-FD99-4D3F-9B66-471674AB7670");
    private static readonly Guid repeatWhile = new("0681E606-BA3F-453C-9FDD-10670E8E045C");
    /// <summary>
    /// sequence is the only construct that lists instrument as a parent. Its childTypesMap entry
    /// allows every construct type, including sequence itself, so sequences may nest inside
    /// sequences.
    /// </summary>
    private static readonly Guid sequence = new("DF457731-A75C-47C3-AEB4-7969D55AA049");
    /// <summary>
    /// statementItem is the only construct item that also lists controlConstructGroup as a parent
    /// in parentTypesMap.
    /// </summary>
    private static readonly Guid statementItem = new("4A8B1D85-A508-4B4F-8D56-798219F59689");

    private static readonly Guid questionScheme = new("0A63FCF6-FFDD-4214-B38C-147D6689D6A1");
    /// <summary>
    /// questionItem maps to the Question class. It is named as a parent of Concept,
    /// RepresentedVariable and four of the managed representation types.
    /// </summary>
    private static readonly Guid questionItem = new("A1BB19BD-A24A-4443-8728-A6AD80EB42B8");

    private static readonly Guid categoryScheme = new("1C11DE94-A36D-4D80-95DC-950C6F37F624");
    private static readonly Guid category = new("7E47C269-BCAB-40F7-A778-AF7BBC4E3D00");
    /// <summary>
    /// codeList has two schema local names: schemaElementMap reads both "CodeScheme" and "CodeList"
    /// as codeList. itemToSchemaElementMap writes "l:CodeScheme", and ddi32TypeOfObject uses
    /// "CodeList".
    /// </summary>
    private static readonly Guid codeList = new("8B108EF8-B642-4484-9C49-F88E4BF7CF1D");

    /// <summary>
    /// GetSortOrder gives Instrument 200. In childTypesMap the Guid instrument has an empty
    /// referenced-type list, though Sequence names it as a parent.
    /// </summary>
    private static readonly Guid instrument = new("F196CC07-9C99-4725-AD55-5B34F479CF7D");
    /// <summary>
    /// dataCollection may sit under ddiInstance, Group, SubGroup, StudyUnit or ResourcePackage. It
    /// is in turn a listed parent of MeasurementScheme, ProcessingEventScheme and
    /// ProcessingInstructionScheme.
    /// </summary>
    private static readonly Guid dataCollection = new("C5084916-9936-47A9-A523-93BE9FD816D8");


    private static readonly Guid logicalProduct = new("965C8D28-7D48-4950-BEA7-04B27E52BB9B");
    private static readonly Guid variableScheme = new("50907716-B67A-4DCD-8F9F-8A283CB5FEE0");
    /// <summary>
    /// variable is named as a parent of Concept, QuestionItem, MeasurementItem, ConceptualVariable,
    /// RepresentedVariable and all five managed representation types, while its own childTypesMap
    /// entry is empty.
    /// </summary>
    private static readonly Guid variable = new("683889C6-F74B-4D5E-92ED-908C0A42BB2D");

    /// <summary>
    /// The processing-event and processing-instruction Guids are absent from typeMap31 but present
    /// in typeMap32 and typeMap. Their processing-event icon names are also borrowed by the
    /// other-material, unit-type and classification types.
    /// </summary>
    private static readonly Guid processingEvent = new("E99ACC19-D127-413D-9CF9-AED786E62055");
    private static readonly Guid processingEventScheme = new("DC15C74B-9B4A-492E-9DDD-4E02ECA9D9D7");
    private static readonly Guid processingEventGroup = new("A64A0AB6-5BFA-43DD-A3FB-E791F8F28C58");
    /// <summary>
    /// generalInstruction and generationInstruction map to GeneralInstructionCoding and
    /// GenerationInstructionCoding. They share one icon file in each image map and read the
    /// matching *Coding resources for labels.
    /// </summary>
    private static readonly Guid generalInstruction = new("723052BE-35AC-4E63-84C6-743A0A693D85");
    private static readonly Guid generationInstruction = new("ECA6AFCE-0840-421A-BEAE-D3283FAE32B1");
    private static readonly Guid processingInstructionScheme = new("A1A5C54A-3A7B-4DFB-A5FA-46ED8EF465CC");
    private static readonly Guid processingInstructionGroup = new("C49E2C65-52FB-4948-A454-F3431B834FE7");

    /// <summary>
    /// dataRelationship is listed as a parent of Variable, and it is a referenced type of both
    /// LogicalProduct and PhysicalInstance.
    /// </summary>
    private static readonly Guid dataRelationship = new("F39FF278-8500-45FE-A850-3906DA2D242B");

    /// <summary>
    /// logicalRecord and recordRelationship are in every class table but are removed from all three
    /// ItemTypes lists by CompatItemTypes. Their image-map entries hold an empty file name, and
    /// their childTypesMap entries are empty.
    /// </summary>
    private static readonly Guid logicalRecord = new("568DE842-B044-47CC-80A5-B150A3E0E16C");
    private static readonly Guid recordRelationship = new("D543F9CA-BCB0-4367-BC3A-355DCC345C89");



    /// <summary>
    /// physicalInstance gets sort key 320 and may reference DataRelationship, VariableGroup and
    /// InformationClassification. VariableGroup in turn lists PhysicalInstance as one of its
    /// parents.
    /// </summary>
    private static readonly Guid physicalInstance = new("A51E85BB-6259-4488-8DF2-F08CB43485F8");
    /// <summary>
    /// physicalInstanceGroup is only in typeMap, not in typeMap31 or typeMap32. GetSortOrder places
    /// it with the group types at 400.
    /// </summary>
    private static readonly Guid physicalInstanceGroup = new("08316EBB-F830-498A-B8D8-56CEF0A5CC92");
    /// <summary>
    /// variableStatistic uses the schema local name and object type "VariableStatistics", with a
    /// trailing s. schemaElementMap refers to this private field rather than the property; both
    /// give the same value.
    /// </summary>
    private static readonly Guid variableStatistic = new("3B438F9F-E039-4EAC-A06D-3FA1AEDF48BB");
    /// <summary>
    /// physicalDataProduct maps to the PhysicalProduct class and reads the PhysicalProduct_Singular
    /// and PhysicalProduct_Plural resources.
    /// </summary>
    private static readonly Guid physicalDataProduct = new("E27AAC79-BE4A-47D3-96E3-36DA178F3923");
    private static readonly Guid physicalStructureScheme = new("19273B86-934A-4C2C-9B64-BD2B3BB07ACD");
    private static readonly Guid recordLayoutScheme = new("8E4D59DB-E757-4E94-BB19-1AC72761566E");
    private static readonly Guid recordLayout = new("FADDCFCA-BEDD-450F-9B4E-15C3F2458713");
    private static readonly Guid physicalStructure = new("B89D26C3-C9E1-4720-A6E4-3A1D8CDB10CE");

    private static readonly Guid variableGroup = new("91DA6C62-C2C2-4173-8958-22C518D1D40D");

    /// <summary>
    /// dataCollectionMethodology is named "Methodology" in schemaElementMap and ddi32TypeOfObject.
    /// TryGetDdiNameOfType also accepts "DataCollectionMethodology" by rewriting it to
    /// "Methodology" before its lookup.
    /// </summary>
    private static readonly Guid dataCollectionMethodology = new("AA80EB80-C5A9-4215-A59F-4862C6B4009F");
    /// <summary>
    /// weightingMethodology is only in typeMap, so the two-argument SupportsItemType accepts it
    /// only for RepositoryFormats.Ddi33.
    /// </summary>
    private static readonly Guid weightingMethodology = new("59D095A7-FF2A-4881-BE92-176F43BF0A06");

    /// <summary>
    /// ddiInstance is its own only parent in parentTypesMap, so code that climbs parents until it
    /// gets an empty list never stops here. It gets the lowest sort key, 10, and may reference
    /// Group, StudyUnit and ResourcePackage.
    /// </summary>
    private static readonly Guid ddiInstance = new("F2B9352A-D976-4EAC-8EE1-0C76DA7CFCA4");

    private static readonly Guid qualityStatement = new("831A2D3F-7649-485D-90A4-359E2591E1DF");
    /// <summary>
    /// qualityStatementScheme parses from both "QualityStatementScheme" and "QualityScheme".
    /// TryGetDdiTypeOfObject33 writes "QualityScheme" for it instead of the ddi32TypeOfObject
    /// string.
    /// </summary>
    private static readonly Guid qualityStatementScheme = new("4AA7EA9C-495D-4919-95F7-AC107C877F56");
    /// <summary>
    /// qualityStandard has an empty parent list and an empty referenced-type list, although
    /// QualityStatementScheme lists it as a child. It is the only type whose element in
    /// itemToSchemaElementMap carries the "renbetra:" prefix.
    /// </summary>
    private static readonly Guid qualityStandard = new("711E9487-82FD-4682-9309-22E1272BAB2C");

    private static readonly Guid conceptualVariable = new("75F63016-B4F8-45B6-953C-F7AC7364FC25");
    private static readonly Guid conceptualVariableScheme = new("CE0F8AF6-DB9C-4FB3-A31A-E9523FC53668");

    private static readonly Guid representedVariable = new("1044459C-8AE2-474A-AD96-6EC18B04953C");
    private static readonly Guid representedVariableScheme = new("14404696-2DB3-45AC-A94D-139521DE6E21");

    /// <summary>
    /// nCube may reference Universe and Variable, and its parents are NCubeScheme and nCubeGroup.
    /// </summary>
    private static readonly Guid nCube = new("B771F5FD-3B29-4F4D-A4F5-6CCAE1138C89");
    private static readonly Guid nCubeScheme = new("31E8515B-C0CC-4E88-9E00-AE4BB6D4AC25");

    private static readonly Guid instrumentScheme = new("F152EE61-08BA-4FCA-8A3A-DAF8F87F972E");

    private static readonly Guid codeListScheme = new("4193D389-B5AE-4368-B399-CD5A7EE3653C");

    /// <summary>
    /// questionGrid and questionBlock are in typeMap32 and typeMap but not in typeMap31.
    /// questionGrid is a parent of four managed representation types, and questionBlock may
    /// reference QuestionItem, QuestionGrid and Concept.
    /// </summary>
    private static readonly Guid questionGrid = new("A1B8A30E-2F35-4056-8467-40E7ED0E7379");
    private static readonly Guid questionBlock = new("12D8F742-0433-4F12-88D1-EB9B77CECED5");
    /// <summary>
    /// The measurement Guids are only in typeMap, so RepositoryFormats.Ddi31 and Ddi32 reject them
    /// in SupportsItemType. measurementItem maps to the Measurement class, and its singular label
    /// reads DdiItemStrings.Measurement_Single.
    /// </summary>
    private static readonly Guid measurementItem = new("CF6FA3D8-3297-42D5-8922-0BA2D4B5C9FF");
    private static readonly Guid measurementGroup = new("D796C301-AA09-433A-8059-DE7ABD8D046B");
    private static readonly Guid measurementScheme = new("0C59806B-10C8-4047-B51C-83EA983A71EB");
    /// <summary>
    /// measurementConstruct maps to MeasurementActivity, sits under ControlConstructScheme like the
    /// other constructs, and reuses the question icon names in both image maps.
    /// </summary>
    private static readonly Guid measurementConstruct = new("44CB69AC-062C-4EC2-970B-AF73B42D3CB8");

    /// <summary>
    /// Each group Guid declared here lists itself both as a parent and as a referenced type, so
    /// groups nest in groups of the same kind. GetSortOrder returns 400 for every one of them.
    /// </summary>
    private static readonly Guid organizationGroup = new("28455FF2-D6A9-4AA3-9C9F-F6B22B55B3A8");
    private static readonly Guid universeGroup = new("A80ECD09-7D81-4512-80BB-CDB60F9A95BF");
    private static readonly Guid conceptGroup = new("D38BFE75-60A9-460A-AFFA-61D643B5416B");
    private static readonly Guid conceptualVariableGroup = new("DCEB4EB2-E7BB-46F8-804D-D9A86AA5EE9F");
    private static readonly Guid instructionGroup = new("89688A09-E125-4B62-997E-18A14DF90578");
    private static readonly Guid instrumentGroup = new("27540E4F-9A3A-415E-8FB9-83C095DC7BCB");
    private static readonly Guid controlConstructGroup = new("6BCBB890-751D-41E5-A0C9-27D5C951CF93");
    private static readonly Guid questionGroup = new("5CC915A1-23C9-4487-9613-779C62F8C205");
    private static readonly Guid categoryGroup = new("8A3BA89D-70DA-4BA1-871A-B41954175453");
    private static readonly Guid codeListGroup = new("394B9FF3-7248-4EDE-B945-9BEBDBF56BED");

    private static readonly Guid nCubeGroup = new("47172A68-4B16-4F3B-B484-DAACE3F45BCC");
    private static readonly Guid representedVariableGroup = new("A8CECEF5-4493-47B8-9C83-82A2F1CFB08E");
    private static readonly Guid qualityStatementGroup = new("A60D1016-3D44-4182-BBF7-A5812D817F71");

    /// <summary>
    /// The managed-representation Guids are in typeMap32 and typeMap but not in typeMap31. Only the
    /// missing-values kind may reference a CodeList, and it is the only item kind that
    /// ManagedRepresentationGroup may reference.
    /// </summary>
    private static readonly Guid managedMissingValuesRepresentation = new("C29C3125-2A53-4179-8FA6-AA3BEB2BB5ED");
    /// <summary>
    /// The date-time, numeric, scale and text kinds list questionItem and QuestionGrid as parents
    /// besides their scheme and Variable. The missing-values kind lists only its scheme and
    /// Variable, and all five kinds share one icon file in each image map.
    /// </summary>
    private static readonly Guid managedDateTimeRepresentation = new("C0AC1571-99CB-4A2E-8185-B17AC53F8D43");
    private static readonly Guid managedNumericRepresentation = new("3CC9364F-9586-423C-B991-1310FD668548");
    private static readonly Guid managedScaleRepresentation = new("FCF038C5-530A-45D5-B2C6-033390AF8229");
    private static readonly Guid managedTextRepresentation = new("4320D3A2-1542-4210-9000-301CEC363033");
    private static readonly Guid managedRepresentationScheme = new("16D4D829-41E1-4677-AA17-81190B6A0E66");
    private static readonly Guid managedRepresentationGroup = new("68CAC1F8-A2A6-49A7-9402-58B8DF3D1921");

    /// <summary>
    /// These properties return the private fields unchanged, so code in this class can use either
    /// form. parentTypesMap and childTypesMap mix the two, for example ddiInstance with DdiInstance
    /// and questionGroup with QuestionGroup, and the values compare equal.
    /// </summary>
    public static Guid StudyUnit => studyUnit;
    public static Guid Group => group;
    public static Guid SubGroup => subGroup;
    public static Guid ResourcePackage => resourcePackage;
    public static Guid ConceptualComponent => conceptualComponent;
    public static Guid Archive => archive;
    public static Guid OrganizationScheme => organizationScheme;
    public static Guid Organization => organization;
    public static Guid Individual => individual;
    public static Guid ConceptScheme => conceptScheme;
    public static Guid Concept => concept;
    public static Guid UniverseScheme => universeScheme;
    public static Guid Universe => universe;
    public static Guid InterviewerInstructionScheme => interviewerInstructionScheme;
    public static Guid Instruction => instruction;
    public static Guid ControlConstructScheme => controlConstructScheme;
    public static Guid ComputationItem => computationItem;
    public static Guid IfThenElse => ifThenElse;
    public static Guid Loop => loop;
    public static Guid QuestionConstruct => questionConstruct;
    public static Guid RepeatUntil => repeatUntil;
    public static Guid RepeatWhile => repeatWhile;
    public static Guid Sequence => sequence;
    public static Guid StatementItem => statementItem;
    public static Guid QuestionScheme => questionScheme;
    public static Guid QuestionItem => questionItem;
    public static Guid CategoryScheme => categoryScheme;
    public static Guid Category => category;
    public static Guid CodeList => codeList;
    public static Guid Instrument => instrument;
    public static Guid DataCollection => dataCollection;
    public static Guid LogicalProduct => logicalProduct;
    public static Guid VariableScheme => variableScheme;
    public static Guid Variable => variable;
    public static Guid ProcessingEvent => processingEvent;
    public static Guid ProcessingEventScheme => processingEventScheme;
    public static Guid ProcessingEventGroup => processingEventGroup;
    public static Guid GeneralInstruction => generalInstruction;
    public static Guid GenerationInstruction => generationInstruction;
    public static Guid ProcessingInstructionScheme => processingInstructionScheme;
    public static Guid ProcessingInstructionGroup => processingInstructionGroup;
    public static Guid DataRelationship => dataRelationship;
    public static Guid LogicalRecord => logicalRecord;
    public static Guid RecordRelationship => recordRelationship;
    public static Guid PhysicalInstance => physicalInstance;
    public static Guid PhysicalInstanceGroup => physicalInstanceGroup;
    public static Guid VariableStatistic => variableStatistic;
    public static Guid PhysicalDataProduct => physicalDataProduct;
    public static Guid PhysicalStructureScheme => physicalStructureScheme;
    public static Guid RecordLayoutScheme => recordLayoutScheme;
    public static Guid RecordLayout => recordLayout;
    public static Guid PhysicalStructure => physicalStructure;
    public static Guid VariableGroup => variableGroup;
    public static Guid DataCollectionMethodology => dataCollectionMethodology;
    public static Guid WeightingMethodology => weightingMethodology;
    public static Guid DdiInstance => ddiInstance;
    public static Guid QualityStatement => qualityStatement;
    public static Guid QualityStatementScheme => qualityStatementScheme;
    public static Guid QualityStandard => qualityStandard;
    public static Guid ConceptualVariable => conceptualVariable;
    public static Guid ConceptualVariableScheme => conceptualVariableScheme;
    public static Guid RepresentedVariable => representedVariable;
    public static Guid RepresentedVariableScheme => representedVariableScheme;
    public static Guid NCube => nCube;
    public static Guid NCubeScheme => nCubeScheme;
    public static Guid InstrumentScheme => instrumentScheme;
    public static Guid CodeListScheme => codeListScheme;
    public static Guid QuestionGrid => questionGrid;
    public static Guid QuestionBlock => questionBlock;
    public static Guid MeasurementItem => measurementItem;
    public static Guid MeasurementGroup => measurementGroup;
    public static Guid MeasurementScheme => measurementScheme;
    public static Guid MeasurementConstruct => measurementConstruct;
    public static Guid OrganizationGroup => organizationGroup;
    public static Guid UniverseGroup => universeGroup;
    public static Guid ConceptGroup => conceptGroup;
    public static Guid ConceptualVariableGroup => conceptualVariableGroup;
    public static Guid InstructionGroup => instructionGroup;
    public static Guid InstrumentGroup => instrumentGroup;
    public static Guid ControlConstructGroup => controlConstructGroup;
    public static Guid QuestionGroup => questionGroup;
    public static Guid CategoryGroup => categoryGroup;
    public static Guid CodeListGroup => codeListGroup;
    public static Guid NCubeGroup => nCubeGroup;
    public static Guid RepresentedVariableGroup => representedVariableGroup;
    public static Guid QualityStatementGroup => qualityStatementGroup;
    public static Guid ManagedMissingValuesRepresentation => managedMissingValuesRepresentation;
    public static Guid ManagedDateTimeRepresentation => managedDateTimeRepresentation;
    public static Guid ManagedNumericRepresentation => managedNumericRepresentation;
    public static Guid ManagedScaleRepresentation => managedScaleRepresentation;
    public static Guid ManagedTextRepresentation => managedTextRepresentation;
    public static Guid ManagedRepresentationScheme => managedRepresentationScheme;
    public static Guid ManagedRepresentationGroup => managedRepresentationGroup;

    /// <summary>
    /// The classification types have no private field. Each is a get-only auto-property whose
    /// initializer runs once with the other static initializers. They are in typeMap only, so
    /// SupportsItemType with RepositoryFormats.Ddi31 or Ddi32 returns false for them.
    /// </summary>
    public static Guid ClassificationFamily { get; } = new("020B8B81-2CCD-4F1D-85BA-F724CE1724AC");
    public static Guid ClassificationSeries { get; } = new("3844452A-F213-4296-845A-2FC00835F97A");
    public static Guid StatisticalClassification { get; } = new("9BACF643-4EF3-452B-8074-D12EE2404704");
    public static Guid ClassificationLevel { get; } = new("EF15C75E-FABA-4192-8FB0-19CF7A3436DB");
    /// <summary>
    /// ClassificationItem and ClassificationLevel both list StatisticalClassification as their only
    /// parent. ClassificationLevel may reference Concept, while ClassificationItem has no
    /// childTypesMap entry.
    /// </summary>
    public static Guid ClassificationItem { get; } = new("E96C1674-C4D9-450A-877A-BD37C3060526");
    /// <summary>
    /// ClassificationCorrespondenceTable has an empty parent list and no childTypesMap key.
    /// GetSortOrder gives it no rank of its own, so it gets the default 600.
    /// </summary>
    public static Guid ClassificationCorrespondenceTable { get; } = new("D55A2705-0AB6-464F-92DD-8E78D10269D8");
    public static Guid ClassificationIndex { get; } = new("F2C1F48C-A119-4576-9475-607E8E8A8A12");

    /// <summary>
    /// UnitType may reference Concept. It and its scheme and group are only in typeMap, and all
    /// three borrow the processing-event icon names.
    /// </summary>
    public static Guid UnitType { get; } = new("897D4AA9-0C26-490B-B25E-F29D9FF721A5");
    public static Guid UnitTypeScheme { get; } = new("32E1427F-0B88-4FE5-9F2D-5D3EAF585EE8");
    public static Guid UnitTypeGroup { get; } = new("2B0A0A33-D233-40A3-993B-7CEDA290BC8D");


    /// <summary>
    /// OtherMaterial is the only typeMap entry whose class is written with its namespace,
    /// Ixvoria.Renbetra.Model.OtherMaterial. Its scheme and group may both reference OtherMaterial
    /// and OtherMaterialGroup.
    /// </summary>
    public static Guid OtherMaterial { get; } = new("EACCE1D3-011D-4980-BD4D-6CCFB9161B43");
    public static Guid OtherMaterialGroup { get; } = new("E24AFC19-5618-4050-84C7-1A464AF88485");
    public static Guid OtherMaterialScheme { get; } = new("D19C0898-743A-4AAC-A0ED-7BDF979E5957");
    /// <summary>
    /// InformationClassification may sit under Group, PhysicalInstance, ResourcePackage or
    /// StudyUnit, and it may reference Organization and OtherMaterial.
    /// </summary>
    public static Guid InformationClassification { get; } = new("A6B5A54A-8F3F-4279-A5CB-56806117D019");

    /// <summary>
    /// GeographicLocation and its scheme are in typeMap32 and typeMap but not in typeMap31. In
    /// itemToSchemaElementMap the location element takes the "r:" prefix while its scheme takes
    /// "c:".
    /// </summary>
    public static Guid GeographicLocation { get; } = new("C330B104-C14E-4711-AC49-76E21261394F");
    public static Guid GeographicLocationScheme { get; } = new("74219C9D-629D-4DFC-99F6-16F1011B8BE7");

    #endregion


    #region Maps

    /// <summary>
    /// typeMap31 is the smallest of the three Guid-to-class tables, with 46 entries. Only
    /// SupportsItemType for RepositoryFormats.Ddi31 and Ddi31ItemTypes read it. Every key in it is
    /// also in typeMap32 with the same class. Like every map here, it is built by Lazy's factory on
    /// first Value access; a repeated key in the initializer would throw at that point, and Lazy
    /// caches the exception so every later access throws it again.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, Type>> typeMap31 = new(() => new Dictionary<Guid, Type>
    {
        { StudyUnit, typeof(StudyUnit) },
        { ResourcePackage, typeof(ResourcePackage) },
        { ConceptualComponent, typeof(ConceptualComponent) },
        { Group, typeof(Group) },
        { SubGroup, typeof(SubGroup) },
        { OrganizationScheme, typeof(OrganizationScheme) },
        { Organization, typeof(Organization) },
        { ConceptScheme, typeof(ConceptScheme) },
        { Concept, typeof(Concept) },
        { UniverseScheme, typeof(UniverseScheme) },
        { Universe, typeof(Universe) },
        { InterviewerInstructionScheme, typeof(InterviewerInstructionScheme) },
        { Instruction, typeof(InterviewerInstruction) },
        { ControlConstructScheme, typeof(ControlConstructScheme) },
        { ComputationItem, typeof(ActionActivity) },
        { IfThenElse, typeof(CustomIfElseActivity) },
        { Loop, typeof(CustomLoopActivity) },
        { QuestionConstruct, typeof(QuestionActivity) },
        { RepeatUntil, typeof(CustomUntilActivity) },
        { RepeatWhile, typeof(CustomWhileActivity) },
        { Sequence, typeof(CustomSequenceActivity) },
        { StatementItem, typeof(StatementActivity) },
        { QuestionScheme, typeof(QuestionScheme) },
        { QuestionItem, typeof(Question) },
        { CategoryScheme, typeof(CategoryScheme) },
        { Category, typeof(Category) },
        { CodeList, typeof(CodeList) },
        { Instrument, typeof(Instrument) },
        { DataCollection, typeof(DataCollection) },
        { LogicalProduct, typeof(LogicalProduct) },
        { VariableScheme, typeof(VariableScheme) },
        { Variable, typeof(Variable) },
        { DataRelationship, typeof(DataRelationship) },
        { LogicalRecord, typeof(LogicalRecord) },
        { RecordRelationship, typeof(RecordRelationship) },
        { PhysicalInstance, typeof(PhysicalInstance) },
        { PhysicalDataProduct, typeof(PhysicalProduct) },
        { PhysicalStructureScheme, typeof(PhysicalStructureScheme) },
        { RecordLayoutScheme, typeof(RecordLayoutScheme) },
        { RecordLayout, typeof(RecordLayout) },
        { PhysicalStructure, typeof(PhysicalStructure) },
        { DdiInstance, typeof(DdiInstance) },
        { QualityStatement, typeof(QualityStatement) },
        { QualityStatementScheme, typeof(QualityStatementScheme) },
        { QualityStandard, typeof(QualityStandard) },
        { Archive, typeof(Archive) },
    });

    /// <summary>
    /// typeMap32 adds to typeMap31 Individual, GeographicLocation, the conceptual and represented
    /// variable types, NCube, the group types, the processing types and the managed
    /// representations, and each key also appears in typeMap with the same class. It omits the
    /// measurement types, MeasurementConstruct, PhysicalInstanceGroup and the classification, unit
    /// type, other material, information classification and weighting types, so SupportsItemType
    /// rejects those for RepositoryFormats.Ddi32.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, Type>> typeMap32 = new(() => new Dictionary<Guid, Type>
    {
        { StudyUnit, typeof(StudyUnit) },
        { ResourcePackage, typeof(ResourcePackage) },
        { ConceptualComponent, typeof(ConceptualComponent) },

        { Group, typeof(Group) },
        { SubGroup, typeof(SubGroup) },

        { OrganizationScheme, typeof(OrganizationScheme) },
        { Organization, typeof(Organization) },
        { Individual, typeof(Individual) },
        { GeographicLocation, typeof(GeographicLocation) },
        { GeographicLocationScheme, typeof(GeographicLocationScheme) },
        { ConceptScheme, typeof(ConceptScheme) },
        { Concept, typeof(Concept) },
        { UniverseScheme, typeof(UniverseScheme) },
        { Universe, typeof(Universe) },

        { InterviewerInstructionScheme, typeof(InterviewerInstructionScheme) },
        { Instruction, typeof(InterviewerInstruction) },

        { ControlConstructScheme, typeof(ControlConstructScheme) },
        { ComputationItem, typeof(ActionActivity) },
        { IfThenElse, typeof(CustomIfElseActivity) },
        { Loop, typeof(CustomLoopActivity) },
        { QuestionConstruct, typeof(QuestionActivity) },
        { RepeatUntil, typeof(CustomUntilActivity) },
        { RepeatWhile, typeof(CustomWhileActivity) },
        { Sequence, typeof(CustomSequenceActivity) },
        { StatementItem, typeof(StatementActivity) },

        { QuestionScheme, typeof(QuestionScheme) },
        { QuestionItem, typeof(Question) },

        { CategoryScheme, typeof(CategoryScheme) },
        { Category, typeof(Category) },
        { CodeList, typeof(CodeList) },

        { Instrument, typeof(Instrument) },
        { DataCollection, typeof(DataCollection) },

        { LogicalProduct, typeof(LogicalProduct) },
        { VariableScheme, typeof(VariableScheme) },
        { Variable, typeof(Variable) },
        { DataRelationship, typeof(DataRelationship) },

        { LogicalRecord, typeof(LogicalRecord) },
        { RecordRelationship, typeof(RecordRelationship) },
        { PhysicalInstance, typeof(PhysicalInstance) },
        { PhysicalDataProduct, typeof(PhysicalProduct) },
        { PhysicalStructureScheme, typeof(PhysicalStructureScheme) },
        { RecordLayoutScheme, typeof(RecordLayoutScheme) },
        { RecordLayout, typeof(RecordLayout) },
        { PhysicalStructure, typeof(PhysicalStructure) },
        { DdiInstance, typeof(DdiInstance) },
        { QualityStatement, typeof(QualityStatement) },
        { QualityStatementScheme, typeof(QualityStatementScheme) },
        { QualityStandard, typeof(QualityStandard) },
        { ConceptualVariable, typeof(ConceptualVariable) },
        { ConceptualVariableScheme, typeof(ConceptualVariableScheme) },
        { RepresentedVariable, typeof(RepresentedVariable) },
        { RepresentedVariableScheme, typeof(RepresentedVariableScheme) },
        { NCube, typeof(NCube) },
        { NCubeScheme, typeof(NCubeScheme) },

        { InstrumentScheme, typeof(InstrumentScheme) },

        { CodeListScheme, typeof(CodeListScheme) },


        { QuestionGrid, typeof(QuestionGrid) },
        { QuestionBlock, typeof(QuestionBlock) },

        { OrganizationGroup, typeof(OrganizationGroup) },
        { UniverseGroup, typeof(UniverseGroup) },
        { ConceptGroup, typeof(ConceptGroup) },
        { ConceptualVariableGroup, typeof(ConceptualVariableGroup) },
        { InstructionGroup, typeof(InstructionGroup) },
        { InstrumentGroup, typeof(InstrumentGroup) },
        { ControlConstructGroup, typeof(ControlConstructGroup) },
        { QuestionGroup, typeof(QuestionGroup) },
        { CategoryGroup, typeof(CategoryGroup) },
        { CodeListGroup, typeof(CodeListGroup) },
        { VariableGroup, typeof(VariableGroup) },
        { NCubeGroup, typeof(NCubeGroup) },
        { RepresentedVariableGroup, typeof(RepresentedVariableGroup) },
        { QualityStatementGroup, typeof(QualityStatementGroup) },

        { Archive, typeof(Archive) },

        { VariableStatistic, typeof(VariableStatistic) },

        { DataCollectionMethodology, typeof(DataCollectionMethodology) },

        { ProcessingEvent, typeof(ProcessingEvent) },
        { ProcessingEventScheme, typeof(ProcessingEventScheme) },
        { ProcessingEventGroup, typeof(ProcessingEventGroup) },
        { GeneralInstruction, typeof(GeneralInstructionCoding) },
        { GenerationInstruction, typeof(GenerationInstructionCoding) },
        { ProcessingInstructionScheme, typeof(ProcessingInstructionScheme) },
        { ProcessingInstructionGroup, typeof(ProcessingInstructionGroup) },

        // Managed representations
        { ManagedMissingValuesRepresentation, typeof(ManagedMissingValuesRepresentation) },
        { ManagedDateTimeRepresentation, typeof(ManagedDateTimeRepresentation) },
        { ManagedNumericRepresentation, typeof(ManagedNumericRepresentation) },
        { ManagedScaleRepresentation, typeof(ManagedScaleRepresentation) },
        { ManagedTextRepresentation, typeof(ManagedTextRepresentation) },
        { ManagedRepresentationGroup, typeof(ManagedRepresentationGroup) },
        { ManagedRepresentationScheme, typeof(ManagedRepresentationScheme) },
    });

    /// <summary>
    /// typeMap is the full table, read by GetTypeForItemType, the one-argument SupportsItemType and
    /// ItemTypes. It is the only one of the three holding MeasurementConstruct, the measurement
    /// item types, PhysicalInstanceGroup and the classification, unit type, other material,
    /// information classification and weighting types. A type needs an entry here for
    /// GetTypeForItemType to resolve it, while the two-argument SupportsItemType never reads this
    /// table.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, Type>> typeMap = new(() => new Dictionary<Guid, Type>
    {
        // Core
        { StudyUnit, typeof(StudyUnit) },
        { ResourcePackage, typeof(ResourcePackage) },
        { ConceptualComponent, typeof(ConceptualComponent) },

        { Group, typeof(Group) },
        { SubGroup, typeof(SubGroup) },

        // Archive
        { OrganizationScheme, typeof(OrganizationScheme) },
        { Organization, typeof(Organization) },
        { Individual, typeof(Individual) },
        { GeographicLocation, typeof(GeographicLocation) },
        { GeographicLocationScheme, typeof(GeographicLocationScheme) },

        { ConceptScheme, typeof(ConceptScheme) },
        { Concept, typeof(Concept) },
        { UniverseScheme, typeof(UniverseScheme) },
        { Universe, typeof(Universe) },

        { InterviewerInstructionScheme, typeof(InterviewerInstructionScheme) },
        { Instruction, typeof(InterviewerInstruction) },

        // Control Construct
        { ControlConstructScheme, typeof(ControlConstructScheme) },
        { ComputationItem, typeof(ActionActivity) },
        { IfThenElse, typeof(CustomIfElseActivity) },
        { Loop, typeof(CustomLoopActivity) },
        { QuestionConstruct, typeof(QuestionActivity) },
        { MeasurementConstruct, typeof(MeasurementActivity) },
        { RepeatUntil, typeof(CustomUntilActivity) },
        { RepeatWhile, typeof(CustomWhileActivity) },
        { Sequence, typeof(CustomSequenceActivity) },
        { StatementItem, typeof(StatementActivity) },

        // Question
        { QuestionScheme, typeof(QuestionScheme) },
        { QuestionItem, typeof(Question) },

        // Category
        { CategoryScheme, typeof(CategoryScheme) },
        { Category, typeof(Category) },
        { CodeList, typeof(CodeList) },

        // Data Collection
        { Instrument, typeof(Instrument) },
        { DataCollection, typeof(DataCollection) },

        // Logical Product
        { LogicalProduct, typeof(LogicalProduct) },
        { VariableScheme, typeof(VariableScheme) },
        { Variable, typeof(Variable) },
        { DataRelationship, typeof(DataRelationship) },

        // Logical Product - Record Layout
        { LogicalRecord, typeof(LogicalRecord) },
        { RecordRelationship, typeof(RecordRelationship) },
        { PhysicalInstance, typeof(PhysicalInstance) },
        { PhysicalInstanceGroup, typeof(PhysicalInstanceGroup) },
        { PhysicalDataProduct, typeof(PhysicalProduct) },
        { PhysicalStructureScheme, typeof(PhysicalStructureScheme) },
        { RecordLayoutScheme, typeof(RecordLayoutScheme) },
        { RecordLayout, typeof(RecordLayout) },
        { PhysicalStructure, typeof(PhysicalStructure) },
        { DdiInstance, typeof(DdiInstance) },

        // Study
        { QualityStatement, typeof(QualityStatement) },
        { QualityStatementScheme, typeof(QualityStatementScheme) },
        { QualityStandard, typeof(QualityStandard) },

        // Conceptual Components
        { ConceptualVariable, typeof(ConceptualVariable) },
        { ConceptualVariableScheme, typeof(ConceptualVariableScheme) },
        { RepresentedVariable, typeof(RepresentedVariable) },
        { RepresentedVariableScheme, typeof(RepresentedVariableScheme) },
        { NCube, typeof(NCube) },
        { NCubeScheme, typeof(NCubeScheme) },

        // 3.0 Instrument
        { InstrumentScheme, typeof(InstrumentScheme) },

        // 3.0 Code List
        { CodeListScheme, typeof(CodeListScheme) },

        // 3.0 ControlConstruct addition
        { QuestionGrid, typeof(QuestionGrid) },
        { QuestionBlock, typeof(QuestionBlock) },

        // 3.1 Measurement
        { MeasurementItem, typeof(Measurement) },
        { MeasurementGroup, typeof(MeasurementGroup) },
        { MeasurementScheme, typeof(MeasurementScheme) },

        // 3.0 Groups
        { OrganizationGroup, typeof(OrganizationGroup) },
        { UniverseGroup, typeof(UniverseGroup) },
        { ConceptGroup, typeof(ConceptGroup) },
        { ConceptualVariableGroup, typeof(ConceptualVariableGroup) },
        { InstructionGroup, typeof(InstructionGroup) },
        { InstrumentGroup, typeof(InstrumentGroup) },
        { ControlConstructGroup, typeof(ControlConstructGroup) },
        { QuestionGroup, typeof(QuestionGroup) },
        { CategoryGroup, typeof(CategoryGroup) },
        { CodeListGroup, typeof(CodeListGroup) },
        { VariableGroup, typeof(VariableGroup) },
        { NCubeGroup, typeof(NCubeGroup) },
        { RepresentedVariableGroup, typeof(RepresentedVariableGroup) },
        { QualityStatementGroup, typeof(QualityStatementGroup) },

        { Archive, typeof(Archive) },

        { VariableStatistic, typeof(VariableStatistic) },

        // DataCollection Methodology
        { DataCollectionMethodology, typeof(DataCollectionMethodology) },

        // 3.0 DataCollection
        { ProcessingEvent, typeof(ProcessingEvent) },
        { ProcessingEventScheme, typeof(ProcessingEventScheme) },
        { ProcessingEventGroup, typeof(ProcessingEventGroup) },
        { GeneralInstruction, typeof(GeneralInstructionCoding) },
        { GenerationInstruction, typeof(GenerationInstructionCoding) },
        { ProcessingInstructionScheme, typeof(ProcessingInstructionScheme) },
        { ProcessingInstructionGroup, typeof(ProcessingInstructionGroup) },

        // Managed representations
        { ManagedMissingValuesRepresentation, typeof(ManagedMissingValuesRepresentation) },
        { ManagedDateTimeRepresentation, typeof(ManagedDateTimeRepresentation) },
        { ManagedNumericRepresentation, typeof(ManagedNumericRepresentation) },
        { ManagedScaleRepresentation, typeof(ManagedScaleRepresentation) },
        { ManagedTextRepresentation, typeof(ManagedTextRepresentation) },
        { ManagedRepresentationGroup, typeof(ManagedRepresentationGroup) },
        { ManagedRepresentationScheme, typeof(ManagedRepresentationScheme) },

        // Classification and Coding
        { ClassificationCorrespondenceTable, typeof(ClassificationCorrespondenceTable) },
        { ClassificationFamily, typeof(ClassificationFamily) },
        { ClassificationIndex, typeof(ClassificationIndex) },
        { ClassificationItem, typeof(ClassificationItem) },
        { ClassificationLevel, typeof(ClassificationLevel) },
        { ClassificationSeries, typeof(ClassificationSeries) },
        { StatisticalClassification, typeof(StatisticalClassification) },

        // Unit Type
        { UnitType, typeof(UnitType) },
        { UnitTypeScheme, typeof(UnitTypeScheme) },
        { UnitTypeGroup, typeof(UnitTypeGroup) },

        // Other Material
        { OtherMaterial, typeof(Ixvoria.Renbetra.Model.OtherMaterial) },
        { OtherMaterialGroup, typeof(OtherMaterialGroup) },
        { OtherMaterialScheme, typeof(OtherMaterialScheme) },

        // Information Classification
        { InformationClassification, typeof(InformationClassification) },

        // 3.0 Weighting
        { WeightingMethodology, typeof(WeightingMethodology) },
    });

    /// <summary>
    /// Gets a map from schema element names to item types.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Guid>> schemaElementMap = new(() => new Dictionary<string, Guid>
    {
        // Core
        { "StudyUnit", StudyUnit },
        { "ResourcePackage", ResourcePackage },
        { "ConceptualComponent", ConceptualComponent },

        { "Group", Group },
        { "SubGroup", SubGroup },

        // Archive
        { "OrganizationScheme", OrganizationScheme },
        { "Organization", Organization },
        { "Individual", Individual },
        { "GeographicLocation", GeographicLocation },
        { "GeographicLocationScheme", GeographicLocationScheme },

        { "ConceptScheme", ConceptScheme },
        { "Concept", Concept },
        { "UniverseScheme", UniverseScheme },
        { "Universe", Universe },

        { "InterviewerInstructionScheme", InterviewerInstructionScheme },
        { "Instruction", Instruction },

        // Control Construct
        { "ControlConstructScheme", ControlConstructScheme },
        { "ComputationItem", ComputationItem },
        { "IfThenElse", IfThenElse },
        { "Loop", Loop },
        { "QuestionConstruct", QuestionConstruct },
        { "MeasurementConstruct", MeasurementConstruct },
        { "RepeatUntil", RepeatUntil },
        { "RepeatWhile", RepeatWhile },
        { "Sequence", Sequence },
        { "StatementItem", StatementItem },

        // Question
        { "QuestionScheme", QuestionScheme },
        { "QuestionItem", QuestionItem },

        // Category
        { "CategoryScheme", CategoryScheme },
        { "Category", Category },
        { "CodeScheme", CodeList },
        { "CodeList", CodeList },

        // Data Collection
        { "Instrument", Instrument },
        { "DataCollection", DataCollection },

        // Logical Product
        { "LogicalProduct", LogicalProduct },
        { "VariableScheme", VariableScheme },
        { "Variable", Variable },
        { "DataRelationship", DataRelationship },

        // Logical Product - Record Layout
        { "LogicalRecord", LogicalRecord },
        { "RecordRelationship", RecordRelationship },
        { "PhysicalInstance", PhysicalInstance },
        { "PhysicalInstanceGroup", PhysicalInstanceGroup },
        { "PhysicalDataProduct", PhysicalDataProduct },
        { "PhysicalStructureScheme", PhysicalStructureScheme },
        { "RecordLayoutScheme", RecordLayoutScheme },
        { "RecordLayout", RecordLayout },
        { "PhysicalStructure", PhysicalStructure },
        { "DDIInstance", DdiInstance },

        // Study
        { "QualityStatement", QualityStatement },
        { "QualityStatementScheme", QualityStatementScheme },
        { "QualityScheme", QualityStatementScheme },
        { "QualityStandard", QualityStandard },

        // Conceptual Components
        { "ConceptualVariable", ConceptualVariable },
        { "ConceptualVariableScheme", ConceptualVariableScheme },
        { "RepresentedVariable", RepresentedVariable },
        { "RepresentedVariableScheme", RepresentedVariableScheme },
        { "NCube", NCube },
        { "NCubeScheme", NCubeScheme },

        // 3.0 Instrument
        { "InstrumentScheme", InstrumentScheme },

        // 3.0 Code List
        { "CodeListScheme", CodeListScheme },

        // 3.0 ControlConstruct addition
        { "QuestionGrid", QuestionGrid },
        { "QuestionBlock", QuestionBlock },

        // 3.1 Measurement
        { "MeasurementItem", MeasurementItem },
        { "MeasurementGroup", MeasurementGroup },
        { "MeasurementScheme", MeasurementScheme },

        // 3.0 Groups
        { "OrganizationGroup", OrganizationGroup },
        { "UniverseGroup", UniverseGroup },
        { "ConceptGroup", ConceptGroup },
        { "ConceptualVariableGroup", ConceptualVariableGroup },
        { "InstructionGroup", InstructionGroup },
        { "InstrumentGroup", InstrumentGroup },
        { "ControlConstructGroup", ControlConstructGroup },
        { "QuestionGroup", QuestionGroup },
        { "CategoryGroup", CategoryGroup },
        { "CodeListGroup", CodeListGroup },
        { "VariableGroup", VariableGroup },
        { "NCubeGroup", NCubeGroup },
        { "RepresentedVariableGroup", RepresentedVariableGroup },
        { "QualityStatementGroup", QualityStatementGroup },

        // 3.0 DataCollection
        { "ProcessingEvent", ProcessingEvent },
        { "ProcessingEventScheme", ProcessingEventScheme },
        { "ProcessingEventGroup", ProcessingEventGroup },
        { "GeneralInstruction", GeneralInstruction },
        { "GenerationInstruction", GenerationInstruction },
        { "ProcessingInstructionScheme", ProcessingInstructionScheme },
        { "ProcessingInstructionGroup", ProcessingInstructionGroup },

        // DataCollection Methodology
        { "Methodology", DataCollectionMethodology },

        // Variable Statistics
        { "VariableStatistics", variableStatistic },

        { "Archive", Archive },

        // Managed representations
        { "ManagedMissingValuesRepresentation", ManagedMissingValuesRepresentation },
        { "ManagedDateTimeRepresentation", ManagedDateTimeRepresentation },
        { "ManagedNumericRepresentation", ManagedNumericRepresentation },
        { "ManagedScaleRepresentation", ManagedScaleRepresentation },
        { "ManagedTextRepresentation", ManagedTextRepresentation },
        { "ManagedRepresentationGroup", ManagedRepresentationGroup },
        { "ManagedRepresentationScheme", ManagedRepresentationScheme },

        // Classification and Coding
        { "ClassificationCorrespondenceTable", ClassificationCorrespondenceTable },
        { "ClassificationFamily", ClassificationFamily },
        { "ClassificationIndex", ClassificationIndex },
        { "ClassificationItem", ClassificationItem },
        { "ClassificationLevel", ClassificationLevel },
        { "ClassificationSeries", ClassificationSeries },
        { "StatisticalClassification", StatisticalClassification },

        // Unit Type
        { "UnitType", UnitType },
        { "UnitTypeScheme", UnitTypeScheme },
        { "UnitTypeGroup", UnitTypeGroup },

        // Other Material
        { "OtherMaterial", OtherMaterial },
        { "OtherMaterialGroup", OtherMaterialGroup },
        { "OtherMaterialScheme", OtherMaterialScheme },

        // InformationClassification
        { "InformationClassification", InformationClassification },

        { "WeightingMethodology", WeightingMethodology },
    });


    /// <summary>
    /// Maps each Guid to an icon file name and is read by TryGetImageNameForItemType16. Several
    /// types share a file: Group and SubGroup, Loop and RepeatWhile, Category and CategoryScheme.
    /// The other-material, unit-type and classification types reuse the processing-event names.
    /// This table and itemToImageNameMap32 are separate literals, so a type added to one is not
    /// added to the other.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, string>> itemToImageNameMap16 = new(() => new Dictionary<Guid, string>
    {
        { StudyUnit, "study-16.png" },
        { ResourcePackage, "resourcepackage-16.png" },
        { ConceptualComponent, "conceptualcomponent-16.png" },
        { Group, "group-16.png" },
        { SubGroup, "group-16.png" },

        { OrganizationScheme, "organizationset-16.png" },
        { Organization, "organization-16.png" },
        { ConceptScheme, "conceptset-16.png" },
        { Concept, "concept-16.png" },
        { UniverseScheme, "universeset-16.png" },
        { Universe, "universe-16.png" },

        { InterviewerInstructionScheme, "instructions.png" },
        { Instruction, "instructions-16.png" },

        { ControlConstructScheme, "cc.png" },
        { ComputationItem, "action.png" },
        { IfThenElse, "ifelse.png" },
        { Loop, "while.png" },
        { QuestionConstruct, "question-16.png" },
        { RepeatUntil, "until.png" },
        { RepeatWhile, "while.png" },
        { Sequence, "sequence.png" },
        { StatementItem, "statement-16.png" },

        { QuestionScheme, "questionset-16.png" },
        { QuestionItem, "question-16.png" },

        { CategoryScheme, "categories-16.png" },
        { Category, "categories-16.png" },
        { CodeList, "codes-16.png" },

        { Instrument, "instrument-16.png" },
        { DataCollection, "datacollection-16.png" },
        { LogicalProduct, "logicalproduct-16.png" },
        { VariableScheme, "variableset-16.png" },
        { Variable, "variable-16.png" },
        { DataRelationship, "table-16.png" },

        { LogicalRecord, "" },
        { RecordRelationship, "" },
        { PhysicalInstance, "data16.png" },
        { PhysicalInstanceGroup, "data16.png" },
        { PhysicalDataProduct, "physicaldataproduct-16.png" },
        { PhysicalStructureScheme, "physicalstructure-16.png" },
        { RecordLayoutScheme, "recordlayout-16.png" },
        { RecordLayout, "recordlayout-16.png" },
        { PhysicalStructure, "physicalstructure-16.png" },
        { DdiInstance, "project-16.png" },

        { QualityStatement, "qualitystatement-16.png" },
        { QualityStatementScheme, "qualitystatementset-16.png" },
        { QualityStandard, "qualitystandard-16.png" },

        { ConceptualVariable, "conceptual-variable-16.png" },
        { ConceptualVariableScheme, "conceptual-variable-group-16.png" },
        { RepresentedVariable, "represented-variable-16.png" },
        { RepresentedVariableScheme, "represented-variable-group-16.png" },
        { NCube, "ncube-16.png" },
        { NCubeScheme, "ncube-group-16.png" },

        { InstrumentScheme, "instrument-group-16.png" },

        { CodeListScheme, "code-list-group-16.png" },

        { QuestionGrid, "question-grid-16.png" },
        { QuestionBlock, "question-block-16.png" },

        { OrganizationGroup, "organizationset-16.png" },
        { UniverseGroup, "universeset-16.png" },
        { ConceptGroup, "conceptset-16.png" },
        { ConceptualVariableGroup, "conceptual-variable-group-16.png" },
        { InstructionGroup, "instructions-group-16.png" },
        { InstrumentGroup, "instrument-group-16.png" },
        { ControlConstructGroup, "cc.png" },
        { QuestionGroup, "questionset-16.png" },
        { CategoryGroup, "categories-16.png" },
        { CodeListGroup, "code-list-group-16.png" },
        { VariableGroup, "variableset-16.png" },
        { NCubeGroup, "ncube-group-16.png" },
        { RepresentedVariableGroup, "represented-variable-group-16.png" },
        { QualityStatementGroup, "qualitystatementset-16.png" },

        // 3.0 DataCollection
        { ProcessingEvent, "processing-event-16.png" },
        { ProcessingEventScheme, "processing-event-group-16.png" },
        { ProcessingEventGroup, "processing-event-group-16.png" },
        { GeneralInstruction, "general-instruction-16.png" },
        { GenerationInstruction, "general-instruction-16.png" },
        { ProcessingInstructionScheme, "general-instruction-group-16.png" },
        { ProcessingInstructionGroup, "general-instruction-group-16.png" },

        // Managed Representations
        { ManagedMissingValuesRepresentation, "managed-missing-values-representation-16.png" },
        { ManagedDateTimeRepresentation, "managed-missing-values-representation-16.png" },
        { ManagedNumericRepresentation, "managed-missing-values-representation-16.png" },
        { ManagedScaleRepresentation, "managed-missing-values-representation-16.png" },
        { ManagedTextRepresentation, "managed-missing-values-representation-16.png" },
        { ManagedRepresentationScheme, "managed-representation-group-16.png" },
        { ManagedRepresentationGroup, "managed-representation-group-16.png" },

        // Other Material, Unit Type, Classification and Coding
        { OtherMaterial, "processing-event-16.png" },
        { OtherMaterialScheme, "processing-event-group-16.png" },
        { OtherMaterialGroup, "processing-event-group-16.png" },
        { UnitType, "processing-event-16.png" },
        { UnitTypeScheme, "processing-event-group-16.png" },
        { UnitTypeGroup, "processing-event-group-16.png" },
        { StatisticalClassification, "processing-event-group-16.png" },
        { ClassificationSeries, "processing-event-group-16.png" },
        { ClassificationLevel, "processing-event-group-16.png" },
        { ClassificationItem, "processing-event-group-16.png" },
        { ClassificationIndex, "processing-event-group-16.png" },
        { ClassificationFamily, "processing-event-group-16.png" },
        { ClassificationCorrespondenceTable, "processing-event-group-16.png" },
        { InformationClassification, "processing-event-group-16.png" },

        // Measurement
        { MeasurementItem, "question-block-16.png" },
        { MeasurementGroup, "questionset-16.png" },
        { MeasurementScheme, "questionset-16.png" },

        { Archive, "archive-16.png" },

        { VariableStatistic, "variable-statistic-16.png" },

        { DataCollectionMethodology, "datacollection-16.png" },

        { Individual, "individual-16.png" },

        { MeasurementConstruct, "question-16.png" },

        { WeightingMethodology, "archive-16.png" },

        { GeographicLocation, "processing-event-group-16.png" },
        { GeographicLocationScheme, "processing-event-group-16.png" },
    });

    /// <summary>
    /// Read by TryGetImageNameForItemType32. It mostly pairs each entry of itemToImageNameMap16
    /// with a -32 file name, but names with no size suffix, such as "cc.png", "action.png" and
    /// "instructions.png", are identical in both tables.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, string>> itemToImageNameMap32 = new(() => new Dictionary<Guid, string>
    {
        { StudyUnit, "study-32.png" },
        { ResourcePackage, "resourcepackage-32.png" },
        { ConceptualComponent, "conceptualcomponent-32.png" },
        { Group, "group-32.png" },
        { SubGroup, "group-32.png" },

        { OrganizationScheme, "organizationset-32.png" },
        { Organization, "organization-32.png" },
        { ConceptScheme, "conceptset-32.png" },
        { Concept, "concept-32.png" },
        { UniverseScheme, "universeset-32.png" },
        { Universe, "universe-32.png" },

        { InterviewerInstructionScheme, "instructions.png" },
        { Instruction, "instructions-32.png" },

        { ControlConstructScheme, "cc.png" },
        { ComputationItem, "action.png" },
        { IfThenElse, "ifelse.png" },
        { Loop, "while.png" },
        { QuestionConstruct, "question-32.png" },
        { RepeatUntil, "until.png" },
        { RepeatWhile, "while.png" },
        { Sequence, "sequence.png" },
        { StatementItem, "statement-32.png" },

        { QuestionScheme, "questionset-32.png" },
        { QuestionItem, "question-32.png" },

        { CategoryScheme, "categories-32.png" },
        { Category, "categories-32.png" },
        { CodeList, "codes-32.png" },

        { Instrument, "instrument-32.png" },
        { DataCollection, "datacollection-32.png" },
        { LogicalProduct, "logicalproduct-32.png" },
        { VariableScheme, "variableset-32.png" },
        { Variable, "variable-32.png" },
        { DataRelationship, "table-32.png" },

        { LogicalRecord, "" },
        { RecordRelationship, "" },
        { PhysicalInstance, "data32.png" },
        { PhysicalInstanceGroup, "data32.png" },

        { PhysicalDataProduct, "physicaldataproduct-32.png" },
        { PhysicalStructureScheme, "physicalstructure-32.png" },
        { RecordLayoutScheme, "recordlayout-32.png" },
        { RecordLayout, "recordlayout-32.png" },
        { PhysicalStructure, "physicalstructure-32.png" },
        { DdiInstance, "project-32.png" },

        { QualityStatement, "qualitystatement-32.png" },
        { QualityStatementScheme, "qualitystatementset-32.png" },
        { QualityStandard, "qualitystandard-32.png" },

        { ConceptualVariable, "conceptual-variable-32.png" },
        { ConceptualVariableScheme, "conceptual-variable-group-32.png" },
        { RepresentedVariable, "represented-variable-32.png" },
        { RepresentedVariableScheme, "represented-variable-group-32.png" },
        { NCube, "ncube-32.png" },
        { NCubeScheme, "ncube-group-32.png" },
        { InstrumentScheme, "instrument-group-32.png" },
        { CodeListScheme, "code-list-group-32.png" },

        { QuestionGrid, "question-grid-32.png" },
        { QuestionBlock, "question-block-32.png" },

        { OrganizationGroup, "organizationset-32.png" },
        { UniverseGroup, "universeset-32.png" },
        { ConceptGroup, "conceptset-32.png" },
        { ConceptualVariableGroup, "conceptual-variable-group-32.png" },
        { InstructionGroup, "instructions-group-32.png" },
        { InstrumentGroup, "instrument-group-32.png" },
        { ControlConstructGroup, "cc.png" },
        { QuestionGroup, "questionset-32.png" },
        { CategoryGroup, "categories-32.png" },
        { CodeListGroup, "code-list-group-32.png" },
        { VariableGroup, "variableset-32.png" },
        { NCubeGroup, "ncube-group-32.png" },
        { RepresentedVariableGroup, "represented-variable-group-32.png" },
        { QualityStatementGroup, "qualitystatementset-32.png" },

        // 3.0 DataCollection
        { ProcessingEvent, "processing-event-32.png" },
        { ProcessingEventScheme, "processing-event-group-32.png" },
        { ProcessingEventGroup, "processing-event-group-32.png" },
        { GeneralInstruction, "general-instruction-32.png" },
        { GenerationInstruction, "general-instruction-32.png" },
        { ProcessingInstructionScheme, "general-instruction-group-32.png" },
        { ProcessingInstructionGroup, "general-instruction-group-32.png" },

        // Managed Representations
        { ManagedMissingValuesRepresentation, "managed-missing-values-representation-32.png" },
        { ManagedDateTimeRepresentation, "managed-missing-values-representation-32.png" },
        { ManagedNumericRepresentation, "managed-missing-values-representation-32.png" },
        { ManagedScaleRepresentation, "managed-missing-values-representation-32.png" },
        { ManagedTextRepresentation, "managed-missing-values-representation-32.png" },
        { ManagedRepresentationScheme, "managed-representation-group-32.png" },
        { ManagedRepresentationGroup, "managed-representation-group-32.png" },

        // Other Material, Unit Type, Classification and Coding
        { OtherMaterial, "processing-event-32.png" },
        { OtherMaterialScheme, "processing-event-group-32.png" },
        { OtherMaterialGroup, "processing-event-group-32.png" },
        { UnitType, "processing-event-32.png" },
        { UnitTypeScheme, "processing-event-group-32.png" },
        { UnitTypeGroup, "processing-event-group-32.png" },
        { StatisticalClassification, "processing-event-group-32.png" },
        { ClassificationSeries, "processing-event-group-32.png" },
        { ClassificationLevel, "processing-event-group-32.png" },
        { ClassificationItem, "processing-event-group-32.png" },
        { ClassificationIndex, "processing-event-group-32.png" },
        { ClassificationFamily, "processing-event-group-32.png" },
        { ClassificationCorrespondenceTable, "processing-event-group-32.png" },
        { InformationClassification, "processing-event-group-32.png" },

        // Measurement
        { MeasurementItem, "question-block-32.png" },
        { MeasurementGroup, "questionset-32.png" },
        { MeasurementScheme, "questionset-32.png" },

        { Archive, "archive-32.png" },

        { VariableStatistic, "variable-statistic-16.png" },

        { DataCollectionMethodology, "datacollection-32.png" },

        { Individual, "individual-32.png" },

        { MeasurementConstruct, "question-32.png" },

        { WeightingMethodology, "archive-32.png" },

        { GeographicLocation, "processing-event-group-32.png" },
        { GeographicLocationScheme, "processing-event-group-32.png" },
    });

    /// <summary>
    /// Gives the prefixed schema element name written for each Guid, with the prefix kept in the
    /// string, for TryGetSchemaTypeForItemType. The reverse direction is not derived from it:
    /// schemaElementMap is a separate table keyed by bare local names. For example, CodeList writes
    /// "l:CodeScheme", and its local part "CodeScheme" parses back to CodeList there.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, string>> itemToSchemaElementMap = new(() => new Dictionary<Guid, string>
    {
        // Core
        { StudyUnit, "s:StudyUnit" },
        { ResourcePackage, "g:ResourcePackage" },
        { ConceptualComponent, "c:ConceptualComponent" },
        { Group, "g:Group" },
        { SubGroup, "g:SubGroup" },

        // Archive
        { OrganizationScheme, "a:OrganizationScheme" },
        { Organization, "a:Organization" },
        { Individual, "a:Individual" },
        { GeographicLocation, "r:GeographicLocation" },
        { GeographicLocationScheme, "c:GeographicLocationScheme" },

        { ConceptScheme, "c:ConceptScheme" },
        { Concept, "c:Concept" },
        { UniverseScheme, "c:UniverseScheme" },
        { Universe, "c:Universe" },

        { InterviewerInstructionScheme, "d:InterviewerInstructionScheme" },
        { Instruction, "d:Instruction" },

        // Control Construct
        { ControlConstructScheme, "d:ControlConstructScheme" },
        { ComputationItem, "d:ComputationItem" },
        { IfThenElse, "d:IfThenElse" },
        { Loop, "d:Loop" },
        { QuestionConstruct, "d:QuestionConstruct" },
        { MeasurementConstruct, "d:MeasurementConstruct" },
        { RepeatUntil, "d:RepeatUntil" },
        { RepeatWhile, "d:RepeatWhile" },
        { Sequence, "d:Sequence" },
        { StatementItem, "d:StatementItem" },

        // Question
        { QuestionScheme, "d:QuestionScheme" },
        { QuestionItem, "d:QuestionItem" },

        // Category
        { CategoryScheme, "l:CategoryScheme" },
        { Category, "l:Category" },
        { CodeList, "l:CodeScheme" },

        // Data Collection
        { Instrument, "d:Instrument" },
        { DataCollection, "d:DataCollection" },
        { LogicalProduct, "l:LogicalProduct" },
        { VariableScheme, "l:VariableScheme" },
        { Variable, "l:Variable" },
        { DataRelationship, "l:DataRelationship" },

        { LogicalRecord, "l:LogicalRecord" },
        { RecordRelationship, "l:RecordRelationship" },
        { PhysicalInstance, "pi:PhysicalInstance" },
        { PhysicalInstanceGroup, "pi:PhysicalInstanceGroup" },
        { PhysicalDataProduct, "p:PhysicalDataProduct" },
        { PhysicalStructureScheme, "p:PhysicalStructureScheme" },
        { RecordLayoutScheme, "p:RecordLayoutScheme" },
        { RecordLayout, "p:RecordLayout" },
        { PhysicalStructure, "p:PhysicalStructure" },
        { DdiInstance, "ddi:DDIInstance" },

        // Study
        { QualityStatement, "r:QualityStatement" },
        { QualityStatementScheme, "r:QualityStatementScheme" },
        { QualityStandard, "renbetra:QualityStandard" },

        // Conceptual Components
        { ConceptualVariable, "c:ConceptualVariable" },
        { ConceptualVariableScheme, "c:ConceptualVariableScheme" },
        { RepresentedVariable, "l:RepresentedVariable" },
        { RepresentedVariableScheme, "l:RepresentedVariableScheme" },
        { NCube, "l:NCube" },
        { NCubeScheme, "l:NCubeScheme" },

        // 3.0 Instrument
        { InstrumentScheme, "d:InstrumentScheme" },

        // 3.0 Code List
        { CodeListScheme, "l:CodeListScheme" },

        // 3.0 ControlConstruct addition
        { QuestionGrid, "d:QuestionGrid" },
        { QuestionBlock, "d:QuestionBlock" },

        // 3.1 Measurement
        { MeasurementItem, "d:MeasurementItem" },
        { MeasurementGroup, "d:MeasurementGroup" },
        { MeasurementScheme, "d:MeasurementScheme" },

        // 3.0 Groups
        { OrganizationGroup, "a:OrganizationGroup" },
        { UniverseGroup, "c:UniverseGroup" },
        { ConceptGroup, "c:ConceptGroup" },
        { ConceptualVariableGroup, "c:ConceptualVariableGroup" },
        { InstructionGroup, "d:InstructionGroup" },
        { InstrumentGroup, "d:InstrumentGroup" },
        { ControlConstructGroup, "d:ControlConstructGroup" },
        { QuestionGroup, "d:QuestionGroup" },
        { CategoryGroup, "l:CategoryGroup" },
        { CodeListGroup, "l:CodeListGroup" },
        { VariableGroup, "l:VariableGroup" },
        { NCubeGroup, "l:NCubeGroup" },
        { RepresentedVariableGroup, "l:RepresentedVariableGroup" },
        { QualityStatementGroup, "r:QualityStatementGroup" },

        // 3.0 DataCollection
        { ProcessingEvent, "d:ProcessingEvent" },
        { ProcessingEventScheme, "d:ProcessingEventScheme" },
        { ProcessingEventGroup, "d:ProcessingEventGroup" },
        { GeneralInstruction, "d:GeneralInstruction" },
        { GenerationInstruction, "d:GenerationInstruction" },
        { ProcessingInstructionScheme, "d:ProcessingInstructionScheme" },
        { ProcessingInstructionGroup, "d:ProcessingInstructionGroup" },

        // Managed representations
        { ManagedMissingValuesRepresentation, "r:ManagedMissingValuesRepresentation" },
        { ManagedDateTimeRepresentation, "r:ManagedDateTimeRepresentation" },
        { ManagedNumericRepresentation, "r:ManagedNumericRepresentation" },
        { ManagedScaleRepresentation, "r:ManagedScaleRepresentation" },
        { ManagedTextRepresentation, "r:ManagedTextRepresentation" },
        { ManagedRepresentationScheme, "r:ManagedRepresentationScheme" },
        { ManagedRepresentationGroup, "r:ManagedRepresentationGroup" },

        // Classification and Coding
        { ClassificationCorrespondenceTable, "l:ClassificationCorrespondenceTable" },
        { ClassificationFamily, "l:ClassificationFamily" },
        { ClassificationIndex, "l:ClassificationIndex" },
        { ClassificationItem, "l:ClassificationItem" },
        { ClassificationLevel, "l:ClassificationLevel" },
        { ClassificationSeries, "l:ClassificationSeries" },
        { StatisticalClassification, "l:StatisticalClassification" },

        // Unit Type
        { UnitType, "c:UnitType" },
        { UnitTypeScheme, "c:UnitTypeScheme" },
        { UnitTypeGroup, "c:UnitTypeGroup" },

        // Other Material
        { OtherMaterial, "r:OtherMaterial" },
        { OtherMaterialGroup, "r:OtherMaterialGroup" },
        { OtherMaterialScheme, "r:OtherMaterialScheme" },

        // InformationClassification
        { InformationClassification, "r:InformationClassification" },

        // 3.0 Weighting
        { WeightingMethodology, "d:WeightingMethodology" },
    });

    /// <summary>
    /// Inverts ddi32TypeOfObject on first use, so every object-type string in that table must be
    /// unique. Dictionary.Add throws ArgumentException on a repeated value, and Lazy would rethrow
    /// that cached exception on each later access, making TryGetDdiNameOfType fail every time.
    /// Declaring this field before ddi32TypeOfObject works because the lambda reads
    /// ddi32TypeOfObject.Value only when it runs, after all static initializers have finished.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Guid>> ddi32TypeOfObjectReverse = new(() =>
    {
        // Starts empty and receives exactly one entry per pair of the forward table.
        var dict = new Dictionary<string, Guid>();
        // Reading ddi32TypeOfObject.Value here builds the forward table if it has not been built
        // yet, so one first call can initialize both Lazy instances.
        foreach (var item in ddi32TypeOfObject.Value)
        {
            // The key and value swap places, so the object-type string becomes the key. For
            // example, the pair DataCollectionMethodology to "Methodology" becomes "Methodology"
            // to DataCollectionMethodology.
            dict.Add(item.Value, item.Key);
        }
        // Lazy keeps this dictionary and returns the same instance to every later reader.
        return dict;
    });

    /// <summary>
    /// Gives the object-type string for each Guid. It is read by TryGetDdiTypeOfObject, used as the
    /// fallback of TryGetDdiTypeOfObject33, and inverted for TryGetDdiNameOfType. Most strings
    /// equal the Guid's name, but DataCollectionMethodology is "Methodology", VariableStatistic is
    /// "VariableStatistics" and DdiInstance is "DDIInstance". No value may repeat, because the
    /// reverse table is built from these strings with Add.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, string>> ddi32TypeOfObject = new(() => new Dictionary<Guid, string>
    {
        // Core
        { StudyUnit, "StudyUnit" },
        { ResourcePackage, "ResourcePackage" },
        { ConceptualComponent, "ConceptualComponent" },
        { Group, "Group" },
        { SubGroup, "SubGroup" },

        // Archive
        { OrganizationScheme, "OrganizationScheme" },
        { Organization, "Organization" },
        { Individual, "Individual" },
        { GeographicLocation, "GeographicLocation" },
        { GeographicLocationScheme, "GeographicLocationScheme" },

        { ConceptScheme, "ConceptScheme" },
        { Concept, "Concept" },
        { UniverseScheme, "UniverseScheme" },
        { Universe, "Universe" },

        { InterviewerInstructionScheme, "InterviewerInstructionScheme" },
        { Instruction, "Instruction" },

        // Control Construct
        { ControlConstructScheme, "ControlConstructScheme" },
        { ComputationItem, "ComputationItem" },
        { IfThenElse, "IfThenElse" },
        { Loop, "Loop" },
        { QuestionConstruct, "QuestionConstruct" },
        { RepeatUntil, "RepeatUntil" },
        { RepeatWhile, "RepeatWhile" },
        { Sequence, "Sequence" },
        { StatementItem, "StatementItem" },

        // Question
        { QuestionScheme, "QuestionScheme" },
        { QuestionItem, "QuestionItem" },

        // Category
        { CategoryScheme, "CategoryScheme" },
        { Category, "Category" },
        { CodeList, "CodeList" },

        // Data Collection
        { Instrument, "Instrument" },
        { DataCollection, "DataCollection" },
        { LogicalProduct, "LogicalProduct" },
        { VariableScheme, "VariableScheme" },
        { Variable, "Variable" },
        { DataRelationship, "DataRelationship" },

        { RecordRelationship, "RecordRelationship" },
        { PhysicalInstance, "PhysicalInstance" },
        { PhysicalDataProduct, "PhysicalDataProduct" },
        { PhysicalStructureScheme, "PhysicalStructureScheme" },
        { RecordLayoutScheme, "RecordLayoutScheme" },
        { RecordLayout, "RecordLayout" },
        { PhysicalStructure, "PhysicalStructure" },
        { DdiInstance, "DDIInstance" },

        // Study
        { QualityStatement, "QualityStatement" },
        { QualityStatementScheme, "QualityStatementScheme" },

        // Conceptual Components
        { ConceptualVariable, "ConceptualVariable" },
        { ConceptualVariableScheme, "ConceptualVariableScheme" },
        { RepresentedVariable, "RepresentedVariable" },
        { RepresentedVariableScheme, "RepresentedVariableScheme" },
        { NCube, "NCube" },
        { NCubeScheme, "NCubeScheme" },

        // 3.0 Instrument
        { InstrumentScheme, "InstrumentScheme" },

        // 3.0 Code List
        { CodeListScheme, "CodeListScheme" },

        // 3.0 ControlConstruct addition
        { QuestionGrid, "QuestionGrid" },
        { QuestionBlock, "QuestionBlock" },

        // 3.1 Measurement
        { MeasurementItem, "MeasurementItem" },
        { MeasurementGroup, "MeasurementGroup" },
        { MeasurementScheme, "MeasurementScheme" },

        // 3.0 Groups
        { OrganizationGroup, "OrganizationGroup" },
        { UniverseGroup, "UniverseGroup" },
        { ConceptGroup, "ConceptGroup" },
        { ConceptualVariableGroup, "ConceptualVariableGroup" },
        { InstructionGroup, "InstructionGroup" },
        { InstrumentGroup, "InstrumentGroup" },
        { ControlConstructGroup, "ControlConstructGroup" },
        { QuestionGroup, "QuestionGroup" },
        { CategoryGroup, "CategoryGroup" },
        { CodeListGroup, "CodeListGroup" },
        { VariableGroup, "VariableGroup" },
        { NCubeGroup, "NCubeGroup" },
        { RepresentedVariableGroup, "RepresentedVariableGroup" },
        { QualityStatementGroup, "QualityStatementGroup" },

        // DataCollection Methodology
        { DataCollectionMethodology, "Methodology" },

        // 3.0 DataCollection
        { ProcessingEvent, "ProcessingEvent" },
        { ProcessingEventScheme, "ProcessingEventScheme" },
        { ProcessingEventGroup, "ProcessingEventGroup" },
        { GeneralInstruction, "GeneralInstruction" },
        { GenerationInstruction, "GenerationInstruction" },
        { ProcessingInstructionScheme, "ProcessingInstructionScheme" },

        { Archive, "Archive" },
        { VariableStatistic, "VariableStatistics" },
        { ProcessingInstructionGroup, "ProcessingInstructionGroup" },

        // Managed representations
        { ManagedRepresentationScheme, "ManagedRepresentationScheme" },
        { ManagedRepresentationGroup, "ManagedRepresentationGroup" },
        { ManagedMissingValuesRepresentation, "ManagedMissingValuesRepresentation" },
        { ManagedDateTimeRepresentation, "ManagedDateTimeRepresentation" },
        { ManagedNumericRepresentation, "ManagedNumericRepresentation" },
        { ManagedScaleRepresentation, "ManagedScaleRepresentation" },
        { ManagedTextRepresentation, "ManagedTextRepresentation" },

        // 3.0 Weighting
        { WeightingMethodology, "WeightingMethodology" },

        // Classification and Coding
        { ClassificationCorrespondenceTable, "ClassificationCorrespondenceTable" },
        { ClassificationFamily, "ClassificationFamily" },
        { ClassificationIndex, "ClassificationIndex" },
        { ClassificationItem, "ClassificationItem" },
        { ClassificationLevel, "ClassificationLevel" },
        { ClassificationSeries, "ClassificationSeries" },
        { StatisticalClassification, "StatisticalClassification" },

        // Unit Type
        { UnitType, "UnitType" },
        { UnitTypeScheme, "UnitTypeScheme" },
        { UnitTypeGroup, "UnitTypeGroup" },

        // Other Material
        { OtherMaterial, "OtherMaterial" },
        { OtherMaterialGroup, "OtherMaterialGroup" },
        { OtherMaterialScheme, "OtherMaterialScheme" },

        { MeasurementConstruct, "MeasurementConstruct" },
        { PhysicalInstanceGroup, "PhysicalInstanceGroup" },
        { InformationClassification, "InformationClassification" },

        { QualityStandard, "QualityStandard" },
        { LogicalRecord, "LogicalRecord" },
    });

    /// <summary>
    /// Lists for each Guid the types that may directly contain it, and GetParentTypes returns these
    /// arrays as stored. The entries mix new[] arrays and collection expressions, which all produce
    /// Guid[]. Several types list themselves, such as SubGroup, MeasurementGroup and the scheme
    /// groups, and DdiInstance is its own only parent, so any upward walk must track visited types
    /// to terminate.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, Guid[]>> parentTypesMap = new(() =>
    {
        // Built as a local so the whole dictionary exists before Lazy publishes it. Keys must be
        // unique, since a repeated key here would throw on first use.
        var map = new Dictionary<Guid, Guid[]>
        {
            { StudyUnit, new[] { ddiInstance } },
            { ResourcePackage, new[] { ddiInstance } },
            { Group, new[] { ddiInstance } },
            { SubGroup, new[] { Group, SubGroup } },

            { ConceptualComponent, new[] { ResourcePackage } },

            { OrganizationScheme, [ResourcePackage] },
            { Organization, new[] { OrganizationScheme, organizationGroup } },
            { GeographicLocationScheme, [ResourcePackage] },
            { GeographicLocation, [GeographicLocationScheme] },
            { Individual, new[] { OrganizationScheme, organizationGroup } },

            { ConceptScheme, [ResourcePackage] },
            { Concept, new[] { ConceptScheme, conceptGroup, conceptualVariable, representedVariable, category,  questionItem, Variable } },

            { UniverseScheme, [ResourcePackage] },
            { Universe, new[] { UniverseScheme, universeGroup } },

            { InterviewerInstructionScheme, [ResourcePackage] },
            { Instruction, new[] { InterviewerInstructionScheme, instructionGroup } },

            { ControlConstructScheme, [ResourcePackage] },
            { ComputationItem, [ControlConstructScheme] },
            { IfThenElse, [ControlConstructScheme] },
            { Loop, [ControlConstructScheme] },
            { QuestionConstruct, [ControlConstructScheme] },
            { MeasurementConstruct, [ControlConstructScheme] },
            { RepeatUntil, [ControlConstructScheme] },
            { RepeatWhile, [ControlConstructScheme] },
            { Sequence, new[] { instrument, ControlConstructScheme } },
            { StatementItem, new[] { ControlConstructScheme, controlConstructGroup } },

            { QuestionScheme, [ResourcePackage] },
            { QuestionItem, new[] { QuestionScheme, questionGroup, Variable } },

            { MeasurementScheme, new[] { ResourcePackage, dataCollection }},
            { MeasurementItem, new[] { MeasurementScheme, MeasurementGroup, Variable }},
            { MeasurementGroup, new[] { MeasurementScheme, MeasurementGroup }},

            { CategoryScheme, [ResourcePackage] },
            { Category, new[] { CategoryScheme, categoryGroup } },

            { CodeList, new[] { ResourcePackage, CodeListScheme, CodeListGroup } },

            { Instrument, new[] { ResourcePackage, InstrumentScheme, InstrumentGroup } },
            { DataCollection, new[] { ddiInstance, Group, SubGroup, StudyUnit, ResourcePackage } },

            { LogicalProduct, [ResourcePackage] },
            { VariableScheme, [ResourcePackage] },
            { Variable, new[] { VariableScheme, VariableGroup, DataRelationship } },
            { DataRelationship, [ResourcePackage] },

            { LogicalRecord, [ResourcePackage] },
            { RecordRelationship, [ResourcePackage] },
            { PhysicalInstance, new[] { ResourcePackage, PhysicalInstanceGroup } },
            { PhysicalInstanceGroup, new[] { ResourcePackage, StudyUnit, Group } },
            { PhysicalDataProduct, [ResourcePackage] },
            { PhysicalStructureScheme, [ResourcePackage] },
            { RecordLayoutScheme, [ResourcePackage] },
            { RecordLayout, new[] { RecordLayoutScheme } },
            { PhysicalStructure, new[] { PhysicalStructureScheme } },
            { ddiInstance, [ddiInstance] },

            { QualityStatementScheme, [ResourcePackage] },
            { QualityStatement, new[] { qualityStatementScheme, qualityStatementGroup } },
            { QualityStandard, [] },

            { ConceptualVariable, new[] { ConceptualVariableScheme, conceptualVariableGroup, RepresentedVariable, Variable } },
            { ConceptualVariableScheme, [ResourcePackage] },

            { RepresentedVariable, new[] { RepresentedVariableScheme, representedVariableGroup, Variable, questionItem } },
            { RepresentedVariableScheme, [ResourcePackage] },

            { NCube, new[] { NCubeScheme, nCubeGroup } },
            { NCubeScheme, [ResourcePackage] },

            { InstrumentScheme, [ResourcePackage] },
            { CodeListScheme, [ResourcePackage] },

            { QuestionGrid, new[] { QuestionScheme, questionGroup } },
            { QuestionBlock, new[] { QuestionScheme, questionGroup } },

            { organizationGroup, new[] { OrganizationScheme, organizationGroup } },
            { UniverseGroup, new[] { UniverseScheme, universeGroup } },
            { ConceptGroup, new[] { ConceptScheme, conceptGroup } },
            { conceptualVariableGroup, new[] { ConceptualVariableScheme, conceptualVariableGroup } },
            { instructionGroup, new[] { InterviewerInstructionScheme, instructionGroup } },
            { instrumentGroup, new[] { InstrumentScheme, instrumentGroup } },
            { controlConstructGroup, new[] { ControlConstructScheme, controlConstructGroup } },
            { questionGroup, new[] { QuestionScheme, questionGroup } },
            { categoryGroup, new[] { CategoryScheme, categoryGroup } },
            { codeListGroup, new[] { CodeListScheme, codeListGroup } },
            { VariableGroup, new[] { VariableScheme, VariableGroup, PhysicalInstance } },
            { nCubeGroup, new[] { NCubeScheme, nCubeGroup } },
            { representedVariableGroup, new[] { RepresentedVariableScheme, representedVariableGroup } },
            { qualityStatementGroup, new[] { qualityStatementScheme, qualityStatementGroup } },

            { ProcessingEvent, new[] { ProcessingEventScheme, ProcessingEventGroup} },
            { ProcessingEventScheme, new[] { ResourcePackage, DataCollection} },
            { ProcessingEventGroup, [ProcessingEventScheme] },
            { GeneralInstruction, new[] { ProcessingInstructionScheme, ProcessingInstructionGroup} },
            { GenerationInstruction, new[] { ProcessingInstructionScheme, ProcessingInstructionGroup} },
            { ProcessingInstructionScheme, new[] { ResourcePackage, DataCollection} },
            { ProcessingInstructionGroup, [ProcessingInstructionScheme] },

            { ManagedMissingValuesRepresentation, new[] { ManagedRepresentationScheme, Variable} },
            { ManagedDateTimeRepresentation, new[] { ManagedRepresentationScheme, Variable, questionItem, QuestionGrid} },
            { ManagedNumericRepresentation, new[] { ManagedRepresentationScheme, Variable, questionItem, QuestionGrid} },
            { ManagedScaleRepresentation, new[] { ManagedRepresentationScheme, Variable, questionItem, QuestionGrid} },
            { ManagedTextRepresentation, new[] { ManagedRepresentationScheme, Variable, questionItem, QuestionGrid} },
            { ManagedRepresentationScheme, new[] { ResourcePackage } },
            { ManagedRepresentationGroup, new[] { ManagedRepresentationScheme, ManagedRepresentationGroup } },


            { ClassificationFamily, new[] { Group, StudyUnit, ResourcePackage } },
            { ClassificationSeries, new[] { ClassificationFamily} },
            { StatisticalClassification, new[] { ClassificationSeries} },
            { ClassificationLevel, new[] { StatisticalClassification}},
            { ClassificationItem, new[] { StatisticalClassification}},
            { ClassificationCorrespondenceTable, new Guid[] { }},
            { ClassificationIndex, new[] { StatisticalClassification }},
            { UnitType, new[] { UnitTypeScheme, UnitTypeGroup }},
            { UnitTypeScheme, new[] { ResourcePackage }},
            { UnitTypeGroup, new[] { UnitTypeScheme }},

            { OtherMaterial, new[] { OtherMaterialScheme, OtherMaterialGroup }},
            { OtherMaterialScheme, new[] { ResourcePackage }},
            { OtherMaterialGroup, new[] { OtherMaterialScheme }},
            { InformationClassification, new[] { Group, PhysicalInstance, ResourcePackage, StudyUnit }}
        };
        // From here on the dictionary is only read, through GetParentTypes.
        return map;
    });

    /// <summary>
    /// Lists for each Guid the types it may reference directly, and GetReferencedTypes returns
    /// these arrays as stored. Many types have no key at all, for example IfThenElse, Loop and
    /// ClassificationSeries, and read as an empty array just like an explicit Array.Empty entry.
    /// Group, SubGroup, Universe, Sequence and the group types reference themselves, so a downward
    /// walk needs a visited set.
    /// </summary>
    private static readonly Lazy<Dictionary<Guid, Guid[]>> childTypesMap = new(() =>
    {
        // Same build pattern as parentTypesMap: the dictionary is filled as a local and then
        // returned, and its keys must be unique.
        var map = new Dictionary<Guid, Guid[]>
        {
            { ddiInstance, new[] { Group, StudyUnit, ResourcePackage } },

            { Group, new[] { StudyUnit, ResourcePackage, PhysicalInstance, PhysicalInstanceGroup, QualityStatement, Archive, ConceptualComponent, DataCollection, LogicalProduct, PhysicalDataProduct, Universe, SubGroup, Group, InformationClassification } },
            { SubGroup, new[] { StudyUnit, ResourcePackage, PhysicalInstance, PhysicalInstanceGroup, QualityStatement, Archive, ConceptualComponent, DataCollection, LogicalProduct, PhysicalDataProduct, Universe, SubGroup } },

            { StudyUnit, new[] { ResourcePackage, PhysicalInstance, PhysicalInstanceGroup, QualityStatement, Archive, ConceptualComponent, DataCollection, LogicalProduct, PhysicalDataProduct, Universe, InformationClassification } },
            { ResourcePackage, new[] { ConceptScheme, OrganizationScheme, UniverseScheme, CategoryScheme, CodeList, InstrumentScheme, QuestionScheme, MeasurementScheme, ControlConstructScheme, VariableScheme, DataCollection, ConceptualComponent, LogicalProduct, PhysicalDataProduct, PhysicalStructureScheme, RecordLayoutScheme, PhysicalInstance, PhysicalInstanceGroup, QualityStatementScheme, ConceptualVariableScheme, RepresentedVariableScheme, NCubeScheme, InterviewerInstructionScheme, InstrumentScheme, CodeListScheme, ProcessingEventScheme, ProcessingInstructionScheme, Archive, InformationClassification } },

            { ConceptualComponent, new[] { ConceptScheme, UniverseScheme, ConceptualVariableScheme } },

            { OrganizationScheme, new[] { Organization, Individual, organizationGroup } },
            { Organization, Array.Empty<Guid>() },

            { GeographicLocationScheme, new[] { GeographicLocation } },
            { GeographicLocation, Array.Empty<Guid>() },

            { ConceptScheme, new[] { Concept, conceptGroup } },
            { Concept, Array.Empty<Guid>() },

            { UniverseScheme, new[] { Universe, UniverseGroup } },
            { Universe, new[] { Universe } },

            { InterviewerInstructionScheme, new[] { Instruction, instructionGroup } },
            { Instruction, Array.Empty<Guid>() },

            { ControlConstructScheme, new[] { ComputationItem, IfThenElse, Loop, QuestionConstruct, MeasurementConstruct, RepeatUntil, RepeatWhile, Sequence, StatementItem, controlConstructGroup } },
            { Sequence, new[] { ComputationItem, IfThenElse, Loop, QuestionConstruct, MeasurementConstruct, RepeatUntil, RepeatWhile, Sequence, StatementItem } },

            { instrument, Array.Empty<Guid>() },

            { QuestionScheme, new[] { QuestionItem, QuestionGrid, QuestionBlock, questionGroup } },
            { QuestionItem, Array.Empty<Guid>() },

            { MeasurementScheme, new[] { MeasurementItem, MeasurementGroup } },
            { MeasurementGroup, new[] { MeasurementItem, MeasurementGroup } },

            { CategoryScheme, new[] { Category, categoryGroup } },
            { Category, Array.Empty<Guid>() },

            { dataCollection, new[] { QuestionScheme, MeasurementScheme, ControlConstructScheme, InstrumentScheme, instrument, ProcessingEventScheme, ProcessingInstructionScheme } },

            { LogicalProduct, new[] { CategoryScheme, CodeListScheme, CodeList, VariableScheme, ManagedRepresentationScheme, RepresentedVariableScheme, NCubeScheme, DataRelationship } },
            { VariableScheme, new[] { Variable, VariableGroup } },
            { Variable, Array.Empty<Guid>() },
            { DataRelationship, new[] { Variable} },

            { LogicalRecord, Array.Empty<Guid>() },
            { RecordRelationship, Array.Empty<Guid>() },
            { PhysicalInstance, new[] { DataRelationship, VariableGroup, InformationClassification} },
            { PhysicalInstanceGroup, new[] { PhysicalInstance, PhysicalInstanceGroup } },
            { PhysicalDataProduct, new[] { RecordLayoutScheme, PhysicalStructureScheme } },
            { PhysicalStructureScheme, new[] { PhysicalStructure } },
            { RecordLayoutScheme, new[] { RecordLayout } },
            { RecordLayout, Array.Empty<Guid>() },
            { PhysicalStructure, Array.Empty<Guid>() },

            { QualityStatement, Array.Empty<Guid>() },
            { QualityStatementScheme, new[] {QualityStatement, qualityStatementGroup, QualityStandard} },
            { QualityStandard, System.Array.Empty<Guid>()},

            { ConceptualVariable, Array.Empty<Guid>() },
            { ConceptualVariableScheme, new[] { ConceptualVariable, conceptualVariableGroup } },
            { RepresentedVariable, Array.Empty<Guid>() },
            { RepresentedVariableScheme, new[] { RepresentedVariable, representedVariableGroup } },
            { NCube, new[] { universe, Variable } },
            { NCubeScheme, new[] { NCube, nCubeGroup } },

            { InstrumentScheme, new[] { instrument, instrumentGroup } },

            { CodeListScheme, new[] { CodeList, codeListGroup } },

            { QuestionGrid, new[] { Concept, Instruction } },
            { QuestionBlock, new[] { QuestionItem, QuestionGrid, Concept } },

            { organizationGroup, new[] { Organization, Individual,  organizationGroup } },
            { UniverseGroup, new[] { Universe, UniverseGroup } },
            { ConceptGroup, new[] { Concept, ConceptGroup } },
            { conceptualVariableGroup, new[] { ConceptualVariable, conceptualVariableGroup } },
            { instructionGroup, new[] { Instruction, instructionGroup } },
            { instrumentGroup, new[] { instrument, instrumentGroup } },
            { controlConstructGroup, new[] { ComputationItem, IfThenElse, Loop, QuestionConstruct, MeasurementConstruct, RepeatUntil, RepeatWhile, Sequence, StatementItem, controlConstructGroup } },
            { questionGroup, new[] { QuestionItem, QuestionGrid, QuestionBlock, questionGroup } },
            { categoryGroup, new[] { Category, categoryGroup } },
            { codeListGroup, new[] { CodeList, codeListGroup } },
            { VariableGroup, new[] { Variable, VariableGroup } },
            { nCubeGroup, new[] { NCube, nCubeGroup } },
            { representedVariableGroup, new[] { RepresentedVariable, representedVariableGroup } },
            { qualityStatementGroup, new[] { QualityStatement, qualityStatementGroup} },

            { ProcessingEvent, Array.Empty<Guid>() },
            { ProcessingEventScheme, new[] { ProcessingEvent, ProcessingEventGroup} },
            { ProcessingEventGroup, new[] { ProcessingEvent, ProcessingEventGroup} },
            { GeneralInstruction, Array.Empty<Guid>() },
            { GenerationInstruction, Array.Empty<Guid>() },
            { ProcessingInstructionScheme, new[] { GeneralInstruction, GenerationInstruction, ProcessingInstructionGroup} },
            { ProcessingInstructionGroup, new[] { GeneralInstruction, GenerationInstruction, ProcessingInstructionGroup} },

            { ManagedMissingValuesRepresentation, new[] { CodeList} },
            { ManagedDateTimeRepresentation, System.Array.Empty<Guid>() },
            { ManagedNumericRepresentation, System.Array.Empty<Guid>() },
            { ManagedScaleRepresentation, System.Array.Empty<Guid>() },
            { ManagedTextRepresentation, System.Array.Empty<Guid>() },
            { ManagedRepresentationGroup, new[] { ManagedMissingValuesRepresentation, ManagedRepresentationGroup, } },
            { ManagedRepresentationScheme, new[] { ManagedMissingValuesRepresentation, ManagedTextRepresentation, ManagedNumericRepresentation, ManagedDateTimeRepresentation, ManagedScaleRepresentation, ManagedRepresentationGroup } },

            { ClassificationFamily, new[] { ClassificationSeries}},
            { ClassificationLevel, new[] { Concept}},
            { UnitType, new Guid[] { Concept }},
            { UnitTypeScheme, new[] { UnitType, UnitTypeGroup }},
            { UnitTypeGroup, new[] { UnitType, UnitTypeGroup }},

            { OtherMaterial, new Guid[] {}},
            { OtherMaterialScheme, new[] { OtherMaterialGroup, OtherMaterial }},
            { OtherMaterialGroup, new[] { OtherMaterialGroup, OtherMaterial }},
            { InformationClassification, new[] { Organization, OtherMaterial}}
        };
        // After this return the dictionary is only read, through GetReferencedTypes.
        return map;
    });

    #endregion

    /// <summary>
    /// Gets the model type for an item type.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>The model type, or null if the item type is not supported.</returns>
    public static Type GetTypeForItemType(Guid itemType)
    {
        // The first read of typeMap.Value runs its factory, so the first call pays for building
        // the whole table. ContainsKey followed by the indexer hashes the Guid twice but returns
        // the one Type the dictionary holds; for example, ComputationItem gives ActionActivity.
        if (typeMap.Value.ContainsKey(itemType))
        {
            return typeMap.Value[itemType];
        }
        // An unknown Guid yields null rather than throwing, and the declared return type carries
        // no nullable mark, so callers must check for null themselves.
        return null;
    }

    /// <summary>
    /// Gets a value indicating whether an item type is supported.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>True if the item type is supported, otherwise false.</returns>
    public static bool SupportsItemType(Guid itemType)
    {
        // Reads the same typeMap as GetTypeForItemType, so this returns true exactly when that
        // method would return a non-null Type.
        if (typeMap.Value.ContainsKey(itemType)) return true;
        return false;
    }

    /// <summary>
    /// Answers per repository format. Ddi33 accepts any Guid, Ddi32 and Ddi31 consult typeMap32 and
    /// typeMap31, and any other format returns false. Because typeMap31 lies inside typeMap32, a
    /// type accepted for Ddi31 is also accepted for Ddi32. For example, MeasurementItem is rejected
    /// for Ddi31 and Ddi32 but accepted for Ddi33, and Individual is rejected only for Ddi31.
    /// </summary>
    public static bool SupportsItemType(Guid itemType, Guid repositoryFormat)
    {
        // This check comes first and returns before any table is read, so even a Guid that appears
        // in no map of this class counts as supported for this format.
        if (repositoryFormat == RepositoryFormats.Ddi33)
        {
            return true;
        }

        // Because of the else-if chain, a format equal to none of the three values reaches the
        // final false without any lookup.
        if (repositoryFormat == RepositoryFormats.Ddi32)
        {
            // A Ddi32 miss falls through to the final false instead of trying the larger typeMap.
            if (typeMap32.Value.ContainsKey(itemType)) return true;
        }
        else if (repositoryFormat == RepositoryFormats.Ddi31)
        {
            // typeMap31 also holds LogicalRecord, RecordRelationship and SubGroup, so these pass
            // here even though Ddi31ItemTypes leaves them out.
            if (typeMap31.Value.ContainsKey(itemType)) return true;
        }
        
        return false;
    }


    /// <summary>
    /// Parses a bare schema local name through schemaElementMap. Its keys are compared
    /// case-sensitively by the default string comparer, so "StudyUnit" hits and "studyunit" misses.
    /// Some names share one Guid: "CodeScheme" and "CodeList" both give CodeList, and
    /// "QualityScheme" and "QualityStatementScheme" both give QualityStatementScheme. A prefixed
    /// name from TryGetSchemaTypeForItemType, such as "l:CodeScheme", must have its prefix removed
    /// before it parses here.
    /// </summary>
    public static bool TryGetTypeForSchemaType(string schemaLocalName, out Guid itemType)
    {
        // A null name makes ContainsKey throw ArgumentNullException instead of returning false.
        if (schemaElementMap.Value.ContainsKey(schemaLocalName))
        {
            itemType = schemaElementMap.Value[schemaLocalName];
            // The Guid read here is one of the public type properties, so it can be passed
            // straight to the other lookups in this class.
            return true;
        }
        // Callers should branch on the returned bool rather than on this out value.
        itemType = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Reads itemToImageNameMap16. Several types share one name; for example, Loop and RepeatWhile
    /// both give "while.png". A hit can also carry an empty name, as for LogicalRecord and
    /// RecordRelationship, so callers should test the returned bool rather than the name.
    /// </summary>
    public static bool TryGetImageNameForItemType16(Guid itemType, out string imageName)
    {
        if (itemToImageNameMap16.Value.ContainsKey(itemType))
        {
            imageName = itemToImageNameMap16.Value[itemType];
            return true;
        }
        // A miss leaves the out name empty, the same as those empty hits, which is why the bool is
        // the only reliable signal.
        imageName = string.Empty;
        return false;
    }

    /// <summary>
    /// Reads itemToImageNameMap32 with the same hit and miss rules as the 16 method. For example,
    /// StudyUnit gives "study-32.png", while ControlConstructScheme gives "cc.png", the same name
    /// as in the 16 table.
    /// </summary>
    public static bool TryGetImageNameForItemType32(Guid itemType, out string imageName)
    {
        if (itemToImageNameMap32.Value.ContainsKey(itemType))
        {
            imageName = itemToImageNameMap32.Value[itemType];
            return true;
        }
        imageName = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns a prefixed element name, unlike TryGetTypeForSchemaType, which takes a bare local
    /// name. For example, DdiInstance gives "ddi:DDIInstance", whose local part "DDIInstance"
    /// parses back to DdiInstance. Archive, VariableStatistic and DataCollectionMethodology have no
    /// entry here, so this returns false for them although typeMap resolves them.
    /// </summary>
    public static bool TryGetSchemaTypeForItemType(Guid itemType, out string schemaType)
    {
        if (itemToSchemaElementMap.Value.ContainsKey(itemType))
        {
            schemaType = itemToSchemaElementMap.Value[itemType];
            return true;
        }
        schemaType = string.Empty;
        return false;
    }
    
    /// <summary>
    /// Attempts to get the DDI item type for a type on DdiObject.
    /// </summary>
    /// <param name="stringType">The name of an object type.</param>
    /// <param name="itemType">The corresponding item type identifier.</param>
    /// <returns>True if the specified type could be translated, otherwise false.</returns>
    public static bool TryGetDdiNameOfType(string stringType, out Guid itemType)
    {
        // There are two names for a methodology, depending on the version.
        if (stringType == "DataCollectionMethodology")
        {
            // The rewrite is needed because ddi32TypeOfObject stores "Methodology" for
            // DataCollectionMethodology, so without it "DataCollectionMethodology" would miss.
            // Passing "Methodology" directly also finds that Guid.
            stringType = "Methodology";
        }

        // The reverse table is built on first use from ddi32TypeOfObject, so a name hits here
        // exactly when some entry there has that value. "SubGroup" gives SubGroup, but
        // "QualityScheme", which TryGetDdiTypeOfObject33 can produce, is not a value there and
        // misses. A null name makes TryGetValue throw ArgumentNullException.
        if (ddi32TypeOfObjectReverse.Value.TryGetValue(stringType, out itemType))
        {
            return true;
        }
        // TryGetValue already leaves the default Guid in itemType on a miss, so callers should
        // rely on the bool.
        itemType = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Attempts to get the type string used in the DdiObject class.
    /// </summary>
    /// <param name="itemType">The item type identifier.</param>
    /// <param name="stringType">The type string corresponding to this item type, or an empty string if not supported.</param>
    /// <returns>True if the item type was matched, otherwise false.</returns>
    public static bool TryGetDdiTypeOfObject(Guid itemType, out string stringType)
    {
        // Reads the same ddi32TypeOfObject table as TryGetDdiTypeOfObject33 but without its two
        // special cases. Here SubGroup gives "SubGroup" and QualityStatementScheme gives
        // "QualityStatementScheme", while DataCollectionMethodology gives "Methodology" and
        // VariableStatistic gives "VariableStatistics".
        if (ddi32TypeOfObject.Value.ContainsKey(itemType))
        {
            stringType = ddi32TypeOfObject.Value[itemType];
            return true;
        }
        stringType = string.Empty;
        return false;
    }

    /// <summary>
    /// The two special cases must come before the table lookup, because both Guids also have
    /// entries in ddi32TypeOfObject that would return "QualityStatementScheme" and "SubGroup".
    /// Every other Guid gets the same result as TryGetDdiTypeOfObject.
    /// </summary>
    public static bool TryGetDdiTypeOfObject33(Guid itemType, out string stringType)
    {
        // In DDI 3.3, a QualityStatementScheme has the object type 'QualityScheme'.
        if (itemType == qualityStatementScheme)
        {
            // Returning here means the "QualityStatementScheme" string in ddi32TypeOfObject is
            // never produced by this method.
            stringType = "QualityScheme";
            return true;
        }

        // In older DDI classes, the instance SubGroup is of object type Group. The SubGroup type didn't exist.
        if (itemType == subGroup)
        {
            // TryGetDdiNameOfType reads "Group" as Group, so a SubGroup written through this
            // method parses back as Group.
            stringType = "Group";
            return true;
        }

        // From this point the method behaves exactly like TryGetDdiTypeOfObject, including an
        // empty out string on a miss.
        if (ddi32TypeOfObject.Value.ContainsKey(itemType))
        {
            stringType = ddi32TypeOfObject.Value[itemType];
            return true;
        }
        stringType = string.Empty;
        return false;
    }

    /// <summary>
    /// Gets the name to use in user interfaces for a given item type.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>Name to use for item types in user interfaces.</returns>
    public static string GetLabelForItemType(Guid itemType)
    {
        // Tests the Guid against each known type in turn and returns at the first match, so an
        // unknown Guid runs through every comparison before null comes back. The strings come from
        // DdiItemStrings properties, and some resource names differ from the Guid names. A new
        // type therefore needs its own test here as well as matching resources.
        if (itemType == StudyUnit) return DdiItemStrings.StudyUnit_Singular;
        if (itemType == ResourcePackage) return DdiItemStrings.ResourcePackage_Singular;
        if (itemType == Group) return DdiItemStrings.Group_Singular;
        if (itemType == SubGroup) return DdiItemStrings.SubGroup_Singular;
        if (itemType == ConceptualComponent) return DdiItemStrings.ConceptualComponent_Singular;

        if (itemType == OrganizationScheme) return DdiItemStrings.OrganizationScheme_Singular;
        if (itemType == Organization) return DdiItemStrings.Organization_Singular;
        if (itemType == Individual) return DdiItemStrings.Individual_Singular;
        if (itemType == GeographicLocation) return DdiItemStrings.GeographicLocation_Singular;
        if (itemType == GeographicLocationScheme) return DdiItemStrings.GeographicLocationScheme_Singular;

        if (itemType == ConceptScheme) return DdiItemStrings.ConceptScheme_Singular;
        if (itemType == Concept) return DdiItemStrings.Concept_Singular;
        if (itemType == UniverseScheme) return DdiItemStrings.UniverseScheme_Singular;
        if (itemType == Universe) return DdiItemStrings.Universe_Singular;

        if (itemType == InterviewerInstructionScheme) return DdiItemStrings.InterviewerInstructionScheme_Singular;
        // Instruction reads the InterviewerInstruction resource, matching the
        // InterviewerInstruction class it maps to in the class tables.
        if (itemType == Instruction) return DdiItemStrings.InterviewerInstruction_Singular;

        if (itemType == ControlConstructScheme) return DdiItemStrings.ControlConstructScheme_Singular;
        // ComputationItem, IfThenElse, QuestionConstruct, MeasurementConstruct, the repeat types,
        // Sequence and StatementItem read resources named after their activity classes. Loop reads
        // Loop_Singular.
        if (itemType == ComputationItem) return DdiItemStrings.ActionActivity_Singular;
        if (itemType == IfThenElse) return DdiItemStrings.CustomIfElseActivity_Singular;
        if (itemType == Loop) return DdiItemStrings.Loop_Singular;
        if (itemType == QuestionConstruct) return DdiItemStrings.QuestionActivity_Singular;
        if (itemType == MeasurementConstruct) return DdiItemStrings.MeasurementActivity_Singular;
        if (itemType == RepeatUntil) return DdiItemStrings.CustomUntilActivity_Singular;
        if (itemType == RepeatWhile) return DdiItemStrings.CustomWhileActivity_Singular;
        if (itemType == Sequence) return DdiItemStrings.CustomSequenceActivity_Singular;
        if (itemType == StatementItem) return DdiItemStrings.StatementActivity_Singular;

        if (itemType == QuestionScheme) return DdiItemStrings.QuestionScheme_Singular;
        if (itemType == QuestionItem) return DdiItemStrings.Question_Singular;

        if (itemType == CategoryScheme) return DdiItemStrings.CategoryScheme_Singular;
        if (itemType == Category) return DdiItemStrings.Category_Singular;
        if (itemType == CodeList) return DdiItemStrings.CodeList_Singular;

        if (itemType == Instrument) return DdiItemStrings.Instrument_Singular;
        if (itemType == DataCollection) return DdiItemStrings.DataCollection_Singular;

        if (itemType == LogicalProduct) return DdiItemStrings.LogicalProduct_Singular;
        if (itemType == VariableScheme) return DdiItemStrings.VariableScheme_Singular;
        if (itemType == Variable) return DdiItemStrings.Variable_Singular;

        if (itemType == DataRelationship) return DdiItemStrings.DataRelationship_Singular;

        if (itemType == LogicalRecord) return DdiItemStrings.LogicalRecord_Singular;
        if (itemType == RecordRelationship) return DdiItemStrings.RecordRelationship_Singular;
        if (itemType == PhysicalInstance) return DdiItemStrings.PhysicalInstance_Singular;
        if (itemType == PhysicalInstanceGroup) return DdiItemStrings.PhysicalInstanceGroup_Singular;
        // PhysicalDataProduct reads PhysicalProduct_Singular, matching the PhysicalProduct class
        // it maps to.
        if (itemType == PhysicalDataProduct) return DdiItemStrings.PhysicalProduct_Singular;
        if (itemType == PhysicalStructureScheme) return DdiItemStrings.PhysicalStructureScheme_Singular;
        if (itemType == RecordLayoutScheme) return DdiItemStrings.RecordLayoutScheme_Singular;
        if (itemType == RecordLayout) return DdiItemStrings.RecordLayout_Singular;
        if (itemType == PhysicalStructure) return DdiItemStrings.PhysicalStructure_Singular;
        if (itemType == DdiInstance) return DdiItemStrings.DdiInstance_Singular;

        if (itemType == QualityStatement) return DdiItemStrings.QualityStatement_Singular;
        if (itemType == QualityStatementScheme) return DdiItemStrings.QualityStatementScheme_Singular;
        if (itemType == QualityStandard) return DdiItemStrings.QualityStandard_Singular;

        if (itemType == ConceptualVariable) return DdiItemStrings.ConceptualVariable_Singular;
        if (itemType == ConceptualVariableScheme) return DdiItemStrings.ConceptualVariableScheme_Singular;
        if (itemType == RepresentedVariable) return DdiItemStrings.RepresentedVariable_Singular;
        if (itemType == RepresentedVariableScheme) return DdiItemStrings.RepresentedVariableScheme_Singular;
        if (itemType == NCube) return DdiItemStrings.NCube_Singular;
        if (itemType == NCubeScheme) return DdiItemStrings.NCubeScheme_Singular;

        if (itemType == InstrumentScheme) return DdiItemStrings.InstrumentScheme_Singular;

        if (itemType == CodeListScheme) return DdiItemStrings.CodeListScheme_Singular;

        if (itemType == QuestionGrid) return DdiItemStrings.QuestionGrid_Singular;
        if (itemType == QuestionBlock) return DdiItemStrings.QuestionBlock_Singular;
        // The measurement item reads Measurement_Single, the one singular resource here without
        // the _Singular suffix.
        if (itemType == MeasurementItem) return DdiItemStrings.Measurement_Single;
        if (itemType == MeasurementGroup) return DdiItemStrings.MeasurementGroup_Singular;
        if (itemType == MeasurementScheme) return DdiItemStrings.MeasurementScheme_Singular;

        if (itemType == OrganizationGroup) return DdiItemStrings.OrganizationGroup_Singular;
        if (itemType == UniverseGroup) return DdiItemStrings.UniverseGroup_Singular;
        if (itemType == ConceptGroup) return DdiItemStrings.ConceptGroup_Singular;
        if (itemType == ConceptualVariableGroup) return DdiItemStrings.ConceptualVariableGroup_Singular;
        if (itemType == InstructionGroup) return DdiItemStrings.InstructionGroup_Singular;
        if (itemType == InstrumentGroup) return DdiItemStrings.InstrumentGroup_Singular;
        if (itemType == ControlConstructGroup) return DdiItemStrings.ControlConstructGroup_Singular;
        if (itemType == QuestionGroup) return DdiItemStrings.QuestionGroup_Singular;
        if (itemType == CategoryGroup) return DdiItemStrings.CategoryGroup_Singular;
        if (itemType == CodeListGroup) return DdiItemStrings.CodeListGroup_Singular;
        if (itemType == VariableGroup) return DdiItemStrings.VariableGroup_Singular;
        if (itemType == NCubeGroup) return DdiItemStrings.NCubeGroup_Singular;
        if (itemType == RepresentedVariableGroup) return DdiItemStrings.RepresentedVariableGroup_Singular;
        if (itemType == QualityStatementGroup) return DdiItemStrings.QualityStatementGroup_Singular;

        if (itemType == ProcessingEvent) return DdiItemStrings.ProcessingEvent_Singular;
        if (itemType == ProcessingEventScheme) return DdiItemStrings.ProcessingEventScheme_Singular;
        if (itemType == ProcessingEventGroup) return DdiItemStrings.ProcessingEventGroup_Singular;
        // The processing-instruction items read the GeneralInstructionCoding and
        // GenerationInstructionCoding resources, matching their model classes.
        if (itemType == GeneralInstruction) return DdiItemStrings.GeneralInstructionCoding_Singular;
        if (itemType == GenerationInstruction) return DdiItemStrings.GenerationInstructionCoding_Singular;
        if (itemType == ProcessingInstructionScheme) return DdiItemStrings.ProcessingInstructionScheme_Singular;
        if (itemType == ProcessingInstructionGroup) return DdiItemStrings.ProcessingInstructionGroup_Singular;

        if (itemType == Archive) return DdiItemStrings.Archive_Singular;

        if (itemType == VariableStatistic) return DdiItemStrings.VariableStatistic_Singular;

        // DataCollectionMethodology reads its own resource even though its schema and object-type
        // name is "Methodology".
        if (itemType == DataCollectionMethodology) return DdiItemStrings.DataCollectionMethodology_Singular;

        // Managed representations
        if (itemType == ManagedMissingValuesRepresentation) return DdiItemStrings.ManagedMissingValuesRepresentation_Singular;
        if (itemType == ManagedDateTimeRepresentation) return DdiItemStrings.ManagedDateTimeRepresentation_Singular;
        if (itemType == ManagedNumericRepresentation) return DdiItemStrings.ManagedNumericRepresentation_Singular;
        if (itemType == ManagedScaleRepresentation) return DdiItemStrings.ManagedScaleRepresentation_Singular;
        if (itemType == ManagedTextRepresentation) return DdiItemStrings.ManagedTextRepresentation_Singular;
        if (itemType == ManagedRepresentationGroup) return DdiItemStrings.ManagedRepresentationGroup_Singular;
        if (itemType == ManagedRepresentationScheme) return DdiItemStrings.ManagedRepresentationScheme_Singular;

        // Classification and Coding
        if (itemType == ClassificationCorrespondenceTable) return DdiItemStrings.ClassificationCorrespondenceTable_Singular;
        if (itemType == ClassificationFamily) return DdiItemStrings.ClassificationFamily_Singular;
        if (itemType == ClassificationIndex) return DdiItemStrings.ClassificationIndex_Singular;
        if (itemType == ClassificationItem) return DdiItemStrings.ClassificationItem_Singular;
        if (itemType == ClassificationLevel) return DdiItemStrings.ClassificationLevel_Singular;
        if (itemType == ClassificationSeries) return DdiItemStrings.ClassificationSeries_Singular;
        if (itemType == StatisticalClassification) return DdiItemStrings.StatisticalClassification_Singular;

        // Unit Type
        if (itemType == UnitType) return DdiItemStrings.UnitType_Singular;
        if (itemType == UnitTypeScheme) return DdiItemStrings.UnitTypeScheme_Singular;
        if (itemType == UnitTypeGroup) return DdiItemStrings.UnitTypeGroup_Singular;

        // Other Material
        if (itemType == OtherMaterial) return DdiItemStrings.OtherMaterial_Singular;
        if (itemType == OtherMaterialGroup) return DdiItemStrings.OtherMaterialGroup_Singular;
        if (itemType == OtherMaterialScheme) return DdiItemStrings.OtherMaterialScheme_Singular;

        // Information Classification
        if (itemType == InformationClassification) return DdiItemStrings.InformationClassification_Singular;

        if (itemType == WeightingMethodology) return DdiItemStrings.WeightingMethodology_Singular;

        // A Guid not tested above yields null, including any type added only to the maps, so
        // callers that show the label must handle null.
        return null;
    }

    /// <summary>
    /// Gets the plural name to use in user interfaces for a given item type.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>Plural name to use for item types in user interfaces.</returns>
    public static string GetPluralLabelForItemType(Guid itemType)
    {
        // Mirrors GetLabelForItemType test for test but reads the _Plural resources, so the two
        // chains have to be extended together. The measurement item reads Measurement_Plural here,
        // against Measurement_Single in the singular chain.
        if (itemType == StudyUnit) return DdiItemStrings.StudyUnit_Plural;
        if (itemType == ResourcePackage) return DdiItemStrings.ResourcePackage_Plural;
        if (itemType == Group) return DdiItemStrings.Group_Plural;
        if (itemType == SubGroup) return DdiItemStrings.SubGroup_Plural;
        if (itemType == ConceptualComponent) return DdiItemStrings.ConceptualComponent_Plural;

        if (itemType == OrganizationScheme) return DdiItemStrings.OrganizationScheme_Plural;
        if (itemType == Organization) return DdiItemStrings.Organization_Plural;
        if (itemType == Individual) return DdiItemStrings.Individual_Plural;
        if (itemType == GeographicLocation) return DdiItemStrings.GeographicLocation_Plural;
        if (itemType == GeographicLocationScheme) return DdiItemStrings.GeographicLocationScheme_Plural;

        if (itemType == ConceptScheme) return DdiItemStrings.ConceptScheme_Plural;
        if (itemType == Concept) return DdiItemStrings.Concept_Plural;
        if (itemType == UniverseScheme) return DdiItemStrings.UniverseScheme_Plural;
        if (itemType == Universe) return DdiItemStrings.Universe_Plural;

        if (itemType == InterviewerInstructionScheme) return DdiItemStrings.InterviewerInstructionScheme_Plural;
        if (itemType == Instruction) return DdiItemStrings.InterviewerInstruction_Plural;

        if (itemType == ControlConstructScheme) return DdiItemStrings.ControlConstructScheme_Plural;
        // As in the singular chain, the construct types read plural resources named after their
        // activity classes, and Loop reads Loop_Plural.
        if (itemType == ComputationItem) return DdiItemStrings.ActionActivity_Plural;
        if (itemType == IfThenElse) return DdiItemStrings.CustomIfElseActivity_Plural;
        if (itemType == Loop) return DdiItemStrings.Loop_Plural;
        if (itemType == QuestionConstruct) return DdiItemStrings.QuestionActivity_Plural;
        if (itemType == MeasurementConstruct) return DdiItemStrings.MeasurementActivity_Plural;
        if (itemType == RepeatUntil) return DdiItemStrings.CustomUntilActivity_Plural;
        if (itemType == RepeatWhile) return DdiItemStrings.CustomWhileActivity_Plural;
        if (itemType == Sequence) return DdiItemStrings.CustomSequenceActivity_Plural;
        if (itemType == StatementItem) return DdiItemStrings.StatementActivity_Plural;

        if (itemType == QuestionScheme) return DdiItemStrings.QuestionScheme_Plural;
        if (itemType == QuestionItem) return DdiItemStrings.Question_Plural;

        if (itemType == CategoryScheme) return DdiItemStrings.CategoryScheme_Plural;
        if (itemType == Category) return DdiItemStrings.Category_Plural;
        if (itemType == CodeList) return DdiItemStrings.CodeList_Plural;

        if (itemType == Instrument) return DdiItemStrings.Instrument_Plural;
        if (itemType == DataCollection) return DdiItemStrings.DataCollection_Plural;

        if (itemType == LogicalProduct) return DdiItemStrings.LogicalProduct_Plural;
        if (itemType == VariableScheme) return DdiItemStrings.VariableScheme_Plural;
        if (itemType == Variable) return DdiItemStrings.Variable_Plural;

        if (itemType == DataRelationship) return DdiItemStrings.DataRelationship_Plural;

        if (itemType == LogicalRecord) return DdiItemStrings.LogicalRecord_Plural;
        if (itemType == RecordRelationship) return DdiItemStrings.RecordRelationship_Plural;
        if (itemType == PhysicalInstance) return DdiItemStrings.PhysicalInstance_Plural;
        if (itemType == PhysicalInstanceGroup) return DdiItemStrings.PhysicalInstanceGroup_Plural;
        if (itemType == PhysicalDataProduct) return DdiItemStrings.PhysicalProduct_Plural;
        if (itemType == PhysicalStructureScheme) return DdiItemStrings.PhysicalStructureScheme_Plural;
        if (itemType == RecordLayoutScheme) return DdiItemStrings.RecordLayoutScheme_Plural;
        if (itemType == RecordLayout) return DdiItemStrings.RecordLayout_Plural;
        if (itemType == PhysicalStructure) return DdiItemStrings.PhysicalStructure_Plural;
        if (itemType == DdiInstance) return DdiItemStrings.DdiInstance_Plural;

        if (itemType == QualityStatement) return DdiItemStrings.QualityStatement_Plural;
        if (itemType == QualityStatementScheme) return DdiItemStrings.QualityStatementScheme_Plural;
        if (itemType == QualityStandard) return DdiItemStrings.QualityStandard_Plural;

        if (itemType == ConceptualVariable) return DdiItemStrings.ConceptualVariable_Plural;
        if (itemType == ConceptualVariableScheme) return DdiItemStrings.ConceptualVariableScheme_Plural;
        if (itemType == RepresentedVariable) return DdiItemStrings.RepresentedVariable_Plural;
        if (itemType == RepresentedVariableScheme) return DdiItemStrings.RepresentedVariableScheme_Plural;
        if (itemType == NCube) return DdiItemStrings.NCube_Plural;
        if (itemType == NCubeScheme) return DdiItemStrings.NCubeScheme_Plural;

        if (itemType == InstrumentScheme) return DdiItemStrings.InstrumentScheme_Plural;

        if (itemType == CodeListScheme) return DdiItemStrings.CodeListScheme_Plural;

        if (itemType == QuestionGrid) return DdiItemStrings.QuestionGrid_Plural;
        if (itemType == QuestionBlock) return DdiItemStrings.QuestionBlock_Plural;
        if (itemType == MeasurementItem) return DdiItemStrings.Measurement_Plural;
        if (itemType == MeasurementGroup) return DdiItemStrings.MeasurementGroup_Plural;
        if (itemType == MeasurementScheme) return DdiItemStrings.MeasurementScheme_Plural;

        if (itemType == OrganizationGroup) return DdiItemStrings.OrganizationGroup_Plural;
        if (itemType == UniverseGroup) return DdiItemStrings.UniverseGroup_Plural;
        if (itemType == ConceptGroup) return DdiItemStrings.ConceptGroup_Plural;
        if (itemType == ConceptualVariableGroup) return DdiItemStrings.ConceptualVariableGroup_Plural;
        if (itemType == InstructionGroup) return DdiItemStrings.InstructionGroup_Plural;
        if (itemType == InstrumentGroup) return DdiItemStrings.InstrumentGroup_Plural;
        if (itemType == ControlConstructGroup) return DdiItemStrings.ControlConstructGroup_Plural;
        if (itemType == QuestionGroup) return DdiItemStrings.QuestionGroup_Plural;
        if (itemType == CategoryGroup) return DdiItemStrings.CategoryGroup_Plural;
        if (itemType == CodeListGroup) return DdiItemStrings.CodeListGroup_Plural;
        if (itemType == VariableGroup) return DdiItemStrings.VariableGroup_Plural;
        if (itemType == NCubeGroup) return DdiItemStrings.NCubeGroup_Plural;
        if (itemType == RepresentedVariableGroup) return DdiItemStrings.RepresentedVariableGroup_Plural;
        if (itemType == QualityStatementGroup) return DdiItemStrings.QualityStatementGroup_Plural;

        if (itemType == ProcessingEvent) return DdiItemStrings.ProcessingEvent_Plural;
        if (itemType == ProcessingEventScheme) return DdiItemStrings.ProcessingEventScheme_Plural;
        if (itemType == ProcessingEventGroup) return DdiItemStrings.ProcessingEventGroup_Plural;
        if (itemType == GeneralInstruction) return DdiItemStrings.GeneralInstructionCoding_Plural;
        if (itemType == GenerationInstruction) return DdiItemStrings.GenerationInstructionCoding_Plural;
        if (itemType == ProcessingInstructionScheme) return DdiItemStrings.ProcessingInstructionScheme_Plural;
        if (itemType == ProcessingInstructionGroup) return DdiItemStrings.ProcessingInstructionGroup_Plural;

        if (itemType == Archive) return DdiItemStrings.Archive_Plural;

        if (itemType == VariableStatistic) return DdiItemStrings.VariableStatistic_Plural;

        if (itemType == DataCollectionMethodology) return DdiItemStrings.DataCollectionMethodology_Plural;

        // Managed representations
        if (itemType == ManagedMissingValuesRepresentation) return DdiItemStrings.ManagedMissingValuesRepresentation_Plural;
        if (itemType == ManagedDateTimeRepresentation) return DdiItemStrings.ManagedDateTimeRepresentation_Plural;
        if (itemType == ManagedNumericRepresentation) return DdiItemStrings.ManagedNumericRepresentation_Plural;
        if (itemType == ManagedScaleRepresentation) return DdiItemStrings.ManagedScaleRepresentation_Plural;
        if (itemType == ManagedTextRepresentation) return DdiItemStrings.ManagedTextRepresentation_Plural;
        if (itemType == ManagedRepresentationGroup) return DdiItemStrings.ManagedRepresentationGroup_Plural;
        if (itemType == ManagedRepresentationScheme) return DdiItemStrings.ManagedRepresentationScheme_Plural;

        // Classification and Coding
        if (itemType == ClassificationCorrespondenceTable) return DdiItemStrings.ClassificationCorrespondenceTable_Plural;
        if (itemType == ClassificationFamily) return DdiItemStrings.ClassificationFamily_Plural;
        if (itemType == ClassificationIndex) return DdiItemStrings.ClassificationIndex_Plural;
        if (itemType == ClassificationItem) return DdiItemStrings.ClassificationItem_Plural;
        if (itemType == ClassificationLevel) return DdiItemStrings.ClassificationLevel_Plural;
        if (itemType == ClassificationSeries) return DdiItemStrings.ClassificationSeries_Plural;
        if (itemType == StatisticalClassification) return DdiItemStrings.StatisticalClassification_Plural;

        // Unit Type
        if (itemType == UnitType) return DdiItemStrings.UnitType_Plural;
        if (itemType == UnitTypeScheme) return DdiItemStrings.UnitTypeScheme_Plural;
        if (itemType == UnitTypeGroup) return DdiItemStrings.UnitTypeGroup_Plural;

        // Other Material
        if (itemType == OtherMaterial) return DdiItemStrings.OtherMaterial_Plural;
        if (itemType == OtherMaterialGroup) return DdiItemStrings.OtherMaterialGroup_Plural;
        if (itemType == OtherMaterialScheme) return DdiItemStrings.OtherMaterialScheme_Plural;

        // InformationClassification
        if (itemType == InformationClassification) return DdiItemStrings.InformationClassification_Plural;

        if (itemType == WeightingMethodology) return DdiItemStrings.WeightingMethodology_Plural;


        // Unknown Guids give null here too.
        return null;
    }


    /// <summary>
    /// Gets the English plural name to use in user interfaces for a given item type.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>English plural name to use for item types in user interfaces.</returns>
    public static string GetEnglishPluralLabelForItemType(Guid itemType)
    {
        // GetCultureInfo returns a cached read-only CultureInfo, so fetching it on each call does
        // not build a new culture object. Passing it to ResourceManager.GetString selects the
        // en-US resources, with the usual fallback through parent cultures to the neutral
        // resources, instead of the current UI culture.
        CultureInfo defaultCulture = CultureInfo.GetCultureInfo("en-US");

        // Each branch names its resource with a string literal rather than a property, so a
        // misspelled key still compiles and GetString returns null at runtime. The literals must
        // equal the property names read by GetPluralLabelForItemType, for example
        // "ActionActivity_Plural" for ComputationItem.
        if (itemType == StudyUnit) return DdiItemStrings.ResourceManager.GetString("StudyUnit_Plural", defaultCulture);
        if (itemType == ResourcePackage) return DdiItemStrings.ResourceManager.GetString("ResourcePackage_Plural", defaultCulture);
        if (itemType == Group) return DdiItemStrings.ResourceManager.GetString("Group_Plural", defaultCulture);
        if (itemType == SubGroup) return DdiItemStrings.ResourceManager.GetString("SubGroup_Plural", defaultCulture);
        if (itemType == ConceptualComponent) return DdiItemStrings.ResourceManager.GetString("ConceptualComponent_Plural", defaultCulture);

        if (itemType == OrganizationScheme) return DdiItemStrings.ResourceManager.GetString("OrganizationScheme_Plural", defaultCulture);
        if (itemType == Organization) return DdiItemStrings.ResourceManager.GetString("Organization_Plural", defaultCulture);
        if (itemType == Individual) return DdiItemStrings.ResourceManager.GetString("Individual_Plural", defaultCulture);
        if (itemType == GeographicLocation) return DdiItemStrings.ResourceManager.GetString("GeographicLocation_Plural", defaultCulture);
        if (itemType == GeographicLocationScheme) return DdiItemStrings.ResourceManager.GetString("GeographicLocationScheme_Plural", defaultCulture);

        if (itemType == ConceptScheme) return DdiItemStrings.ResourceManager.GetString("ConceptScheme_Plural", defaultCulture);
        if (itemType == Concept) return DdiItemStrings.ResourceManager.GetString("Concept_Plural", defaultCulture);
        if (itemType == UniverseScheme) return DdiItemStrings.ResourceManager.GetString("UniverseScheme_Plural", defaultCulture);
        if (itemType == Universe) return DdiItemStrings.ResourceManager.GetString("Universe_Plural", defaultCulture);

        if (itemType == InterviewerInstructionScheme) return DdiItemStrings.ResourceManager.GetString("InterviewerInstructionScheme_Plural", defaultCulture);
        if (itemType == Instruction) return DdiItemStrings.ResourceManager.GetString("InterviewerInstruction_Plural", defaultCulture);

        if (itemType == ControlConstructScheme) return DdiItemStrings.ResourceManager.GetString("ControlConstructScheme_Plural", defaultCulture);
        // The keys for the construct types are the activity resource names, the same ones the
        // localized plural chain reads through properties.
        if (itemType == ComputationItem) return DdiItemStrings.ResourceManager.GetString("ActionActivity_Plural", defaultCulture);
        if (itemType == IfThenElse) return DdiItemStrings.ResourceManager.GetString("CustomIfElseActivity_Plural", defaultCulture);
        if (itemType == Loop) return DdiItemStrings.ResourceManager.GetString("Loop_Plural", defaultCulture);
        if (itemType == QuestionConstruct) return DdiItemStrings.ResourceManager.GetString("QuestionActivity_Plural", defaultCulture);
        if (itemType == MeasurementConstruct) return DdiItemStrings.ResourceManager.GetString("MeasurementActivity_Plural", defaultCulture);
        if (itemType == RepeatUntil) return DdiItemStrings.ResourceManager.GetString("CustomUntilActivity_Plural", defaultCulture);
        if (itemType == RepeatWhile) return DdiItemStrings.ResourceManager.GetString("CustomWhileActivity_Plural", defaultCulture);
        if (itemType == Sequence) return DdiItemStrings.ResourceManager.GetString("CustomSequenceActivity_Plural", defaultCulture);
        if (itemType == StatementItem) return DdiItemStrings.ResourceManager.GetString("StatementActivity_Plural", defaultCulture);

        if (itemType == QuestionScheme) return DdiItemStrings.ResourceManager.GetString("QuestionScheme_Plural", defaultCulture);
        if (itemType == QuestionItem) return DdiItemStrings.ResourceManager.GetString("Question_Plural", defaultCulture);

        if (itemType == CategoryScheme) return DdiItemStrings.ResourceManager.GetString("CategoryScheme_Plural", defaultCulture);
        if (itemType == Category) return DdiItemStrings.ResourceManager.GetString("Category_Plural", defaultCulture);
        if (itemType == CodeList) return DdiItemStrings.ResourceManager.GetString("CodeList_Plural", defaultCulture);

        if (itemType == Instrument) return DdiItemStrings.ResourceManager.GetString("Instrument_Plural", defaultCulture);
        if (itemType == DataCollection) return DdiItemStrings.ResourceManager.GetString("DataCollection_Plural", defaultCulture);

        if (itemType == LogicalProduct) return DdiItemStrings.ResourceManager.GetString("LogicalProduct_Plural", defaultCulture);
        if (itemType == VariableScheme) return DdiItemStrings.ResourceManager.GetString("VariableScheme_Plural", defaultCulture);
        if (itemType == Variable) return DdiItemStrings.ResourceManager.GetString("Variable_Plural", defaultCulture);

        if (itemType == DataRelationship) return DdiItemStrings.ResourceManager.GetString("DataRelationship_Plural", defaultCulture);

        if (itemType == LogicalRecord) return DdiItemStrings.ResourceManager.GetString("LogicalRecord_Plural", defaultCulture);
        if (itemType == RecordRelationship) return DdiItemStrings.ResourceManager.GetString("RecordRelationship_Plural", defaultCulture);
        if (itemType == PhysicalInstance) return DdiItemStrings.ResourceManager.GetString("PhysicalInstance_Plural", defaultCulture);
        if (itemType == PhysicalInstanceGroup) return DdiItemStrings.ResourceManager.GetString("PhysicalInstanceGroup_Plural", defaultCulture);
        // The key is "PhysicalProduct_Plural", matching the property the localized chain reads for
        // PhysicalDataProduct.
        if (itemType == PhysicalDataProduct) return DdiItemStrings.ResourceManager.GetString("PhysicalProduct_Plural", defaultCulture);
        if (itemType == PhysicalStructureScheme) return DdiItemStrings.ResourceManager.GetString("PhysicalStructureScheme_Plural", defaultCulture);
        if (itemType == RecordLayoutScheme) return DdiItemStrings.ResourceManager.GetString("RecordLayoutScheme_Plural", defaultCulture);
        if (itemType == RecordLayout) return DdiItemStrings.ResourceManager.GetString("RecordLayout_Plural", defaultCulture);
        if (itemType == PhysicalStructure) return DdiItemStrings.ResourceManager.GetString("PhysicalStructure_Plural", defaultCulture);
        if (itemType == DdiInstance) return DdiItemStrings.ResourceManager.GetString("DdiInstance_Plural", defaultCulture);

        if (itemType == QualityStatement) return DdiItemStrings.ResourceManager.GetString("QualityStatement_Plural", defaultCulture);
        if (itemType == QualityStatementScheme) return DdiItemStrings.ResourceManager.GetString("QualityStatementScheme_Plural", defaultCulture);
        if (itemType == QualityStandard) return DdiItemStrings.ResourceManager.GetString("QualityStandard_Plural", defaultCulture);

        if (itemType == ConceptualVariable) return DdiItemStrings.ResourceManager.GetString("ConceptualVariable_Plural", defaultCulture);
        if (itemType == ConceptualVariableScheme) return DdiItemStrings.ResourceManager.GetString("ConceptualVariableScheme_Plural", defaultCulture);
        if (itemType == RepresentedVariable) return DdiItemStrings.ResourceManager.GetString("RepresentedVariable_Plural", defaultCulture);
        if (itemType == RepresentedVariableScheme) return DdiItemStrings.ResourceManager.GetString("RepresentedVariableScheme_Plural", defaultCulture);
        if (itemType == NCube) return DdiItemStrings.ResourceManager.GetString("NCube_Plural", defaultCulture);
        if (itemType == NCubeScheme) return DdiItemStrings.ResourceManager.GetString("NCubeScheme_Plural", defaultCulture);

        if (itemType == InstrumentScheme) return DdiItemStrings.ResourceManager.GetString("InstrumentScheme_Plural", defaultCulture);

        if (itemType == CodeListScheme) return DdiItemStrings.ResourceManager.GetString("CodeListScheme_Plural", defaultCulture);

        if (itemType == QuestionGrid) return DdiItemStrings.ResourceManager.GetString("QuestionGrid_Plural", defaultCulture);
        if (itemType == QuestionBlock) return DdiItemStrings.ResourceManager.GetString("QuestionBlock_Plural", defaultCulture);
        // The measurement item uses "Measurement_Plural", the key behind the property the
        // localized chain reads.
        if (itemType == MeasurementItem) return DdiItemStrings.ResourceManager.GetString("Measurement_Plural", defaultCulture);
        if (itemType == MeasurementGroup) return DdiItemStrings.ResourceManager.GetString("MeasurementGroup_Plural", defaultCulture);
        if (itemType == MeasurementScheme) return DdiItemStrings.ResourceManager.GetString("MeasurementScheme_Plural", defaultCulture);

        if (itemType == OrganizationGroup) return DdiItemStrings.ResourceManager.GetString("OrganizationGroup_Plural", defaultCulture);
        if (itemType == UniverseGroup) return DdiItemStrings.ResourceManager.GetString("UniverseGroup_Plural", defaultCulture);
        if (itemType == ConceptGroup) return DdiItemStrings.ResourceManager.GetString("ConceptGroup_Plural", defaultCulture);
        if (itemType == ConceptualVariableGroup) return DdiItemStrings.ResourceManager.GetString("ConceptualVariableGroup_Plural", defaultCulture);
        if (itemType == InstructionGroup) return DdiItemStrings.ResourceManager.GetString("InstructionGroup_Plural", defaultCulture);
        if (itemType == InstrumentGroup) return DdiItemStrings.ResourceManager.GetString("InstrumentGroup_Plural", defaultCulture);
        if (itemType == ControlConstructGroup) return DdiItemStrings.ResourceManager.GetString("ControlConstructGroup_Plural", defaultCulture);
        if (itemType == QuestionGroup) return DdiItemStrings.ResourceManager.GetString("QuestionGroup_Plural", defaultCulture);
        if (itemType == CategoryGroup) return DdiItemStrings.ResourceManager.GetString("CategoryGroup_Plural", defaultCulture);
        if (itemType == CodeListGroup) return DdiItemStrings.ResourceManager.GetString("CodeListGroup_Plural", defaultCulture);
        if (itemType == VariableGroup) return DdiItemStrings.ResourceManager.GetString("VariableGroup_Plural", defaultCulture);
        if (itemType == NCubeGroup) return DdiItemStrings.ResourceManager.GetString("NCubeGroup_Plural", defaultCulture);
        if (itemType == RepresentedVariableGroup) return DdiItemStrings.ResourceManager.GetString("RepresentedVariableGroup_Plural", defaultCulture);
        if (itemType == QualityStatementGroup) return DdiItemStrings.ResourceManager.GetString("QualityStatementGroup_Plural", defaultCulture);

        if (itemType == ProcessingEvent) return DdiItemStrings.ResourceManager.GetString("ProcessingEvent_Plural", defaultCulture);
        if (itemType == ProcessingEventScheme) return DdiItemStrings.ResourceManager.GetString("ProcessingEventScheme_Plural", defaultCulture);
        if (itemType == ProcessingEventGroup) return DdiItemStrings.ResourceManager.GetString("ProcessingEventGroup_Plural", defaultCulture);
        if (itemType == GeneralInstruction) return DdiItemStrings.ResourceManager.GetString("GeneralInstructionCoding_Plural", defaultCulture);
        if (itemType == GenerationInstruction) return DdiItemStrings.ResourceManager.GetString("GenerationInstructionCoding_Plural", defaultCulture);
        if (itemType == ProcessingInstructionScheme) return DdiItemStrings.ResourceManager.GetString("ProcessingInstructionScheme_Plural", defaultCulture);
        if (itemType == ProcessingInstructionGroup) return DdiItemStrings.ResourceManager.GetString("ProcessingInstructionGroup_Plural", defaultCulture);

        if (itemType == Archive) return DdiItemStrings.ResourceManager.GetString("Archive_Plural", defaultCulture);

        if (itemType == VariableStatistic) return DdiItemStrings.ResourceManager.GetString("VariableStatistic_Plural", defaultCulture);

        if (itemType == DataCollectionMethodology) return DdiItemStrings.ResourceManager.GetString("DataCollectionMethodology_Plural", defaultCulture);

        // Managed representations
        if (itemType == ManagedMissingValuesRepresentation) return DdiItemStrings.ResourceManager.GetString("ManagedMissingValuesRepresentation_Plural", defaultCulture);
        if (itemType == ManagedDateTimeRepresentation) return DdiItemStrings.ResourceManager.GetString("ManagedDateTimeRepresentation_Plural", defaultCulture);
        if (itemType == ManagedNumericRepresentation) return DdiItemStrings.ResourceManager.GetString("ManagedNumericRepresentation_Plural", defaultCulture);
        if (itemType == ManagedScaleRepresentation) return DdiItemStrings.ResourceManager.GetString("ManagedScaleRepresentation_Plural", defaultCulture);
        if (itemType == ManagedTextRepresentation) return DdiItemStrings.ResourceManager.GetString("ManagedTextRepresentation_Plural", defaultCulture);
        if (itemType == ManagedRepresentationGroup) return DdiItemStrings.ResourceManager.GetString("ManagedRepresentationGroup_Plural", defaultCulture);
        if (itemType == ManagedRepresentationScheme) return DdiItemStrings.ResourceManager.GetString("ManagedRepresentationScheme_Plural", defaultCulture);

        // Classification and Coding
        if (itemType == ClassificationCorrespondenceTable) return DdiItemStrings.ResourceManager.GetString("ClassificationCorrespondenceTable_Plural", defaultCulture);
        if (itemType == ClassificationFamily) return DdiItemStrings.ResourceManager.GetString("ClassificationFamily_Plural", defaultCulture);
        if (itemType == ClassificationIndex) return DdiItemStrings.ResourceManager.GetString("ClassificationIndex_Plural", defaultCulture);
        if (itemType == ClassificationItem) return DdiItemStrings.ResourceManager.GetString("ClassificationItem_Plural", defaultCulture);
        if (itemType == ClassificationLevel) return DdiItemStrings.ResourceManager.GetString("ClassificationLevel_Plural", defaultCulture);
        if (itemType == ClassificationSeries) return DdiItemStrings.ResourceManager.GetString("ClassificationSeries_Plural", defaultCulture);
        if (itemType == StatisticalClassification) return DdiItemStrings.ResourceManager.GetString("StatisticalClassification_Plural", defaultCulture);

        // Unit Type
        if (itemType == UnitType) return DdiItemStrings.ResourceManager.GetString("UnitType_Plural", defaultCulture);
        if (itemType == UnitTypeScheme) return DdiItemStrings.ResourceManager.GetString("UnitTypeScheme_Plural", defaultCulture);
        if (itemType == UnitTypeGroup) return DdiItemStrings.ResourceManager.GetString("UnitTypeGroup_Plural", defaultCulture);

        // Other Material
        if (itemType == OtherMaterial) return DdiItemStrings.ResourceManager.GetString("OtherMaterial_Plural", defaultCulture);
        if (itemType == OtherMaterialGroup) return DdiItemStrings.ResourceManager.GetString("OtherMaterialGroup_Plural", defaultCulture);
        if (itemType == OtherMaterialScheme) return DdiItemStrings.ResourceManager.GetString("OtherMaterialScheme_Plural", defaultCulture);

        // InformationClassification
        if (itemType == InformationClassification) return DdiItemStrings.ResourceManager.GetString("InformationClassification_Plural", defaultCulture);

        if (itemType == WeightingMethodology) return DdiItemStrings.ResourceManager.GetString("WeightingMethodology_Plural", defaultCulture);

        // Unknown Guids give null, and a known Guid whose resource is missing also gets null from
        // GetString, so null alone does not show which case occurred.
        return null;
    }

    /// <summary>
    /// Gets an integer that can be used for sort ordering.
    /// </summary>
    /// <param name="itemType">An item type identifier.</param>
    /// <returns>An integer that can be used for sort ordering.</returns>
    public static int GetSortOrder(Guid itemType)
    {
        // Returns a fixed rank. The container types get their own values: DdiInstance 10,
        // ResourcePackage 20, Group 100, SubGroup 110, StudyUnit 120, Instrument 200 and
        // PhysicalInstance 320. The listed group types share 400, the classification types take
        // 500 to 530, and everything else gets 600. The tests run top down and the first match
        // decides; for example, Variable matches nothing and gets 600, while nCubeGroup gets 400.
        if (itemType == DdiInstance) return 10;
        if (itemType == ResourcePackage) return 20;
        if (itemType == Group) return 100;
        if (itemType == SubGroup) return 110;
        if (itemType == StudyUnit) return 120;
        if (itemType == Instrument) return 200;
        if (itemType == PhysicalInstance) return 320;

        // Groups
        if (itemType == VariableGroup ||
            itemType == controlConstructGroup ||
            itemType == categoryGroup ||
            itemType == codeListGroup ||
            itemType == ConceptGroup ||
            itemType == conceptualVariableGroup ||
            itemType == instructionGroup ||
            itemType == instrumentGroup ||
            itemType == nCubeGroup ||
            itemType == organizationGroup ||
            itemType == questionGroup ||
            itemType == MeasurementGroup ||
            itemType == representedVariableGroup ||
            itemType == UniverseGroup ||
            itemType == VariableGroup ||
            itemType == PhysicalInstanceGroup ||
            itemType == qualityStatementGroup ||
            itemType == ProcessingEventGroup ||
            itemType == ProcessingInstructionGroup)
        {
            // PhysicalInstanceGroup, MeasurementGroup and the processing groups rank with the
            // scheme groups here. Groups left out of the list, such as ManagedRepresentationGroup,
            // UnitTypeGroup and OtherMaterialGroup, fall through to 600.
            return 400;
        }

        // Classification and Coding
        if (itemType == ClassificationFamily) return 500;
        // The classification ranks follow the parent chain in parentTypesMap: family, then series,
        // then statistical classification. ClassificationLevel shares 520 with
        // StatisticalClassification, so the rank alone does not order those two.
        // ClassificationIndex and ClassificationCorrespondenceTable are not listed and get 600.
        if (itemType == ClassificationSeries) return 510;
        if (itemType == StatisticalClassification) return 520;
        if (itemType == ClassificationLevel) return 520;
        if (itemType == ClassificationItem) return 530;

        // 600 is the largest value this method returns, and every type without its own rank shares
        // it.
        return 600;
    }

    /// <summary>
    /// Gets an array of Guids containing the most proximate parent schemes for an item type.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>Array of <see cref="Guid"/> indicating the item types of most proximate parent items.
    /// For example, for a Question, this would return QuestionScheme, QuestionGroup and Variable.
    /// </returns>
    public static Guid[] GetParentTypes(Guid itemType)
    {
        // Returns the array stored in parentTypesMap itself, not a copy, so a caller that writes
        // into it changes the result of every later call; treat it as read-only. For example,
        // Concept gives seven types from ConceptScheme to Variable, and DdiInstance gives itself.
        if (parentTypesMap.Value.ContainsKey(itemType))
        {
            return parentTypesMap.Value[itemType];
        }
        // Unknown types and types with an empty list, such as QualityStandard and
        // ClassificationCorrespondenceTable, both give an empty array, so an empty result cannot
        // tell them apart.
        return [];
    }

    /// <summary>
    /// Gets an array of Guids containing the item types of items that may be referenced by an item type.
    /// </summary>
    /// <param name="itemType">Item type identifier.</param>
    /// <returns>Array of items types that can be directly referenced by the given item type.</returns>
    public static Guid[] GetReferencedTypes(Guid itemType)
    {
        // Reads childTypesMap, which is kept apart from parentTypesMap, so the result need not be
        // the inverse of GetParentTypes. As there, the stored array itself is returned. For
        // example, Sequence gives the nine construct types including Sequence, while Loop has no
        // entry.
        if (childTypesMap.Value.ContainsKey(itemType))
        {
            return childTypesMap.Value[itemType];
        }
        // A type without an entry, such as IfThenElse, gets an empty array just like a type whose
        // entry is empty, such as Variable.
        return [];
    }

    /// <summary>
    /// Enumerable.Except runs on each enumeration of the returned sequence, yields distinct keys,
    /// and drops the three CompatItemTypes Guids, all of which are keys in typeMap. The first
    /// enumeration also builds typeMap if nothing has read it yet.
    /// </summary>
    public static IEnumerable<Guid> ItemTypes => typeMap.Value.Keys.Except(CompatItemTypes);
    /// <summary>
    /// typeMap31 holds 46 entries, including all three compat types, so this yields 43 Guids.
    /// SupportsItemType with RepositoryFormats.Ddi31 still accepts the compat types because it
    /// reads typeMap31 directly.
    /// </summary>
    public static IEnumerable<Guid> Ddi31ItemTypes => typeMap31.Value.Keys.Except(CompatItemTypes);
    /// <summary>
    /// SupportsItemType with RepositoryFormats.Ddi32 accepts LogicalRecord, RecordRelationship and
    /// SubGroup even though this list omits them.
    /// </summary>
    public static IEnumerable<Guid> Ddi32ItemTypes => typeMap32.Value.Keys.Except(CompatItemTypes);

    /// <summary>
    /// The getter builds a new three-element collection on each access. These Guids are removed
    /// from all three item-type lists, yet they stay in every class table and in both the parent
    /// and child tables.
    /// </summary>
    public static IEnumerable<Guid> CompatItemTypes => [LogicalRecord, RecordRelationship, SubGroup];
}
