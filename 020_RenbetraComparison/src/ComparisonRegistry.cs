/*
 * Maps a DDI item type GUID to three pieces of comparison behaviour: a logical tree provider, a
 * field comparer and a descriptor that says how to list an item's members and whether to recurse
 * into them. Each resolver looks the GUID up in a static table built once and falls back to a
 * shared generic default when the type has no entry. The descriptor table is built from an
 * explicit list of schemes and special types. It then adds every public Guid field of DdiItemType
 * whose name ends in "Group". Last, it forces a set of package-like types onto a descriptor that
 * walks child references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison;

/// <summary>Dispatches an item type GUID to the comparer that knows its logical structure.</summary>
public static class ComparisonRegistry
{
    /// <summary>
    /// Shared fallback returned by ResolveTreeProvider for any type without its own provider.
    /// </summary>
    private static readonly GenericTreeProvider genericTreeProvider = new();

    /// <summary>
    /// Fallback descriptor: members come from the item's child references and are recursed into,
    /// but the item is not marked as a container.
    /// </summary>
    private static readonly ComparisonDescriptor defaultDescriptor = new()
    {
        Members = GetChildReferences,
        RecurseMembers = true,
        IsContainer = false,
    };

    /// <summary>
    /// Static initializers run in declaration order, so these tables exist before any public
    /// resolver can be called.
    /// </summary>
    private static readonly Dictionary<Guid, ILogicalTreeProvider> treeProviders = CreateTreeProviders();
    private static readonly Dictionary<Guid, IFieldComparer> fieldComparers = CreateFieldComparers();
    private static readonly Dictionary<Guid, ComparisonDescriptor> descriptors = CreateDescriptors();

    /// <summary>
    /// Only Instrument has its own tree provider; every other GUID, including Guid.Empty, gets the
    /// generic provider.
    /// </summary>
    public static ILogicalTreeProvider ResolveTreeProvider(Guid itemType)
    {
        return treeProviders.TryGetValue(itemType, out ILogicalTreeProvider? provider)
            ? provider
            : genericTreeProvider;
    }

    /// <summary>
    /// An unknown type falls back to the GenericFieldComparer singleton rather than null, so
    /// callers never need a null check.
    /// </summary>
    public static IFieldComparer ResolveFieldComparer(Guid itemType)
    {
        return fieldComparers.TryGetValue(itemType, out IFieldComparer? comparer)
            ? comparer
            : GenericFieldComparer.Instance;
    }

    /// <summary>
    /// Types absent from the table, for example an item that is not a scheme, group or container,
    /// get defaultDescriptor.
    /// </summary>
    public static ComparisonDescriptor ResolveDescriptor(Guid itemType)
    {
        return descriptors.TryGetValue(itemType, out ComparisonDescriptor? descriptor)
            ? descriptor
            : defaultDescriptor;
    }

    // ------------------------------------------------------------------
    // Tables
    // ------------------------------------------------------------------

    private static Dictionary<Guid, ILogicalTreeProvider> CreateTreeProviders()
    {
        return new Dictionary<Guid, ILogicalTreeProvider>
        {
            [DdiItemType.Instrument] = new InstrumentTreeProvider(),
        };
    }

    private static Dictionary<Guid, IFieldComparer> CreateFieldComparers()
    {
        // QuestionItem and QuestionGrid share one comparer type but each key gets its own
        // instance.
        return new Dictionary<Guid, IFieldComparer>
        {
            [DdiItemType.CodeList] = new CodeListFieldComparer(),
            [DdiItemType.PhysicalInstance] = new PhysicalInstanceFieldComparer(),
            [DdiItemType.Variable] = new VariableFieldComparer(),
            [DdiItemType.QuestionItem] = new QuestionFieldComparer(),
            [DdiItemType.QuestionGrid] = new QuestionFieldComparer(),
            [DdiItemType.QualityStatement] = new QualityStatementFieldComparer(),
        };
    }

    private static Dictionary<Guid, ComparisonDescriptor> CreateDescriptors()
    {
        // Scheme entries list their member collections in a fixed order, and Members yields them
        // in that order. For QuestionScheme that is questions, then grids, then blocks, then
        // groups.
        Dictionary<Guid, ComparisonDescriptor> descriptors = new()
        {
            [DdiItemType.CategoryScheme] = Scheme(i =>
                Members(((CategoryScheme)i).Categories, ((CategoryScheme)i).CategoryGroups)),

            [DdiItemType.CodeListScheme] = Scheme(i =>
                Members(((CodeListScheme)i).CodeLists, ((CodeListScheme)i).CodeListGroups)),

            [DdiItemType.ConceptScheme] = Scheme(i =>
                Members(((ConceptScheme)i).Concepts, ((ConceptScheme)i).ConceptGroups)),

            [DdiItemType.ConceptualVariableScheme] = Scheme(i =>
                Members(((ConceptualVariableScheme)i).ConceptualVariables,
                        ((ConceptualVariableScheme)i).ConceptualVariableGroups)),

            [DdiItemType.ControlConstructScheme] = Scheme(i =>
                Members(((ControlConstructScheme)i).ControlConstructs)),

            [DdiItemType.InstrumentScheme] = Scheme(i =>
                Members(((InstrumentScheme)i).Instruments, ((InstrumentScheme)i).InstrumentGroups)),

            [DdiItemType.InterviewerInstructionScheme] = Scheme(i =>
                Members(((InterviewerInstructionScheme)i).InterviewerInstructions, ((InterviewerInstructionScheme)i).InstructionGroups)),

            [DdiItemType.ManagedRepresentationScheme] = Scheme(i =>
                Members(((ManagedRepresentationScheme)i).ManagedRepresentations,
                        ((ManagedRepresentationScheme)i).ManagedRepresentationGroups)),

            [DdiItemType.NCubeScheme] = Scheme(i =>
                Members(((NCubeScheme)i).NCubes, ((NCubeScheme)i).NCubeGroups)),

            [DdiItemType.OrganizationScheme] = Scheme(i =>
                Members(((OrganizationScheme)i).Organizations,
                        ((OrganizationScheme)i).Individuals,
                        ((OrganizationScheme)i).OrganizationGroups)),

            [DdiItemType.OtherMaterialScheme] = Scheme(i =>
                Members(((OtherMaterialScheme)i).OtherMaterialsInScheme, ((OtherMaterialScheme)i).OtherMaterialGroups)),

            [DdiItemType.PhysicalStructureScheme] = Scheme(i =>
                Members(((PhysicalStructureScheme)i).PhysicalStructures)),

            [DdiItemType.ProcessingEventScheme] = Scheme(i =>
                Members(((ProcessingEventScheme)i).ProcessingEvents, ((ProcessingEventScheme)i).ProcessingEventGroups)),

            [DdiItemType.ProcessingInstructionScheme] = Scheme(i =>
                Members(((ProcessingInstructionScheme)i).GeneralInstructions,
                        ((ProcessingInstructionScheme)i).GenerationInstructions,
                        ((ProcessingInstructionScheme)i).ProcessingInstructionGroups)),

            [DdiItemType.QualityStatementScheme] = Scheme(i =>
                Members(((QualityStatementScheme)i).QualityStatements,
                        ((QualityStatementScheme)i).QualityStandards,
                        ((QualityStatementScheme)i).QualityStatementGroups)),

            [DdiItemType.QuestionScheme] = Scheme(i =>
                Members(((QuestionScheme)i).Questions,
                        ((QuestionScheme)i).QuestionGrids,
                        ((QuestionScheme)i).QuestionBlocks,
                        ((QuestionScheme)i).QuestionGroups)),

            [DdiItemType.RecordLayoutScheme] = Scheme(i =>
                Members(((RecordLayoutScheme)i).RecordLayouts)),

            [DdiItemType.RepresentedVariableScheme] = Scheme(i =>
                Members(((RepresentedVariableScheme)i).RepresentedVariables,
                        ((RepresentedVariableScheme)i).RepresentedVariableGroups)),

            [DdiItemType.UnitTypeScheme] = Scheme(i =>
                Members(((UnitTypeScheme)i).UnitTypes, ((UnitTypeScheme)i).UnitTypeGroups)),

            [DdiItemType.UniverseScheme] = Scheme(i =>
                Members(((UniverseScheme)i).Universes, ((UniverseScheme)i).UniverseGroups)),

            [DdiItemType.VariableScheme] = Scheme(i =>
                Members(((VariableScheme)i).Variables, ((VariableScheme)i).VariableGroups)),

            [DdiItemType.CodeList] = new ComparisonDescriptor(),

            [DdiItemType.StatisticalClassification] = Scheme(i =>
                ClassificationItems((StatisticalClassification)i)),

            [DdiItemType.ClassificationItem] = new ComparisonDescriptor
            {
                MatchName = i => ((ClassificationItem)i).Value,
            },

            [DdiItemType.DataRelationship] = new ComparisonDescriptor
            {
                Members = i => VariablesInRelationship((DataRelationship)i),
                RecurseMembers = true,
                IsContainer = true,
            },
        };

        // Used for every generic group type. An item that does not implement IVersionableGroup
        // yields null members rather than throwing.
        ComparisonDescriptor groupDescriptor = new()
        {
            Members = i => i is IVersionableGroup group
                ? Members(group.ItemsList, group.ChildGroupsList)
                : null,
            RecurseMembers = true,
            IsContainer = true,
        };

        // Picks up every "*Group" Guid field of DdiItemType by reflection, so new group types need
        // no table entry here.
        foreach (System.Reflection.FieldInfo field in typeof(DdiItemType).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            // "Group" and "SubGroup" also end in "Group", but they are study-level containers
            // assigned below, so the loop skips them.
            if (field.FieldType != typeof(Guid)
                || !field.Name.EndsWith("Group", StringComparison.Ordinal)
                || field.Name == "Group"
                || field.Name == "SubGroup")
            {
                continue;
            }

            Guid itemType = (Guid)field.GetValue(null)!;
            // Explicit entries made above win over the generic group descriptor.
            if (!descriptors.ContainsKey(itemType))
            {
                descriptors.Add(itemType, groupDescriptor);
            }
        }

        // Same member function as defaultDescriptor, differing only in marking the item as a
        // container.
        ComparisonDescriptor containerReferenceDescriptor = new()
        {
            Members = GetChildReferences,
            RecurseMembers = true,
            IsContainer = true,
        };

        // The chained assignment gives all eleven types the same descriptor instance. The indexer
        // overwrites whatever the earlier steps stored for these keys.
        descriptors[DdiItemType.StudyUnit] =
        descriptors[DdiItemType.ResourcePackage] =
        descriptors[DdiItemType.Group] =
        descriptors[DdiItemType.SubGroup] =
        descriptors[DdiItemType.DdiInstance] =
        descriptors[DdiItemType.DataCollection] =
        descriptors[DdiItemType.LogicalProduct] =
        descriptors[DdiItemType.Archive] =
        descriptors[DdiItemType.ConceptualComponent] =
        descriptors[DdiItemType.PhysicalDataProduct] =
        descriptors[DdiItemType.PhysicalInstance] =
            containerReferenceDescriptor;

        return descriptors;
    }

    /// <summary>
    /// Wraps a member function in a descriptor that recurses into members and marks the item as a
    /// container.
    /// </summary>
    private static ComparisonDescriptor Scheme(Func<Ixvoria.Renbetra.Model.IVersionable, IEnumerable<Ixvoria.Renbetra.Model.IVersionable>?> members)
    {
        return new ComparisonDescriptor
        {
            Members = members,
            RecurseMembers = true,
            IsContainer = true,
        };
    }

    /// <summary>
    /// Flattens any number of untyped collections into one sequence of IVersionable items, keeping
    /// collection order. For example, Members(a, null, b) yields a's items, then b's.
    /// </summary>
    private static IEnumerable<Ixvoria.Renbetra.Model.IVersionable> Members(params IEnumerable?[] collections)
    {
        foreach (IEnumerable? collection in collections)
        {
            // A null collection is skipped, so a scheme with an unset list still compares.
            if (collection is null)
            {
                continue;
            }

            foreach (object? item in collection)
            {
                // Elements that are null or not IVersionable are dropped silently, since a null
                // fails the type test.
                if (item is Ixvoria.Renbetra.Model.IVersionable member)
                {
                    yield return member;
                }
            }
        }
    }

    private static IEnumerable<Ixvoria.Renbetra.Model.IVersionable> ClassificationItems(StatisticalClassification classification)
    {
        foreach (LevelContext level in classification.LevelContexts)
        {
            // Null level contexts and null items are skipped rather than yielded.
            if (level is null)
            {
                continue;
            }

            foreach (ClassificationItem item in level.Items)
            {
                if (item is not null)
                {
                    yield return item;
                }
            }
        }
    }

    private static IEnumerable<Ixvoria.Renbetra.Model.IVersionable> VariablesInRelationship(DataRelationship relationship)
    {
        foreach (LogicalRecord record in relationship.LogicalRecords)
        {
            // Null records and null variables are skipped, so a partly filled relationship yields
            // only the variables present.
            if (record is null)
            {
                continue;
            }

            foreach (Variable variable in record.VariablesInRecord)
            {
                if (variable is not null)
                {
                    yield return variable;
                }
            }
        }
    }

    private static IEnumerable<Ixvoria.Renbetra.Model.IVersionable>? GetChildReferences(Ixvoria.Renbetra.Model.IVersionable item)
    {
        // GetChildren may return null. That is passed on as null members rather than as an empty
        // sequence.
        Ixvoria.Renbetra.Model.Utility.ChildItemCollection? children = item.GetChildren();
        // The child collection is passed as the single element of Members' params array, so only
        // its IVersionable entries are yielded.
        return children is null ? null : Members(children);
    }
}
