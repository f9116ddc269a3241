/*
 * Turns DDI 3.2 and 3.3 XML elements into model items: generation and general instruction codings,
 * groups, if-else activities, instruments, instrument groups and schemes, interviewer
 * instructions, and a stub getter for instruction groups. Most types come in a set of three
 * methods. A getter that takes an identifier triple returns the item cached in ItemCache under
 * that triple, or it creates, registers and returns an unpopulated stub. A getter that takes an
 * element reads the element's version triple, fetches that cached instance, and calls Populate on
 * it with property events suspended, unless it is already populated. Populate fills the item from
 * the XML and resolves references through the triple getters, so references may appear before
 * their targets are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
	/// <summary>
	/// Fills a generation instruction coding from its element. The JSON-encoded
	/// "extension:ItemName" and "extension:Label" user attributes are parsed into ItemName and
	/// Label and removed from the list, so they are not also stored as plain user attributes. If a
	/// key occurs twice, only the first match is consumed, and the second falls through to
	/// UserAttributes.
	/// </summary>
	internal void Populate(XElement element, GenerationInstructionCoding item)
	{
		AddVersionInfo(element, item);
		List<UserAttribute> obj = GetItemUserAttributes(element, item);
		UserAttribute userAttribute = obj.Where((UserAttribute x) => x.Key.Value == "extension:ItemName").FirstOrDefault();
		if (userAttribute != null)
		{
			item.ItemName.FromJson(userAttribute.Value.Value);
			obj.Remove(userAttribute);
		}
		userAttribute = obj.Where((UserAttribute x) => x.Key.Value == "extension:Label").FirstOrDefault();
		if (userAttribute != null)
		{
			item.Label.FromJson(userAttribute.Value.Value);
			obj.Remove(userAttribute);
		}
		foreach (UserAttribute item2 in obj)
		{
			item.UserAttributes.Add(item2);
		}
		// DDI 3.2 names the inputs SourceQuestion and SourceVariable. Any other schema version
		// uses the Input...Reference names. In both branches a reference that resolves to null is
		// skipped rather than added.
		if (SchemaVersion == DdiSchemaVersion.DDI32)
		{
			foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(element.Elements(NamespaceDataCollection + "SourceQuestion")))
			{
				Question question = GetQuestion(reference);
				if (question != null)
				{
					item.SourceQuestions.Add(question);
				}
			}
			foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(element.Elements(NamespaceDataCollection + "SourceVariable")))
			{
				Variable variable = GetVariable(reference);
				if (variable != null)
				{
					item.SourceVariables.Add(variable);
				}
			}
		}
		else
		{
			foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(element.Elements(NamespaceDataCollection + "InputQuestionReference")))
			{
				Question question = GetQuestion(reference);
				if (question != null)
				{
					item.SourceQuestions.Add(question);
				}
			}
			// Input measurements are read only when the runtime instance is the DDI 3.3
			// deserializer, because GetMeasurement is defined on that subclass.
			if (this is Ddi33Deserializer ddi33Deserializer)
			{
				foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(element.Elements(NamespaceDataCollection + "InputMeasurementReference")))
				{
					Measurement measurement = ddi33Deserializer.GetMeasurement(reference);
					if (measurement != null)
					{
						item.InputMeasurements.Add(measurement);
					}
				}
			}
			foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(element.Elements(NamespaceDataCollection + "InputVariableReference")))
			{
				Variable variable = GetVariable(reference);
				if (variable != null)
				{
					item.SourceVariables.Add(variable);
				}
			}
		}
		// The ExternalInformation element has a different shape per schema version, so a different
		// reader is used for each. Either result is merged into the existing collection rather
		// than replacing it.
		if (SchemaVersion == DdiSchemaVersion.DDI32)
		{
			item.ExternalInformation.Merge(GetOtherMaterials32(element.Elements(NamespaceDataCollection + "ExternalInformation")));
		}
		else
		{
			item.ExternalInformation.Merge(GetOtherMaterialsFromWrappers(element.Elements(NamespaceDataCollection + "ExternalInformation")));
		}
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		PopulateCommandCodeCommands(element.Element(NamespaceReusable + "CommandCode"), item.Command);
		// Aggregation is created only when the element is present; otherwise the item's
		// Aggregation property is left untouched.
		XElement xElement = element.Element(NamespaceDataCollection + "Aggregation");
		if (xElement != null)
		{
			item.Aggregation = new Aggregation();
			item.Aggregation.Method = GetCodeValueType(xElement.Element(NamespaceReusable + "AggregationMethod"));
			// AggregationVariables becomes a new VariableSet that is not taken from ItemCache. It
			// gets its own identity, user attributes and independent and dependent variables, and
			// is attached only if the element exists.
			XElement xElement2 = xElement.Element(NamespaceDataCollection + "AggregationVariables");
			if (xElement2 != null)
			{
				VariableSet variableSet = new VariableSet();
				AddIdentifiableInfo(xElement2, variableSet);
				foreach (UserAttribute item3 in GetItemUserAttributes(xElement2, variableSet))
				{
					variableSet.UserAttributes.Add(item3);
				}
				foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(xElement2.Elements(NamespaceDataCollection + "IndependentVariableReference")))
				{
					Variable variable = GetVariable(reference);
					if (variable != null)
					{
						variableSet.IndependentVariables.Add(variable);
					}
				}
				foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(xElement2.Elements(NamespaceDataCollection + "DependentVariableReference")))
				{
					Variable variable = GetVariable(reference);
					if (variable != null)
					{
						variableSet.DependentVariables.Add(variable);
					}
				}
				item.Aggregation.VariableSet = variableSet;
			}
		}
		// IsPopulated is set last, after every child reference has been resolved or stubbed.
		item.IsPopulated = true;
	}

	/// <summary>
	/// Returns null for a null triple. Repeated calls with the same triple return the same cached
	/// instance, so every reference shares one object.
	/// </summary>
	private GeneralInstructionCoding GetGeneralInstructionCoding(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<GeneralInstructionCoding>(triple, out var item))
		{
			return item;
		}
		item = new GeneralInstructionCoding
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// A cached instance that is already populated is returned as is, so an element read twice is
	/// not parsed twice.
	/// </summary>
	public GeneralInstructionCoding GetGeneralInstructionCoding(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		GeneralInstructionCoding generalInstructionCoding = GetGeneralInstructionCoding(versionInfo);
		if (generalInstructionCoding.IsPopulated)
		{
			return generalInstructionCoding;
		}
		// Events are suspended around Populate so the many property assignments do not raise
		// individual change notifications.
		generalInstructionCoding.SuspendPropertyEvents();
		Populate(element, generalInstructionCoding);
		generalInstructionCoding.ResumePropertyEvents();
		return generalInstructionCoding;
	}

	/// <summary>
	/// Uses the same ItemName and Label extraction from user attributes as the generation coding
	/// above, but reads only Description and the command code.
	/// </summary>
	internal void Populate(XElement element, GeneralInstructionCoding item)
	{
		AddVersionInfo(element, item);
		List<UserAttribute> obj = GetItemUserAttributes(element, item);
		UserAttribute userAttribute = obj.Where((UserAttribute x) => x.Key.Value == "extension:ItemName").FirstOrDefault();
		if (userAttribute != null)
		{
			item.ItemName.FromJson(userAttribute.Value.Value);
			obj.Remove(userAttribute);
		}
		userAttribute = obj.Where((UserAttribute x) => x.Key.Value == "extension:Label").FirstOrDefault();
		if (userAttribute != null)
		{
			item.Label.FromJson(userAttribute.Value.Value);
			obj.Remove(userAttribute);
		}
		foreach (UserAttribute item2 in obj)
		{
			item.UserAttributes.Add(item2);
		}
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		PopulateCommandCodeCommands(element.Element(NamespaceReusable + "CommandCode"), item.Command);
		item.IsPopulated = true;
	}

	/// <summary>
	/// Null triples yield null; otherwise this returns the shared cached Group, creating an
	/// unpopulated one on first sight.
	/// </summary>
	private Group GetGroup(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<Group>(triple, out var item))
		{
			return item;
		}
		item = new Group
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// Populates the cached group only once; a later call for the same version triple returns the
	/// filled instance.
	/// </summary>
	public Group GetGroup(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		Group group = GetGroup(versionInfo);
		if (group.IsPopulated)
		{
			return group;
		}
		group.SuspendPropertyEvents();
		Populate(element, group);
		group.ResumePropertyEvents();
		return group;
	}

	/// <summary>
	/// Each user attribute is routed by key. Known extension keys go to typed properties, and
	/// everything else is kept in UserAttributes. For the scalar keys, a repeated key overwrites
	/// the earlier value, while "extension:GeneralDataFormat" accumulates every occurrence.
	/// </summary>
	internal void Populate(XElement element, Group item)
	{
		AddVersionInfo(element, item);
		foreach (UserAttribute item2 in GetItemUserAttributes(element, item))
		{
			switch (item2.Key.Value)
			{
			case "extension:RelatedGroupTypes":
			{
				// The value is a JSON array of annotations. Nulls are ignored, dates are read as
				// UTC, and identifiers pass through IdentifierConverter. Malformed JSON throws
				// from JsonConvert and aborts Populate before IsPopulated is set.
				ObservableCollection<RelatedItemAnnotation> collection = JsonConvert.DeserializeObject<ObservableCollection<RelatedItemAnnotation>>(item2.Value.Value, new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore,
					DateTimeZoneHandling = DateTimeZoneHandling.Utc,
					Converters = { new IdentifierConverter() }
				});
				item.RelatedGroupTypes.Merge(collection);
				break;
			}
			case "extension:InformationClassificationType":
				item.InformationClassificationType = item2.Value;
				break;
			case "extension:LevelOfInformationClassification":
				item.LevelOfInformationClassification = item2.Value;
				break;
			case "extension:GeneralDataFormat":
				item.GeneralDataFormat.Add(item2.Value);
				break;
			case "extension:TypeOfItem":
				item.TypeOfItem = item2.Value;
				break;
			default:
				item.UserAttributes.Add(item2);
				break;
			}
		}
		PopulateStudyBase(item, element);
		// Each relationship is read from an element attribute keyed by the given dimension name,
		// such as "time" or "panel".
		item.TimeRelationship = GetSillyGroupRelationshipFromAttribute<TimeGroupRelationship>(element, "time");
		item.InstrumentRelationship = GetSillyGroupRelationshipFromAttribute<InstrumentGroupRelationship>(element, "instrument");
		item.PanelRelationship = GetSillyGroupRelationshipFromAttribute<PanelGroupRelationship>(element, "panel");
		item.GeographyRelationship = GetSillyGroupRelationshipFromAttribute<GeographyGroupRelationship>(element, "geography");
		item.DataSetRelationship = GetSillyGroupRelationshipFromAttribute<DataSetGroupRelationship>(element, "dataSet");
		item.LanguageRelationship = GetSillyGroupRelationshipFromAttribute<LanguageGroupRelationship>(element, "language");
		// Every child element is offered to AddReferenceOrInline. It receives the reference
		// element name with a triple resolver and the inline element name with an element
		// resolver, so both referenced and inline study units and subgroups are collected in
		// document order.
		foreach (XElement item3 in element.Elements())
		{
			AddReferenceOrInline(item.StudyUnits, item3, NamespaceReusable + "StudyUnitReference", (Ixvoria.Renbetra.Model.Utility.IdentifierTriple id) => GetStudyUnit(id), NamespaceStudyUnit + "StudyUnit", (XElement x) => GetStudyUnit(x));
			// DDI 3.2 uses the group namespace's SubGroupReference and SubGroup. Later versions
			// use a reusable GroupReference and nested Group elements, and both are still stored
			// as SubGroups.
			if (SchemaVersion == DdiSchemaVersion.DDI32)
			{
				AddReferenceOrInline(item.SubGroups, item3, NamespaceGroup + "SubGroupReference", (Ixvoria.Renbetra.Model.Utility.IdentifierTriple id) => GetSubGroup(id), NamespaceGroup + "SubGroup", (XElement x) => GetSubGroup(x));
			}
			else
			{
				AddReferenceOrInline(item.SubGroups, item3, NamespaceReusable + "GroupReference", (Ixvoria.Renbetra.Model.Utility.IdentifierTriple id) => GetSubGroup(id), NamespaceGroup + "Group", (XElement x) => GetSubGroup(x));
			}
		}
		item.IsPopulated = true;
	}

	/// <summary>
	/// This stub getter is internal rather than private, so other parts of the deserializer can
	/// resolve if-else references to the cached instance.
	/// </summary>
	internal CustomIfElseActivity GetIfElseActivity(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<CustomIfElseActivity>(triple, out var item))
		{
			return item;
		}
		item = new CustomIfElseActivity
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// Populates the cached if-else activity only if it has not been filled yet.
	/// </summary>
	public CustomIfElseActivity GetIfElseActivity(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		CustomIfElseActivity customIfElseActivity = GetIfElseActivity(versionInfo);
		if (customIfElseActivity.IsPopulated)
		{
			return customIfElseActivity;
		}
		customIfElseActivity.SuspendPropertyEvents();
		Populate(element, customIfElseActivity);
		customIfElseActivity.ResumePropertyEvents();
		return customIfElseActivity;
	}

	/// <summary>
	/// Builds the if-else activity: parameters, bindings, external aids, an optional interviewer
	/// instruction, names, and an ordered list of branches.
	/// </summary>
	internal void Populate(XElement element, CustomIfElseActivity item)
	{
		AddVersionInfo(element, item);
		foreach (UserAttribute item2 in GetItemUserAttributes(element, item))
		{
			item.UserAttributes.Add(item2);
		}
		item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
		item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
		item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));
		// External aids are read with the reader for the current schema version. Under any version
		// other than DDI 3.2 or 3.3, these elements are ignored.
		foreach (XElement item3 in element.Elements(NamespaceDataCollection + "ExternalAid"))
		{
			if (SchemaVersion == DdiSchemaVersion.DDI32)
			{
				item.ExternalAids.Add(GetOtherMaterial32(item3));
			}
			else if (SchemaVersion == DdiSchemaVersion.DDI33)
			{
				item.ExternalAids.Add(GetOtherMaterialsFromWrapper(item3));
			}
		}
		// Only the first InterviewerInstructionReference is used, and it resolves to a cached stub
		// that may be populated later.
		XElement xElement = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
		if (xElement != null)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = GetReference(xElement);
			InterviewerInstruction otherInterviewerInstruction = GetInterviewerInstruction(triple);
			item.OtherInterviewerInstruction = otherInterviewerInstruction;
		}
		PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
		PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		// Branch 0 is the If branch. It is always added, even when ThenConstructReference is
		// missing or points to a non-sequence, in which case ChildSequence stays unset.
		CustomIfElseBranchActivity customIfElseBranchActivity = new CustomIfElseBranchActivity();
		PopulateCommandCodeType(element.Element(NamespaceDataCollection + "IfCondition"), customIfElseBranchActivity.Condition);
		TypedIdTriple typedReference = GetTypedReference(element.Element(NamespaceDataCollection + "ThenConstructReference"));
		if (typedReference != null && typedReference.ItemType == DdiItemType.Sequence)
		{
			customIfElseBranchActivity.ChildSequence = GetSequence(typedReference.CompositeId);
		}
		item.Branches.Add(customIfElseBranchActivity);
		// Each ElseIf adds a branch in document order. For example, an If with two ElseIf elements
		// and an Else gives branches 0 (If), 1 and 2 (ElseIf), and 3 (Else).
		foreach (XElement item4 in element.Elements(NamespaceDataCollection + "ElseIf"))
		{
			customIfElseBranchActivity = new CustomIfElseBranchActivity();
			PopulateCommandCodeType(item4.Element(NamespaceDataCollection + "IfCondition"), customIfElseBranchActivity.Condition);
			typedReference = GetTypedReference(item4.Element(NamespaceDataCollection + "ThenConstructReference"));
			if (typedReference != null && typedReference.ItemType == DdiItemType.Sequence)
			{
				customIfElseBranchActivity.ChildSequence = GetSequence(typedReference.CompositeId);
			}
			item.Branches.Add(customIfElseBranchActivity);
		}
		// The Else branch has no condition and is added only when its reference is a sequence.
		// Without it, the branch count equals 1 plus the number of ElseIf elements.
		TypedIdTriple typedReference2 = GetTypedReference(element.Element(NamespaceDataCollection + "ElseConstructReference"));
		if (typedReference2 != null && typedReference2.ItemType == DdiItemType.Sequence)
		{
			CustomIfElseBranchActivity customIfElseBranchActivity2 = new CustomIfElseBranchActivity();
			customIfElseBranchActivity2.ChildSequence = GetSequence(typedReference2.CompositeId);
			item.Branches.Add(customIfElseBranchActivity2);
		}
		item.IsPopulated = true;
	}

	/// <summary>
	/// Returns the shared cached Instrument for a triple, or null when the triple is null.
	/// </summary>
	private Instrument GetInstrument(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<Instrument>(triple, out var item))
		{
			return item;
		}
		item = new Instrument
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// Populates an instrument once per version triple; inline instruments in schemes come through
	/// here.
	/// </summary>
	public Instrument GetInstrument(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		Instrument instrument = GetInstrument(versionInfo);
		if (instrument.IsPopulated)
		{
			return instrument;
		}
		instrument.SuspendPropertyEvents();
		Populate(element, instrument);
		instrument.ResumePropertyEvents();
		return instrument;
	}

	/// <summary>
	/// Fills an instrument's names, type, external locations and root sequence.
	/// </summary>
	internal void Populate(XElement element, Instrument item)
	{
		AddVersionInfo(element, item);
		foreach (UserAttribute item2 in GetItemUserAttributes(element, item))
		{
			item.UserAttributes.Add(item2);
		}
		PopulateInternationalString(element, NamespaceDataCollection + "InstrumentName", item.ItemName);
		PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		item.Type = GetCodeValueType(element.Element(NamespaceDataCollection + "TypeOfInstrument"));
		// Each location is parsed as a relative or absolute URI. Text that Uri.TryCreate rejects
		// is dropped silently, so the result may hold fewer locations than there are elements.
		foreach (XElement item3 in element.Elements(NamespaceDataCollection + "ExternalInstrumentLocation"))
		{
			if (Uri.TryCreate(item3.Value, UriKind.RelativeOrAbsolute, out var result))
			{
				item.ExternalInstrumentLocations.Add(result);
			}
		}
		// Only a control construct reference typed as a Sequence is kept; any other construct type
		// leaves item.Sequence unchanged.
		XElement element2 = element.Element(NamespaceDataCollection + "ControlConstructReference");
		TypedIdTriple typedReference = GetTypedReference(element2);
		if (typedReference != null && typedReference.ItemType == DdiItemType.Sequence)
		{
			item.Sequence = GetSequence(typedReference.CompositeId);
		}
		item.IsPopulated = true;
	}

	/// <summary>
	/// Null triples give null; other triples give the single cached InstrumentGroup for that
	/// identity.
	/// </summary>
	private InstrumentGroup GetInstrumentGroup(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<InstrumentGroup>(triple, out var item))
		{
			return item;
		}
		item = new InstrumentGroup
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// Fills the cached instrument group only on the first read of its element.
	/// </summary>
	public InstrumentGroup GetInstrumentGroup(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		InstrumentGroup instrumentGroup = GetInstrumentGroup(versionInfo);
		if (instrumentGroup.IsPopulated)
		{
			return instrumentGroup;
		}
		instrumentGroup.SuspendPropertyEvents();
		Populate(element, instrumentGroup);
		instrumentGroup.ResumePropertyEvents();
		return instrumentGroup;
	}

	/// <summary>
	/// Shared filling for versionable groups. Element names are built from the prefix, so
	/// "Instrument" reads TypeOfInstrumentGroup and InstrumentGroupName in the given namespace.
	/// This method does not set IsPopulated; its callers do after adding their own children.
	/// </summary>
	internal void PopulateGroupBase(XElement element, IVersionableGroup item, XNamespace xname, string groupNamePrefix)
	{
		AddVersionInfo(element, item);
		foreach (UserAttribute item2 in GetItemUserAttributes(element, item))
		{
			item.UserAttributes.Add(item2);
		}
		item.TypeOfGroup = GetCodeValueType(element.Element(xname + "TypeOf" + groupNamePrefix + "Group"));
		PopulateInternationalString(element, xname + groupNamePrefix + "GroupName", item.ItemName);
		PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		XName name = NamespaceReusable + "ConceptReference";
		XName name2 = NamespaceReusable + "UniverseReference";
		// Concept groups keep their concept and universe references in the concept namespace under
		// Grouping... names instead of the reusable ones.
		if (item.ItemType == DdiItemType.ConceptGroup)
		{
			name = NamespaceConcept + "GroupingConceptReference";
			name2 = NamespaceConcept + "GroupingUniverseReference";
		}
		foreach (Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference in GetReferences(element.Elements(name2)))
		{
			Universe universe = GetUniverse(reference);
			if (universe != null)
			{
				item.Universes.Add(universe);
			}
		}
		// Only the first concept reference element is read, so a group holds at most one concept.
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple reference2 = GetReference(element.Element(name));
		item.Concept = GetConcept(reference2);
		item.Subjects.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Subject")));
		item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));
	}

	/// <summary>
	/// Adds member instruments and nested instrument groups from reference elements only, keeping
	/// document order. Inline definitions are not read here.
	/// </summary>
	internal void Populate(XElement element, InstrumentGroup item)
	{
		PopulateGroupBase(element, item, NamespaceDataCollection, "Instrument");
		foreach (XElement item2 in element.Elements())
		{
			if (item2.Name == NamespaceDataCollection + "InstrumentReference")
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple id = GetReference(item2);
				item.Items.Add(GetInstrument(id));
			}
			else if (item2.Name == NamespaceDataCollection + "InstrumentGroupReference")
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple id2 = GetReference(item2);
				item.ChildGroups.Add(GetInstrumentGroup(id2));
			}
		}
		item.IsPopulated = true;
	}

	/// <summary>
	/// This stub getter is protected, so subclasses share the same cache lookup for instrument
	/// schemes.
	/// </summary>
	protected InstrumentScheme GetInstrumentScheme(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<InstrumentScheme>(triple, out var item))
		{
			return item;
		}
		item = new InstrumentScheme
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// Populates the cached scheme once; repeated reads return the same filled object.
	/// </summary>
	public InstrumentScheme GetInstrumentScheme(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		InstrumentScheme instrumentScheme = GetInstrumentScheme(versionInfo);
		if (instrumentScheme.IsPopulated)
		{
			return instrumentScheme;
		}
		instrumentScheme.SuspendPropertyEvents();
		Populate(element, instrumentScheme);
		instrumentScheme.ResumePropertyEvents();
		return instrumentScheme;
	}

	/// <summary>
	/// Collects instruments and instrument groups from both references and inline elements, in
	/// document order. A reference whose triple is null is skipped, while an inline element is
	/// fully populated through its element getter.
	/// </summary>
	internal void Populate(XElement element, InstrumentScheme item)
	{
		AddVersionInfo(element, item);
		foreach (UserAttribute item2 in GetItemUserAttributes(element, item))
		{
			item.UserAttributes.Add(item2);
		}
		PopulateInternationalString(element, NamespaceDataCollection + "InstrumentSchemeName", item.ItemName);
		PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		foreach (XElement item3 in element.Elements())
		{
			if (item3.Name == NamespaceDataCollection + "InstrumentReference")
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = GetReference(item3);
				if (triple != null)
				{
					item.Instruments.Add(GetInstrument(triple));
				}
			}
			else if (item3.Name == NamespaceDataCollection + "Instrument")
			{
				item.Instruments.Add(GetInstrument(item3));
			}
			else if (item3.Name == NamespaceDataCollection + "InstrumentGroupReference")
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple2 = GetReference(item3);
				if (triple2 != null)
				{
					item.InstrumentGroups.Add(GetInstrumentGroup(triple2));
				}
			}
			else if (item3.Name == NamespaceDataCollection + "InstrumentGroup")
			{
				item.InstrumentGroups.Add(GetInstrumentGroup(item3));
			}
		}
		item.IsPopulated = true;
	}

	/// <summary>
	/// This stub getter is protected so subclasses can resolve instructions to the shared cached
	/// instance.
	/// </summary>
	protected InterviewerInstruction GetInterviewerInstruction(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<InterviewerInstruction>(triple, out var item))
		{
			return item;
		}
		item = new InterviewerInstruction
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}

	/// <summary>
	/// Populates an interviewer instruction on its first read only.
	/// </summary>
	public InterviewerInstruction GetInterviewerInstruction(XElement element)
	{
		Ixvoria.Renbetra.Model.Utility.IdentifierTriple versionInfo = GetVersionInfo(element);
		InterviewerInstruction interviewerInstruction = GetInterviewerInstruction(versionInfo);
		if (interviewerInstruction.IsPopulated)
		{
			return interviewerInstruction;
		}
		interviewerInstruction.SuspendPropertyEvents();
		Populate(element, interviewerInstruction);
		interviewerInstruction.ResumePropertyEvents();
		return interviewerInstruction;
	}

	/// <summary>
	/// Instruction text is read as dynamic text into Instructions, alongside the usual name, label
	/// and description.
	/// </summary>
	internal void Populate(XElement element, InterviewerInstruction item)
	{
		AddVersionInfo(element, item);
		foreach (UserAttribute item2 in GetItemUserAttributes(element, item))
		{
			item.UserAttributes.Add(item2);
		}
		PopulateInternationalString(element, NamespaceDataCollection + "InstructionName", item.ItemName);
		PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
		PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
		PopulateDynamicText(element, NamespaceDataCollection + "InstructionText", item.Instructions);
		item.IsPopulated = true;
	}

	/// <summary>
	/// Stub getter for instruction groups, which are stored in ItemCache as InstructionGroup. A
	/// null triple gives null.
	/// </summary>
	private InstructionGroup GetInterviewerInstructionGroup(Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple)
	{
		if (triple == null)
		{
			return null;
		}
		if (ItemCache.TryGetItem<InstructionGroup>(triple, out var item))
		{
			return item;
		}
		item = new InstructionGroup
		{
			CompositeId = triple,
			IsPopulated = false
		};
		ItemCache[triple] = item;
		return item;
	}
}
