/*
 * Builds the "Modern" navigation tree by turning a selected node into its child nodes.
 * GetChildItems dispatches on the node's runtime type. Home and unrecognised nodes get no
 * children, and a checkouts folder hands off to its own GetCheckouts with the stored checkouts. A
 * file repository gets one item node per top-level item followed by the fixed type-group
 * hierarchy, and any other repository node gets only that hierarchy. GetTopLevelGroups and its
 * private helpers rebuild the hierarchy of TypeGroupNode branches and TypeNode leaves from scratch
 * on every call, so no node instances are shared between calls or parents. AreChildrenRemote tells
 * the caller which of these nodes have children that are not produced here.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.Navigator.Modes;

/// <summary>
/// Navigation mode whose tree groups repository content by DDI item type rather than by stored
/// structure.
/// </summary>
public class ModernNavigationMode : NavigationModeBase
{
	/// <summary>
	/// Held by reference and read on each GetChildItems call, so later changes to the caller's
	/// collection are seen the next time a checkouts folder is expanded. When null, checkouts
	/// folders fall through the remaining checks in GetChildItems.
	/// </summary>
	private Collection<LocalCheckout> checkouts;

	/// <summary>
	/// Read each time GetTopLevelGroups runs, so replacing it only changes group headers built
	/// afterwards, not nodes already handed out.
	/// </summary>
	public ModernNavigationLabels Labels { get; set; } = new ModernNavigationLabels();

	public ModernNavigationMode(Collection<LocalCheckout> checkouts)
	{
		Name = "Modern";
		this.checkouts = checkouts;
	}

	/// <summary>
	/// The checks run top to bottom and each "is" also matches subclasses, so a node matching an
	/// earlier test returns that test's answer. Only the TypeNode branch answers true; checkouts
	/// folders and any other unlisted type fall to the final false.
	/// </summary>
	public override bool AreChildrenRemote(Node item)
    {
        if (item is HomeNode)
        {
			return false;
        }
        if (item is RepositoryNode)
        {

			return false;
		}
        if (item is TypeGroupNode)
        {
				return false;
        }
	    if (item is TypeNode)
        {
			return true;
		}

		return false;
	}

	public override Collection<Node> GetChildItems(Node item)
	{
        // Side effect: the incoming home node is flagged static before an empty child list is
        // returned.
        if (item is HomeNode)
        {
            item.IsStatic = true;
            return new Collection<Node>();
        }

		// When checkouts is null this test fails and the node continues through the remaining
		// checks, ending at the empty collection unless it also matches a repository type.
		if (item is CheckoutsFolderNode checkoutsNode && checkouts != null)
		{
			return checkoutsNode.GetCheckouts(checkoutsNode, checkouts);
		}

		if (item is FileRepositoryNode fileNode)
        {
			// Top-level items come first in the result and the type groups are appended after
			// them. With two top-level items the list holds those two item nodes followed by the
			// seven groups from GetTopLevelGroups.
			Collection<Node> nodes = new Collection<Node>();
            FileRepositoryNode fileRepo = item as FileRepositoryNode;

            foreach (var topLevelItem in fileRepo.TopLevelItems)
            {
                // Each item node is built from the item's metadata, parented to the repository
                // node, and given the repository's Client.
                RepositoryItemNode child = new RepositoryItemNode(topLevelItem.GetMetadata(), item, fileRepo.Client);
                // Each item node starts with one PlaceholderNode child, so its Children is never
                // empty when it is returned.
                child.Children.Add(new PlaceholderNode(child));
                nodes.Add(child);
            }

            foreach (var group in GetTopLevelGroups(item))
            {
                nodes.Add(group);
            }

            return nodes;
        }

        // Reached only by repository nodes not caught above; these get the type groups with no
        // top-level items ahead of them.
        if (item is RepositoryNode)
        {
            return GetTopLevelGroups(item);
        }

        // Nodes matching none of the checks above, such as group and type nodes handled elsewhere,
        // get an empty list.
        return new Collection<Node>();
	}

    /// <summary>
    /// Returns seven groups in this order: data capture, data, studies, foundational, quality,
    /// packaging, all items. The construction order below differs from the order of the Add calls
    /// further down, and only the Add order reaches the caller. Each group's ItemType is set to one
    /// member type, and the last four groups are flagged IsRare while the first three are not.
    /// </summary>
    public Collection<Node> GetTopLevelGroups(Node parent)
    {
        Collection<Node> groups = new Collection<Node>();

        // Studies holds three TypeNode leaves directly, with no nested subgroups, unlike data
        // capture, data and foundational.
        TypeGroupNode studies = new TypeGroupNode(Labels.StudiesLabel, parent);
        studies.ItemType = DdiItemType.StudyUnit;
        studies.Children.Add(new TypeNode(DdiItemType.Group, studies));
        studies.Children.Add(new TypeNode(DdiItemType.SubGroup, studies));
        studies.Children.Add(new TypeNode(DdiItemType.StudyUnit, studies));

        // Data capture's children are the seven subgroups from GetSurveyGroups, each parented to
        // this group.
        TypeGroupNode dataCapture = new TypeGroupNode(Labels.DataCaptureLabel, parent);
        dataCapture.ItemType = DdiItemType.Instrument;
        foreach (var group in GetSurveyGroups(dataCapture))
        {
            dataCapture.Children.Add(group);
        }

        TypeGroupNode data = new TypeGroupNode(Labels.DataLabel, parent);
        data.ItemType = DdiItemType.PhysicalInstance;
        foreach (var group in GetDataGroups(data))
        {
            data.Children.Add(group);
        }

        TypeGroupNode foundation = new TypeGroupNode(Labels.FoundationalLabel, parent);
        foundation.ItemType = DdiItemType.Concept;
        // Foundational is rare as a whole, although none of its subgroups set IsRare themselves.
        foundation.IsRare = true;
        foreach (var group in GetFoundationalGroups(foundation))
        {
            foundation.Children.Add(group);
        }

        TypeGroupNode quality = new TypeGroupNode(Labels.QualityLabel, parent);
        quality.ItemType = DdiItemType.QualityStandard;
        quality.IsRare = true;
        quality.Children.Add(new TypeNode(DdiItemType.QualityStatement, quality));
        quality.Children.Add(new TypeNode(DdiItemType.QualityStatementGroup, quality));
        quality.Children.Add(new TypeNode(DdiItemType.QualityStatementScheme, quality));
		quality.Children.Add(new TypeNode(DdiItemType.QualityStandard, quality));

		// Packaging's children are TypeNode leaves rather than subgroups, because
		// GetPackagingItems returns types directly.
		TypeGroupNode packaging = new TypeGroupNode(Labels.PackagingLabel, parent);
        packaging.ItemType = DdiItemType.DdiInstance;
        packaging.IsRare = true;
        foreach (var group in GetPackagingItems(packaging))
        {
            packaging.Children.Add(group);
        }

		// This Add order, not the construction order above, decides the order in which the caller
		// receives the groups.
		groups.Add(dataCapture);
		groups.Add(data);
		groups.Add(studies);
		groups.Add(foundation);
		groups.Add(quality);
        groups.Add(packaging);

        // The all-items group sets Header explicitly, gets no ItemType and is added last, after
        // the six typed groups.
        TypeGroupNode allItems = new TypeGroupNode(Labels.AllItemsLabel, parent);
        allItems.Header = Labels.AllItemsLabel;
        allItems.IsRare = true;
        groups.Add(allItems);

        // The single leaf under all items takes its header from AllItemTypesLabel instead of a
        // per-type name.
        TypeNode all = new TypeNode(Guid.Empty, allItems);
        all.Header = Labels.AllItemTypesLabel;
        allItems.Children.Add(all);

        return groups;
	}

    /// <summary>
    /// Returns seven subgroups. Instruments, questions and measurements are not flagged IsRare,
    /// while the last four are. Processing and control constructs take literal header text where
    /// the others read DdiItemStrings.
    /// </summary>
    private Collection<Node> GetSurveyGroups(Node parent)
    {
        Collection<Node> groups = new Collection<Node>();

        TypeGroupNode instrument = new TypeGroupNode(DdiItemStrings.Instrument_Plural, parent);
        instrument.ItemType = DdiItemType.Instrument;
        instrument.Children.Add(new TypeNode(DdiItemType.Instrument, instrument));
		instrument.Children.Add(new TypeNode(DdiItemType.InstrumentGroup, instrument));
		instrument.Children.Add(new TypeNode(DdiItemType.InstrumentScheme, instrument));

		TypeGroupNode question = new TypeGroupNode(DdiItemStrings.Question_Plural, parent);
		question.ItemType = DdiItemType.QuestionItem;
        question.Children.Add(new TypeNode(DdiItemType.QuestionItem, question));
		question.Children.Add(new TypeNode(DdiItemType.QuestionGrid, question));
		question.Children.Add(new TypeNode(DdiItemType.QuestionBlock, question));
        question.Children.Add(new TypeNode(DdiItemType.QuestionGroup, question));
        question.Children.Add(new TypeNode(DdiItemType.QuestionScheme, question));

        TypeGroupNode measurement = new TypeGroupNode(DdiItemStrings.Measurement_Plural, parent);
		measurement.ItemType = DdiItemType.MeasurementItem;
        measurement.Children.Add(new TypeNode(DdiItemType.MeasurementItem, measurement));
		measurement.Children.Add(new TypeNode(DdiItemType.MeasurementGroup, measurement));
		measurement.Children.Add(new TypeNode(DdiItemType.MeasurementScheme, measurement));

		TypeGroupNode dataCollection = new TypeGroupNode(DdiItemStrings.DataCollection_Plural, parent);
        dataCollection.ItemType = DdiItemType.DataCollection;
        dataCollection.IsRare = true;
		dataCollection.Children.Add(new TypeNode(DdiItemType.DataCollection, dataCollection));

		TypeGroupNode instructions = new TypeGroupNode(DdiItemStrings.InterviewerInstruction_Plural, parent);
        instructions.ItemType = DdiItemType.Instruction;
        instructions.IsRare = true;
		instructions.Children.Add(new TypeNode(DdiItemType.Instruction, instructions));
		instructions.Children.Add(new TypeNode(DdiItemType.InstructionGroup, instructions));
		instructions.Children.Add(new TypeNode(DdiItemType.InterviewerInstructionScheme, instructions));

		// Processing mixes event types and instruction types under one group, and its ItemType is
		// ProcessingEvent.
		TypeGroupNode processing = new TypeGroupNode("Data Processing", parent);
		processing.ItemType = DdiItemType.ProcessingEvent;
		processing.IsRare = true;
		processing.Children.Add(new TypeNode(DdiItemType.ProcessingEvent, processing));
		processing.Children.Add(new TypeNode(DdiItemType.GeneralInstruction, processing));
		processing.Children.Add(new TypeNode(DdiItemType.GenerationInstruction, processing));
		processing.Children.Add(new TypeNode(DdiItemType.ProcessingEventGroup, processing));
		processing.Children.Add(new TypeNode(DdiItemType.ProcessingInstructionGroup, processing));
		processing.Children.Add(new TypeNode(DdiItemType.ProcessingEventScheme, processing));
		processing.Children.Add(new TypeNode(DdiItemType.ProcessingInstructionScheme, processing));

        // Control constructs has ten leaves, the largest group in this builder, with Sequence as
        // its ItemType.
        TypeGroupNode controlConstructs = new TypeGroupNode("Control Constructs", parent);
		controlConstructs.ItemType = DdiItemType.Sequence;
		controlConstructs.IsRare = true;
		controlConstructs.Children.Add(new TypeNode(DdiItemType.Sequence, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.MeasurementConstruct, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.StatementItem, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.ComputationItem, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.IfThenElse, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.Loop, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.QuestionConstruct, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.RepeatUntil, controlConstructs));
		controlConstructs.Children.Add(new TypeNode(DdiItemType.RepeatWhile, controlConstructs));
        controlConstructs.Children.Add(new TypeNode(DdiItemType.ControlConstructScheme, controlConstructs));

		groups.Add(instrument);
		groups.Add(question);
		groups.Add(measurement);
		groups.Add(dataCollection);
		groups.Add(instructions);
		groups.Add(processing);
		groups.Add(controlConstructs);

		return groups;
	}

    /// <summary>
    /// Returns six subgroups. Physical instances, variables and n-cubes are not flagged IsRare,
    /// while data relationships, represented variables and conceptual variables are.
    /// </summary>
    private Collection<Node> GetDataGroups(Node parent)
    {
        Collection<Node> groups = new Collection<Node>();

        TypeGroupNode physicalInstance = new TypeGroupNode(DdiItemStrings.PhysicalInstance_Plural, parent);
        physicalInstance.ItemType = DdiItemType.PhysicalInstance;
        physicalInstance.Children.Add(new TypeNode(DdiItemType.PhysicalInstance, physicalInstance));
        physicalInstance.Children.Add(new TypeNode(DdiItemType.PhysicalInstanceGroup, physicalInstance));

        TypeGroupNode variables = new TypeGroupNode(DdiItemStrings.Variable_Plural, parent);
        variables.ItemType = DdiItemType.Variable;
        variables.Children.Add(new TypeNode(DdiItemType.Variable, variables));
        variables.Children.Add(new TypeNode(DdiItemType.VariableGroup, variables));
        variables.Children.Add(new TypeNode(DdiItemType.VariableScheme, variables));

        TypeGroupNode nCube = new TypeGroupNode(DdiItemStrings.NCube_Plural, parent);
        nCube.ItemType = DdiItemType.NCube;
        nCube.Children.Add(new TypeNode(DdiItemType.NCube, nCube));
        nCube.Children.Add(new TypeNode(DdiItemType.NCubeGroup, nCube));
        nCube.Children.Add(new TypeNode(DdiItemType.NCubeScheme, nCube));

        TypeGroupNode relationship = new TypeGroupNode(DdiItemStrings.DataRelationship_Plural, parent);
        relationship.ItemType = DdiItemType.DataRelationship;
        relationship.IsRare = true;
        relationship.Children.Add(new TypeNode(DdiItemType.DataRelationship, relationship));

		TypeGroupNode repVar = new TypeGroupNode(DdiItemStrings.RepresentedVariable_Plural, parent);
        repVar.ItemType = DdiItemType.RepresentedVariable;
        repVar.IsRare = true;
        repVar.Children.Add(new TypeNode(DdiItemType.RepresentedVariable, repVar));
		repVar.Children.Add(new TypeNode(DdiItemType.RepresentedVariableGroup, repVar));
		repVar.Children.Add(new TypeNode(DdiItemType.RepresentedVariableScheme, repVar));

		TypeGroupNode conVar = new TypeGroupNode(DdiItemStrings.ConceptualVariable_Plural, parent);
        conVar.ItemType = DdiItemType.ConceptualVariable;
        conVar.IsRare = true;
		conVar.Children.Add(new TypeNode(DdiItemType.ConceptualVariable, conVar));
		conVar.Children.Add(new TypeNode(DdiItemType.ConceptualVariableGroup, conVar));
		conVar.Children.Add(new TypeNode(DdiItemType.ConceptualVariableScheme, conVar));

        groups.Add(physicalInstance);
        groups.Add(variables);
        groups.Add(nCube);
        groups.Add(relationship);
        groups.Add(repVar);
        groups.Add(conVar);

        return groups;
	}

    /// <summary>
    /// Returns seven subgroups and sets IsRare on none of them. The last two also set no ItemType,
    /// unlike every other group built in this class.
    /// </summary>
    private Collection<Node> GetFoundationalGroups(Node parent)
	{
		Collection<Node> groups = new Collection<Node>();

        TypeGroupNode concept = new TypeGroupNode(DdiItemStrings.Concept_Plural, parent);
        concept.ItemType = DdiItemType.Concept;
        concept.Children.Add(new TypeNode(DdiItemType.Concept, concept));
        concept.Children.Add(new TypeNode(DdiItemType.ConceptGroup, concept));
        concept.Children.Add(new TypeNode(DdiItemType.ConceptScheme, concept));

        TypeGroupNode unitType = new TypeGroupNode(DdiItemStrings.UnitType_Plural, parent);
        unitType.ItemType = DdiItemType.UnitType;
        unitType.Children.Add(new TypeNode(DdiItemType.UnitType, unitType));
        unitType.Children.Add(new TypeNode(DdiItemType.UnitTypeGroup, unitType));
        unitType.Children.Add(new TypeNode(DdiItemType.UnitTypeScheme, unitType));

        TypeGroupNode universe = new TypeGroupNode(DdiItemStrings.Universe_Plural, parent);
        universe.ItemType = DdiItemType.Universe;
        universe.Children.Add(new TypeNode(DdiItemType.Universe, universe));
        universe.Children.Add(new TypeNode(DdiItemType.UniverseGroup, universe));
		universe.Children.Add(new TypeNode(DdiItemType.UniverseScheme, universe));

		TypeGroupNode org = new TypeGroupNode(DdiItemStrings.Organization_Plural, parent);
        org.ItemType = DdiItemType.Organization;
        org.Children.Add(new TypeNode(DdiItemType.Organization, org));
        // Individual is listed under the organization group next to the organization types.
        org.Children.Add(new TypeNode(DdiItemType.Individual, org));
        org.Children.Add(new TypeNode(DdiItemType.OrganizationGroup, org));
        org.Children.Add(new TypeNode(DdiItemType.OrganizationScheme, org));

		TypeGroupNode classification = new TypeGroupNode(DdiItemStrings.StatisticalClassification_Plural, parent);
		classification.ItemType = DdiItemType.ClassificationFamily;
		classification.Children.Add(new TypeNode(DdiItemType.ClassificationFamily, classification));
		classification.Children.Add(new TypeNode(DdiItemType.ClassificationSeries, classification));
		classification.Children.Add(new TypeNode(DdiItemType.StatisticalClassification, classification));
		classification.Children.Add(new TypeNode(DdiItemType.ClassificationLevel, classification));
		classification.Children.Add(new TypeNode(DdiItemType.ClassificationItem, classification));
		classification.Children.Add(new TypeNode(DdiItemType.ClassificationCorrespondenceTable, classification));
		classification.Children.Add(new TypeNode(DdiItemType.ClassificationIndex, classification));

		// Headed with the code list label but also holds category and managed representation
		// types, nine leaves in all.
		TypeGroupNode representations = new TypeGroupNode(DdiItemStrings.CodeList_Plural, parent);
		representations.Children.Add(new TypeNode(DdiItemType.CodeList, representations));
		representations.Children.Add(new TypeNode(DdiItemType.CodeListGroup, representations));
		representations.Children.Add(new TypeNode(DdiItemType.CodeListScheme, representations));
		representations.Children.Add(new TypeNode(DdiItemType.Category, representations));
		representations.Children.Add(new TypeNode(DdiItemType.CategoryGroup, representations));
		representations.Children.Add(new TypeNode(DdiItemType.CategoryScheme, representations));
		representations.Children.Add(new TypeNode(DdiItemType.ManagedMissingValuesRepresentation, representations));
		representations.Children.Add(new TypeNode(DdiItemType.ManagedRepresentationGroup, representations));
		representations.Children.Add(new TypeNode(DdiItemType.ManagedRepresentationScheme, representations));

		TypeGroupNode material = new TypeGroupNode(DdiItemStrings.OtherMaterial_Plural, parent);
        material.Children.Add(new TypeNode(DdiItemType.OtherMaterial, material));
        material.Children.Add(new TypeNode(DdiItemType.OtherMaterialGroup, material));
		material.Children.Add(new TypeNode(DdiItemType.OtherMaterialScheme, material));

		groups.Add(concept);
		groups.Add(unitType);
		groups.Add(universe);
		groups.Add(org);
		groups.Add(classification);
		groups.Add(representations);
		groups.Add(material);

		return groups;
	}

    /// <summary>
    /// Returns ten TypeNode leaves parented directly to the given node, with no intermediate group
    /// level.
    /// </summary>
    private Collection<Node> GetPackagingItems(Node parent)
    {
        return new Collection<Node>
        {
            new TypeNode(DdiItemType.DdiInstance, parent),
            new TypeNode(DdiItemType.ResourcePackage, parent),
            new TypeNode(DdiItemType.ConceptualComponent, parent),
			new TypeNode(DdiItemType.Archive, parent),
			new TypeNode(DdiItemType.LogicalProduct, parent),
            new TypeNode(DdiItemType.PhysicalDataProduct, parent),
			new TypeNode(DdiItemType.PhysicalStructureScheme, parent),
            new TypeNode(DdiItemType.PhysicalStructure, parent),
            new TypeNode(DdiItemType.RecordLayoutScheme, parent),
			new TypeNode(DdiItemType.RecordLayout, parent)
		};
    }

	/// <summary>
	/// ToArray builds a new array on each access, so a caller that changes the returned array
	/// leaves DdiItemType.ItemTypes untouched.
	/// </summary>
	public override Guid[] IncludedTypes
	{
		get { return DdiItemType.ItemTypes.ToArray(); }
	}

}
