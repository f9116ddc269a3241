/*
 * Maps DDI item-type ids to the renderer objects that write each item's markup, and finds the
 * renderer for an id by walking a chain of registries. The static Default registry is the root of
 * every chain and holds the built-in table. Many of its entries are GenericItemRenderer instances
 * set up with lambdas that cast the item to its model type and write key-value rows, lists or
 * child collections through the writer. Group and scheme types share GroupRenderer and
 * SchemeRenderer setups. WithOverrides stacks a child level holding only the replaced or added
 * entries, and Resolve and IsSupported both search from the newest level back to Default through
 * Find. Ids found at no level resolve to UnsupportedTypeRenderer.Instance, the same object some
 * built-in entries map to explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// DDI item-type id to renderer map. The built-in <see cref="Default"/> maps the known DDI
/// item types; consumers can extend or override per type. Unmapped type ids
/// degrade to <see cref="UnsupportedTypeRenderer.Instance"/>.
/// </summary>
public sealed class ItemRendererRegistry
{
    /// <summary>
    /// Entries owned by this level only: the full built-in table for Default, or just the override
    /// entries for a registry made by WithOverrides. Lookups that miss here continue in parent, so
    /// a level never copies its ancestors' entries.
    /// </summary>
    private readonly Dictionary<Guid, IItemRenderer> map;
    /// <summary>
    /// Next level to search, or null for Default. The constructor is private and is called only by
    /// WithOverrides and the Default initializer, so every chain of parents ends at Default.
    /// </summary>
    private readonly ItemRendererRegistry parent;

    /// <summary>
    /// Keeps the given dictionary by reference. Both callers build a new dictionary for the call,
    /// so no outside code holds a reference through which a registry could change after it is made.
    /// </summary>
    private ItemRendererRegistry(Dictionary<Guid, IItemRenderer> map, ItemRendererRegistry parent)
    {
        this.map = map;
        this.parent = parent;
    }

    /// <summary>
    /// Returns a child registry that overrides/extends this one for the given types. The parent
    /// is left untouched (immutable chaining).
    /// </summary>
    public ItemRendererRegistry WithOverrides(IReadOnlyDictionary<Guid, IItemRenderer> overrides)
    {
        // A null dictionary is rejected up front. An empty one is allowed and yields a level with
        // no entries, whose lookups all pass straight through to this registry.
        ArgumentNullException.ThrowIfNull(overrides);
        // Copying into a fresh dictionary detaches the child from the caller's object, so adding
        // or removing entries in overrides afterwards does not change what the child resolves.
        var m = new Dictionary<Guid, IItemRenderer>();
        foreach (var kv in overrides)
        {
            // Null values are refused because Find returns whatever it finds at the first level
            // that has the key. A stored null would stop the search there, and Resolve would then
            // hand back the unsupported fallback instead of the parent's renderer. Mapping an id
            // to UnsupportedTypeRenderer.Instance instead shadows a parent entry, and IsSupported
            // then reports false.
            if (kv.Value == null) throw new ArgumentException("A renderer override cannot be null.", nameof(overrides));
            // Keys are already unique within the source dictionary, so each override is stored
            // exactly once.
            m[kv.Key] = kv.Value;
        }

        // Each call adds one level on top of this registry, which stays unchanged and usable.
        // Example: Default.WithOverrides({Variable: A}) gives R1, and R1.WithOverrides({Concept:
        // B}) gives R2. R2.Resolve(Variable) misses in R2 and hits A in R1, while
        // R1.Resolve(Concept) still gets Default's ConceptRenderer.
        return new ItemRendererRegistry(m, this);
    }

    /// <summary>Resolves the renderer for a DDI item-type id; unknown types get a fallback.</summary>
    public IItemRenderer Resolve(Guid itemType)
    {
        // Never returns null: an id found at no level becomes the shared fallback renderer, so
        // callers can render any item type without checking first.
        return Find(itemType) ?? UnsupportedTypeRenderer.Instance;
    }

    /// <summary>True when this registry has a real renderer (not the unsupported fallback) for the type.</summary>
    public bool IsSupported(Guid itemType)
    {
        // Uses Find rather than Resolve, so an unknown id stays null here instead of being turned
        // into the fallback.
        var r = Find(itemType);
        // The null test is needed because 'null is not UnsupportedTypeRenderer' is true on its
        // own. An id mapped explicitly to the fallback, such as PhysicalStructure or RecordLayout
        // in Default, also reports false, unless a newer level maps it to another renderer.
        return r != null && r is not UnsupportedTypeRenderer;
    }

    /// <summary>
    /// Walks from this level up through the parents and returns the first match, so the newest
    /// mapping for an id shadows older ones.
    /// </summary>
    private IItemRenderer Find(Guid itemType)
    {
        for (var cur = this; cur != null; cur = cur.parent)
        {
            // Stops at the first level containing the key, whatever deeper levels hold for it.
            if (cur.map.TryGetValue(itemType, out var r)) return r;
        }

        // Reached only when no level in the chain has the id.
        return null;
    }

    /// <summary>
    /// Writes the trailing rows shared by the four managed representation entries below (text,
    /// numeric, date-time and scale). Each of them calls it last, after its type-specific rows, so
    /// these rows come in the same order for all four.
    /// </summary>
    private static void AddManagedRepresentationCommon(ItemMarkupWriter writer, CodeValue genericOutputFormat, CodeValue recommendedDataType, CategoryRelation classificationLevel)
    {
        // Output format and recommended data type are always passed to the writer; only the
        // classification level is conditional.
        writer.KeyValue(ReportingStrings.GenericOutputFormat, genericOutputFormat);
        writer.KeyValue(ReportingStrings.RecommendedDataType, recommendedDataType);
        // A classification level equal to its type's default value writes no row; any other value
        // is written as its ToString text.
        if (classificationLevel != default)
        {
            writer.KeyValue(ReportingStrings.ClassificationLevel, classificationLevel.ToString());
        }
    }

    /// <summary>
    /// One GroupRenderer instance is shared by all plain group entries in Default. It must be
    /// declared before Default: static initializers run in text order, so if it came later, the
    /// dictionary would be built while Group was still null.
    /// </summary>
    private static readonly GroupRenderer Group = new GroupRenderer();

    /// <summary>
    /// Built once, in the static initializer, with a null parent. The collection initializer calls
    /// Add, so a repeated key would throw while the type initializes. The lambdas cast the item to
    /// the model type matching its id; an item whose runtime type doesn't match throws
    /// InvalidCastException when rendered. SchemeRenderer takes a function returning the scheme's
    /// item lists and, for most schemes, a second returning its group list. Only RecordLayoutScheme
    /// and PhysicalStructureScheme pass just the first.
    /// </summary>
    public static ItemRendererRegistry Default { get; } = new ItemRendererRegistry(
        new Dictionary<Guid, IItemRenderer>
        {
            { DdiItemType.ComputationItem, new GenericItemRenderer { IncludeVersionable = false, ExtraContentAsync = (i, w) => w.OtherMaterialsAsync(((ActionActivity)i).ExternalAids, ReportingStrings.ExternalAids) } },
            { DdiItemType.IfThenElse, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.Loop, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.RepeatUntil, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.RepeatWhile, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.Sequence, new GenericItemRenderer { IncludeVersionable = false, ExtraContent = (i, w) => { w.InstrumentSequence((CustomSequenceActivity)i, includeHeader: false); } } },
            { DdiItemType.QuestionConstruct, GenericItemRenderer.Default },
            { DdiItemType.StatementItem, new GenericItemRenderer { ExtraContentAsync = (i, w) =>
            {
                // The cast assumes a StatementActivity, and the statement text is written
                // synchronously before the external aids are started.
                var s = (StatementActivity)i;
                w.BodyText(s.StatementText);
                // The task from OtherMaterialsAsync is returned without being awaited, so the
                // caller awaits it. Only the body text is certain to be written by the time the
                // lambda returns.
                return w.OtherMaterialsAsync(s.ExternalAids, ReportingStrings.ExternalAids);
            } } },
            { DdiItemType.ControlConstructScheme, new ControlConstructSchemeRenderer() },
            { DdiItemType.Category, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.CategoryScheme, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Each category becomes one list entry: the best label, followed by ' - '
                        // and the best description when that is non-empty. Example: label 'Yes'
                        // with description 'Agrees' gives 'Yes - Agrees'; with an empty
                        // description it gives just 'Yes'.
                        foreach (var c in ((CategoryScheme)i).Categories)
                        {
                            var item = w.Context.Best(c.Label);
                            var desc = w.Context.Best(c.Description);
                            if (!string.IsNullOrEmpty(desc)) item = item + " - " + desc;
                            w.ListItem(item);
                        }
                        // Called once after the loop, even when the scheme has no categories. The
                        // category groups are not written here. They are returned through Children
                        // as a ChildCollection whose first argument is null.
                        w.FlushList();
                    },
                    Children = i => new[] { new ChildCollection(null, ((CategoryScheme)i).CategoryGroups) }
                } },
            { DdiItemType.CodeList, new CodeListRenderer() },
            { DdiItemType.CodeListScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((CodeListScheme)i).CodeLists },
                i => ((CodeListScheme)i).CodeListGroups) },
            { DdiItemType.DataCollection, new DataCollectionRenderer() },
            { DdiItemType.DataRelationship, new DataRelationshipRenderer() },
            { DdiItemType.DdiInstance, new DdiInstanceRenderer() },
            { DdiItemType.Group, new GroupItemRenderer() },
            { DdiItemType.SubGroup, new GroupItemRenderer() },
            { DdiItemType.Instrument, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Summary mode: collect the instrument instead of rendering its sequence.
                        if (w.Context.SummarizeInstruments) { w.Context.CollectInstrument((Instrument)i); return; }
                        // Only reached when SummarizeInstruments is off. includeHeader is false
                        // here, as it is for Sequence.
                        w.InstrumentSequence(((Instrument)i).Sequence, includeHeader: false);
                    }
                } },
            { DdiItemType.LogicalProduct, new LogicalProductRenderer() },
            { DdiItemType.PhysicalInstance, new PhysicalInstanceRenderer() },
            { DdiItemType.QuestionBlock, new QuestionBlockRenderer() },
            { DdiItemType.QuestionGrid, new QuestionGridRenderer() },
            { DdiItemType.QuestionItem, new QuestionRenderer() },
            { DdiItemType.ResourcePackage, new ResourcePackageRenderer() },
            { DdiItemType.Variable, new VariableRenderer() },
            { DdiItemType.VariableScheme, new VariableSchemeRenderer() },
            { DdiItemType.VariableStatistic, new VariableStatisticRenderer() },
            { DdiItemType.StudyUnit, new StudyUnitRenderer() },
            { DdiItemType.ConceptualComponent, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.Organization, new OrganizationRenderer() },
            { DdiItemType.Concept, new ConceptRenderer() },
            { DdiItemType.Universe, new UniverseRenderer() },
            { DdiItemType.Instruction, GenericItemRenderer.Default },
            { DdiItemType.PhysicalDataProduct, GenericItemRenderer.Default },
            { DdiItemType.QualityStatement, new QualityStatementRenderer() },
            { DdiItemType.QualityStandard, new QualityStandardRenderer() },
            { DdiItemType.ConceptualVariable, GenericItemRenderer.DescriptiveOnly },
            { DdiItemType.RepresentedVariable, new RepresentedVariableRenderer() },
            { DdiItemType.NCube, GenericItemRenderer.Default },
            { DdiItemType.Archive, new ArchiveRenderer() },
            { DdiItemType.DataCollectionMethodology, GenericItemRenderer.Default },
            { DdiItemType.ProcessingEvent, GenericItemRenderer.Default },
            { DdiItemType.GeneralInstruction, GenericItemRenderer.VersionableOnly },
            { DdiItemType.GenerationInstruction, new GenerationInstructionRenderer() },
            { DdiItemType.Individual, new IndividualRenderer() },
            { DdiItemType.MeasurementItem, new MeasurementRenderer() },
            { DdiItemType.OtherMaterial, new OtherMaterialRenderer() },
            { DdiItemType.UnitType, new GenericItemRenderer
                { ExtraContent = (i, w) => w.KeyValue(ReportingStrings.DefiningConcept, ((UnitType)i).DefiningConcept?.DisplayLabel) } },
            { DdiItemType.InformationClassification, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Writes eight rows in a fixed order. Agency is read through ?., so a
                        // missing agency passes a null value rather than throwing.
                        var ic = (InformationClassification)i;
                        w.KeyValue(ReportingStrings.Type, ic.InformationClassificationType);
                        w.KeyValue(ReportingStrings.Level, ic.LevelOfInformationClassification);
                        w.KeyValue(ReportingStrings.Agency, ic.Agency?.DisplayLabel);
                        w.KeyValue(ReportingStrings.DataHandlingPersonnelRules, ic.DataHandlingPersonnelRules);
                        w.KeyValue(ReportingStrings.DataEncryptionRules, ic.DataEncryptionRules);
                        w.KeyValue(ReportingStrings.DataStorageRules, ic.DataStorageRules);
                        w.KeyValue(ReportingStrings.DisposalRules, ic.DisposalRules);
                        w.KeyValue(ReportingStrings.DataTransferRules, ic.DataTransferRules);
                    }
                } },
            { DdiItemType.PhysicalStructure, UnsupportedTypeRenderer.Instance },
            { DdiItemType.RecordLayout, UnsupportedTypeRenderer.Instance },
            { DdiItemType.ManagedMissingValuesRepresentation, new GenericItemRenderer
                { ExtraContent = (i, w) => { foreach (var r in ((ManagedMissingValuesRepresentation)i).MissingRepresentations) w.ResponseDomain(r); } } },
            { DdiItemType.ManagedTextRepresentation, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Length limits go through KeyValue, while the regular expression goes
                        // through LiteralKeyValue. Other raw strings in this table, such as date
                        // formats, dummy codes, values and bounds, go the same way.
                        var t = (ManagedTextRepresentation)i;
                        w.KeyValue(ReportingStrings.MinimumLength, t.MinLength);
                        w.KeyValue(ReportingStrings.MaximumLength, t.MaxLength);
                        w.LiteralKeyValue(ReportingStrings.RegularExpression, t.Regex);
                        AddManagedRepresentationCommon(w, t.GenericOutputFormat, t.RecommendedDataType, t.ClassificationLevel);
                    }
                } },
            { DdiItemType.ManagedNumericRepresentation, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Numeric type, scale, decimal positions and interval are always written
                        // first, then the optional bounds, then the common rows.
                        var n = (ManagedNumericRepresentation)i;
                        w.KeyValue(ReportingStrings.NumericType, n.NumericType);
                        w.KeyValue(ReportingStrings.Scale, n.Scale);
                        w.KeyValue(ReportingStrings.DecimalPositions, n.DecimalPositions);
                        w.KeyValue(ReportingStrings.Interval, n.Interval);
                        // Each bound and its inclusive flag are written only together, and only
                        // when the bound has a value. Example: Low = 0 with High unset writes Low
                        // '0' and its InclusiveLow row, and no High rows.
                        if (n.Low.HasValue)
                        {
                            w.LiteralKeyValue(ReportingStrings.Low, n.Low.ToString());
                            w.KeyValue(ReportingStrings.InclusiveLow, n.InclusiveLow.ToString());
                        }

                        if (n.High.HasValue)
                        {
                            w.LiteralKeyValue(ReportingStrings.High, n.High.ToString());
                            w.KeyValue(ReportingStrings.InclusiveHigh, n.InclusiveHigh.ToString());
                        }

                        AddManagedRepresentationCommon(w, n.GenericOutputFormat, n.RecommendedDataType, n.ClassificationLevel);
                    }
                } },
            { DdiItemType.ManagedDateTimeRepresentation, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Writes the date-time type, then the format through LiteralKeyValue, then
                        // the common rows.
                        var d = (ManagedDateTimeRepresentation)i;
                        w.KeyValue(ReportingStrings.DateTimeType, d.DateTimeType);
                        w.LiteralKeyValue(ReportingStrings.DateTimeFormat, d.DateFormat);
                        AddManagedRepresentationCommon(w, d.GenericOutputFormat, d.RecommendedDataType, d.ClassificationLevel);
                    }
                } },
            { DdiItemType.ManagedScaleRepresentation, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Writes all four scale numbers unconditionally, each as its ToString
                        // text, followed by the display layout and the common rows.
                        var s = (ManagedScaleRepresentation)i;
                        w.LiteralKeyValue(ReportingStrings.Low, s.Low.ToString());
                        w.LiteralKeyValue(ReportingStrings.High, s.High.ToString());
                        w.LiteralKeyValue(ReportingStrings.MarkedIncrement, s.MarkedIncrement.ToString());
                        w.LiteralKeyValue(ReportingStrings.ValueIncrement, s.ValueIncrement.ToString());
                        w.KeyValue(ReportingStrings.DisplayLayout, s.DisplayLayout);
                        AddManagedRepresentationCommon(w, s.GenericOutputFormat, s.RecommendedDataType, s.ClassificationLevel);
                    }
                } },
            { DdiItemType.ClassificationFamily, new GenericItemRenderer
                { Children = i => new[] { new ChildCollection(null, ((ClassificationFamily)i).ClassificationSeriesItems) } } },
            { DdiItemType.ClassificationSeries, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Writes the context and the classified unit type, the latter through ?.
                        // so a missing unit type yields null. The series' classifications are
                        // returned separately through Children.
                        var cs = (ClassificationSeries)i;
                        w.KeyValue(ReportingStrings.Context, cs.SeriesContext);
                        w.KeyValue(ReportingStrings.UnitTypeClassified, cs.UnitTypeClassified?.DisplayLabel);
                    },
                    Children = i => new[] { new ChildCollection(null, ((ClassificationSeries)i).Classifications) }
                } },
            { DdiItemType.StatisticalClassification, new StatisticalClassificationRenderer() },
            { DdiItemType.ClassificationLevel, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // The dummy code goes through LiteralKeyValue. The defining concept is
                        // reduced to its display label, or null when absent.
                        var cl = (ClassificationLevel)i;
                        w.KeyValue(ReportingStrings.LevelType, cl.LevelTypeCode);
                        w.KeyValue(ReportingStrings.LevelCodeStructure, cl.LevelCodeStructure);
                        w.LiteralKeyValue(ReportingStrings.DummyCode, cl.DummyCode);
                        w.KeyValue(ReportingStrings.DefiningConcept, cl.DefiningConcept?.DisplayLabel);
                    }
                } },
            { DdiItemType.ClassificationItem, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // Writes fourteen rows in a fixed order. The two flags are written as
                        // their ToString text, and the validity bounds are written from their
                        // StringValue.
                        var ci = (ClassificationItem)i;
                        w.LiteralKeyValue(ReportingStrings.Value, ci.Value);
                        w.KeyValue(ReportingStrings.DefiningConcepts, ci.DefiningConcepts);
                        w.KeyValue(ReportingStrings.Includes, ci.Includes);
                        w.KeyValue(ReportingStrings.IncludesAlso, ci.IncludesAlso);
                        w.KeyValue(ReportingStrings.Excludes, ci.Excludes);
                        w.KeyValue(ReportingStrings.ExcludesClassificationItems, ci.ExcludesClassificationItems);
                        w.KeyValue(ReportingStrings.IsGenerated, ci.IsGenerated.ToString());
                        w.KeyValue(ReportingStrings.IsValid, ci.IsValid.ToString());
                        w.LiteralKeyValue(ReportingStrings.ValidFrom, ci.ValidFrom.StringValue);
                        w.LiteralKeyValue(ReportingStrings.ValidTo, ci.ValidTo.StringValue);
                        w.KeyValue(ReportingStrings.FutureEvents, ci.FutureEvents);
                        w.KeyValue(ReportingStrings.ChangesFromPriorVersion, ci.ChangesFromPriorVersion);
                        w.KeyValue(ReportingStrings.Updates, ci.Updates);
                        // Parent is optional: ?. passes null when the item has no parent.
                        w.KeyValue(ReportingStrings.Parent, ci.Parent?.DisplayLabel);
                    }
                } },
            { DdiItemType.ClassificationCorrespondenceTable, new ClassificationCorrespondenceTableRenderer() },
            { DdiItemType.ClassificationIndex, new GenericItemRenderer
                {
                    ExtraContent = (i, w) =>
                    {
                        // The release date row is skipped when ReleaseDate is null.
                        var idx = (ClassificationIndex)i;
                        if (idx.ReleaseDate != null) w.LiteralKeyValue(ReportingStrings.ReleaseDate, idx.ReleaseDate.ToString());
                        w.KeyValue(ReportingStrings.MaintenanceUnit, idx.MaintenanceUnit);
                        w.KeyValue(ReportingStrings.ContactPerson, idx.ContactPerson);
                        // The languages are joined into one value, so ['en', 'fr'] is written as
                        // 'en, fr' and an empty collection gives an empty string.
                        w.KeyValue(ReportingStrings.Languages, string.Join(", ", idx.Languages));
                        w.KeyValue(ReportingStrings.Corrections, idx.Corrections);
                        w.KeyValue(ReportingStrings.CodingInstructions, idx.CodingInstructions);
                    }
                } },
            // Groups
            { DdiItemType.OrganizationGroup, Group },
            { DdiItemType.UniverseGroup, Group },
            { DdiItemType.ConceptGroup, Group },
            { DdiItemType.ConceptualVariableGroup, Group },
            { DdiItemType.InstructionGroup, Group },
            { DdiItemType.InstrumentGroup, Group },
            { DdiItemType.ControlConstructGroup, Group },
            { DdiItemType.CategoryGroup, Group },
            { DdiItemType.CodeListGroup, Group },
            { DdiItemType.VariableGroup, Group },
            { DdiItemType.NCubeGroup, Group },
            { DdiItemType.RepresentedVariableGroup, Group },
            { DdiItemType.QualityStatementGroup, Group },
            { DdiItemType.PhysicalInstanceGroup, Group },
            { DdiItemType.ProcessingEventGroup, Group },
            { DdiItemType.ManagedRepresentationGroup, Group },
            { DdiItemType.UnitTypeGroup, Group },
            { DdiItemType.OtherMaterialGroup, Group },
            { DdiItemType.QuestionGroup, new GroupRenderer { ExtraCollections = i => new System.Collections.IList[] { ((QuestionGroup)i).QuestionGrids, ((QuestionGroup)i).QuestionBlocks } } },
            { DdiItemType.ProcessingInstructionGroup, new GroupRenderer { ExtraCollections = i => new[] { ((ProcessingInstructionGroup)i).GenerationInstructions } } },
            // Schemes
            { DdiItemType.OrganizationScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((OrganizationScheme)i).Organizations, ((OrganizationScheme)i).Individuals },
                i => ((OrganizationScheme)i).OrganizationGroups) },
            { DdiItemType.ConceptScheme, new ConceptSchemeRenderer() },
            { DdiItemType.UniverseScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((UniverseScheme)i).Universes },
                i => ((UniverseScheme)i).UniverseGroups) },
            { DdiItemType.InterviewerInstructionScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((InterviewerInstructionScheme)i).InterviewerInstructions },
                i => ((InterviewerInstructionScheme)i).InstructionGroups) },
            { DdiItemType.RecordLayoutScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((RecordLayoutScheme)i).RecordLayouts }) },
            { DdiItemType.PhysicalStructureScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((PhysicalStructureScheme)i).PhysicalStructures }) },
            { DdiItemType.QualityStatementScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((QualityStatementScheme)i).QualityStatements, ((QualityStatementScheme)i).QualityStandards },
                i => ((QualityStatementScheme)i).QualityStatementGroups) },
            { DdiItemType.ManagedRepresentationScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((ManagedRepresentationScheme)i).ManagedRepresentations },
                i => ((ManagedRepresentationScheme)i).ManagedRepresentationGroups) },
            { DdiItemType.ConceptualVariableScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((ConceptualVariableScheme)i).ConceptualVariables },
                i => ((ConceptualVariableScheme)i).ConceptualVariableGroups) },
            { DdiItemType.RepresentedVariableScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((RepresentedVariableScheme)i).RepresentedVariables },
                i => ((RepresentedVariableScheme)i).RepresentedVariableGroups) },
            { DdiItemType.ProcessingEventScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((ProcessingEventScheme)i).ProcessingEvents },
                i => ((ProcessingEventScheme)i).ProcessingEventGroups) },
            { DdiItemType.NCubeScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((NCubeScheme)i).NCubes },
                i => ((NCubeScheme)i).NCubeGroups) },
            { DdiItemType.InstrumentScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((InstrumentScheme)i).Instruments },
                i => ((InstrumentScheme)i).InstrumentGroups) },
            { DdiItemType.QuestionScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((QuestionScheme)i).Questions, ((QuestionScheme)i).QuestionGrids, ((QuestionScheme)i).QuestionBlocks },
                i => ((QuestionScheme)i).QuestionGroups) },
            { DdiItemType.ProcessingInstructionScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((ProcessingInstructionScheme)i).GeneralInstructions, ((ProcessingInstructionScheme)i).GenerationInstructions },
                i => ((ProcessingInstructionScheme)i).ProcessingInstructionGroups) },
            { DdiItemType.UnitTypeScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((UnitTypeScheme)i).UnitTypes },
                i => ((UnitTypeScheme)i).UnitTypeGroups) },
            { DdiItemType.OtherMaterialScheme, new SchemeRenderer(
                i => new System.Collections.IList[] { ((OtherMaterialScheme)i).OtherMaterials },
                i => ((OtherMaterialScheme)i).OtherMaterialGroups) },
        }, null);
}
