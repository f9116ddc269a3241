using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region SubGroup

        /// <summary>
        /// Fills a SubGroup from its XML element. Recognised "extension:" user attributes are
        /// routed to typed properties; every other attribute is kept in UserAttributes so nothing
        /// read is lost. IsPopulated is set only at the end, so a failure partway leaves the item
        /// marked unpopulated.
        /// </summary>
        internal void Populate(XElement element, SubGroup item)
        {
            AddVersionInfo(element, item);

            var itemUserAttributes = GetItemUserAttributes(element, item);
            foreach (var userAttribute in itemUserAttributes)
            {
                // Keys are compared by exact, case-sensitive string equality, so a key differing
                // only in case falls through to the generic UserAttributes list.
                if (userAttribute.Key.Value == "extension:RelatedGroupTypes")
                {
                    // The value is a JSON array of annotations. Null members are ignored, times
                    // are read as UTC, and identifiers go through IdentifierConverter. Malformed
                    // JSON throws from here and aborts population of the whole item.
                    var relatedGroupTypes =
                        JsonConvert.DeserializeObject<ObservableCollection<RelatedItemAnnotation>>(userAttribute.Value.Value,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                                Converters = { new IdentifierConverter() }
                            });
                    // Merge adds to whatever RelatedGroupTypes already holds, so repeated
                    // attributes with this key accumulate rather than replace each other.
                    item.RelatedGroupTypes.Merge(relatedGroupTypes);
                }
                else if (userAttribute.Key.Value == "extension:ResourcePackageReferences")
                {
                    // The value is a JSON array of URN strings. FromUrns turns each into an
                    // identifier triple, and entries it cannot turn into one come back null and
                    // are dropped by the Where.
                    var resourcePackageUrns = JsonConvert.DeserializeObject<List<string>>(userAttribute.Value.Value);
                    var triples = resourcePackageUrns.FromUrns().Where(id => id != null);
                    foreach (var triple in triples)
                    {                        
                        // Each package resolves through the cache, so the same URN listed in
                        // several places yields one shared instance. A URN repeated within this
                        // list is added once per occurrence.
                        item.ResourcePackages.Add(GetResourcePackage(triple));
                    }
                }
                else if (userAttribute.Key.Value == "extension:InformationClassificationType")
                {                
                    // Single-valued, so the last attribute with this key wins. GeneralDataFormat
                    // below is a collection and keeps every occurrence.
                    item.InformationClassificationType = userAttribute.Value;
                }
                else if (userAttribute.Key.Value == "extension:LevelOfInformationClassification")
                {
                    item.LevelOfInformationClassification = userAttribute.Value;
                }
                else if (userAttribute.Key.Value == "extension:GeneralDataFormat")
                {                    
                    item.GeneralDataFormat.Add(userAttribute.Value);
                }
                else if (userAttribute.Key.Value == "extension:TypeOfItem")
                {
                    item.TypeOfItem = userAttribute.Value;
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            // Shared study properties are filled before the child loop. The loop only adds study
            // units and subgroups, so it can rely on the base fields already being set.
            PopulateStudyBase(item, element);
            // Each child is offered to both handlers. A child that matches neither a reference nor
            // an inline element name is skipped by both calls.
            foreach (var child in element.Elements())
            {
                AddReferenceOrInline(item.StudyUnits,
                    child,
                    NamespaceReusable + "StudyUnitReference", id => GetStudyUnit(id),
                    NamespaceStudyUnit + "StudyUnit", x => GetStudyUnit(x));

                // Subgroups are present in Group, but should be covered by StudyBase.
                AddReferenceOrInline(item.SubGroups,
                    child,
                    NamespaceGroup + "SubGroupReference", id => GetSubGroup(id),
                    NamespaceGroup + "SubGroup", x => GetSubGroup(x));

            }

            item.IsPopulated = true;
        }

        #endregion

        #region UniverseClass

        /// <summary>
        /// Creates a stub version of UniverseClass for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for UniverseClass</param>
        /// <returns>UniverseClass</returns>
        protected Universe GetUniverse(IdentifierTriple triple)
        {
            // A null triple gives a null result instead of a cached stub. Callers that add the
            // result straight into a collection without checking can therefore add null entries.
            if (triple == null)
                return null;

            Universe item = null;
            // The cache lookup is by triple. An existing entry is returned as it stands, populated
            // or not, so every reference to one identifier shares a single object.
            if (ItemCache.TryGetItem<Universe>(triple, out item))
                return item;

            // The stub is cached before it is populated. A later lookup, including one reached
            // through a cyclic reference during population, gets this same object instead of
            // recursing forever.
            item = new Universe { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }

        public Universe GetUniverse(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUniverse(triple);
            // An already populated item is returned without re-reading the element. If the same
            // identifier appears inline twice, only the first occurrence's content is used.
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a Universe from XML. Sub-universes can come either inline or by reference, and
        /// both kinds end up in SubUniverses.
        /// </summary>
        internal void Populate(XElement element, Universe item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceConcept + "UniverseName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // If the isInclusive attribute is absent, the universe is treated as inclusive. A
            // value that is not a valid xs:boolean makes the explicit bool? cast throw.
            item.IsInclusive = (bool?)element.Attributes("isInclusive").FirstOrDefault() ?? true;

            // Where the defining concept reference lives depends on the schema version: the
            // Concept namespace for 3.2 and the Reusable namespace for 3.3. Under any other
            // version, no concept is read.
            IdentifierTriple reference = null;
            // This may break things, as potentially the concept could not be set.
            // It may be better to have a nullable here and only set the Concept if not null.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
                reference = GetReference(element.Element(NamespaceConcept + "DefiningConceptReference"));
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
                reference = GetReference(element.Element(NamespaceReusable + "DefiningConceptReference"));
            if (reference != null)
                item.DefiningConcept = GetConcept(reference);

            foreach (var child in element.Elements(NamespaceConcept + "SubUniverseClass"))
            {
                // Inline sub-universes go through the full element path, so they are populated
                // recursively and cached like any other universe.
                var value = GetUniverse(child);
                if (value != null)
                    item.SubUniverses.Add(value);
            }

            foreach (var child in element.Elements(NamespaceConcept + "SubUniverseClassReference"))
            {
                var id = GetReference(child);
                // References that cannot be resolved to a triple are skipped, so no null entry
                // reaches SubUniverses.
                if (id == null) continue;
                item.SubUniverses.Add(GetUniverse(id));
            }                        
            item.IsPopulated = true;
        }

        #endregion

        #region UniverseGroup

        /// <summary>
        /// Creates a stub version of UniverseGroup for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for UniverseGroup</param>
        /// <returns>UniverseGroup</returns>
        private UniverseGroup GetUniverseGroup(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            UniverseGroup item = null;
            if (ItemCache.TryGetItem<UniverseGroup>(triple, out item))
                return item;

            item = new UniverseGroup { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public UniverseGroup GetUniverseGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUniverseGroup(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a UniverseGroup. Universe references are read in two separate places: from
        /// GroupingUniverseReference into Universes, and from UniverseReference into Items.
        /// </summary>
        internal void Populate(XElement element, UniverseGroup item)
        {
            this.AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            item.TypeOfGroup = GetCodeValueType(element.Element(NamespaceConcept + "TypeOfUniverseGroup"));
            PopulateInternationalString(element, NamespaceConcept + "UniverseGroupName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            foreach (var child in element.Elements(NamespaceConcept + "GroupingUniverseReference"))
            {
                var universe = this.GetReference(child);
                // This adds without a null check. A reference that resolves to no triple puts null
                // into Universes.
                item.Universes.Add(GetUniverse(universe));
            }

            var conceptRef = element.Element(NamespaceConcept + "GroupingConceptReference");
            var id = GetReference(conceptRef);
            if (id != null)
            {
                item.Concept = GetConcept(id);
            }
            item.Subjects.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Subject")));
            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            // A single pass over the children keeps document order within Items and ChildGroups.
            // Other child names are ignored here.
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "UniverseReference")
                {
                    var trip = GetReference(child);
                    item.Items.Add(GetUniverse(trip));
                }
                else if (child.Name == NamespaceConcept + "UniverseGroupReference")
                {
                    var trip = GetReference(child);
                    // A group that refers to itself gets its own cached instance back as a child,
                    // not a copy.
                    item.ChildGroups.Add(GetUniverseGroup(trip));
                }
            }
            item.IsPopulated = true;
        }

        #endregion

        #region UniverseScheme

        /// <summary>
        /// Creates a stub version of UniverseScheme for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for UniverseScheme</param>
        /// <returns>UniverseScheme</returns>
        protected UniverseScheme GetUniverseScheme(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            UniverseScheme item = null;
            if (ItemCache.TryGetItem<UniverseScheme>(triple, out item))
                return item;

            item = new UniverseScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public UniverseScheme GetUniverseScheme(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUniverseScheme(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a UniverseScheme. Universes and groups may be given inline or by reference, and
        /// both forms land in the same collections in document order.
        /// </summary>
        internal void Populate(XElement element, UniverseScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceConcept + "UniverseSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "UniverseReference")
                {
                    var trip = GetReference(child);
                    if (trip == null)
                        continue;
                    item.Universes.Add(GetUniverse(trip));
                }
                else if (child.Name == NamespaceConcept + "Universe")
                {
                    // Inline universes are fully populated through the element overload.
                    // Referenced ones may stay as unpopulated stubs until their own element is
                    // read.
                    item.Universes.Add(GetUniverse(child));
                }
                else if (child.Name == NamespaceConcept + "UniverseGroupReference")
                {
                    var trip = GetReference(child);
                    item.UniverseGroups.Add(GetUniverseGroup(trip));
                }
                else if (child.Name == NamespaceConcept + "UniverseGroup")
                {
                    item.UniverseGroups.Add(GetUniverseGroup(child));
                }
            }

            item.IsPopulated = true;
        }

        #endregion

        #region CustomUntilActivity

        /// <summary>
        /// Creates a stub version of CustomUntilActivity for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for CustomUntilActivity</param>
        /// <returns>CustomUntilActivity</returns>
        internal CustomUntilActivity GetUntilActivity(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            CustomUntilActivity item = null;
            if (ItemCache.TryGetItem<CustomUntilActivity>(triple, out item))
                return item;

            item = new CustomUntilActivity { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public CustomUntilActivity GetUntilActivity(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUntilActivity(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a CustomUntilActivity: its parameters, bindings, external aids, instruction,
        /// names, the until condition and its child construct.
        /// </summary>
        internal void Populate(XElement element, CustomUntilActivity item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));
            foreach (var child in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // The external aid shape differs by schema version: 3.2 holds the material
                // directly, while 3.3 wraps it. Under any other version, aids are skipped.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                    item.ExternalAids.Add(GetOtherMaterial32(child));
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(child));
            }

            var conReference = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (conReference != null)
            {
                var trip = GetReference(conReference);
                var value = GetInterviewerInstruction(trip);
                item.OtherInterviewerInstruction = value;
            }
            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            PopulateCommandCodeType(element.Element(NamespaceDataCollection + "UntilCondition"), item.Condition);

            // Only a referenced construct whose type is Sequence becomes ChildSequence. A
            // reference of any other type is silently ignored.
            var refChild = GetTypedReference(element.Element(NamespaceDataCollection + "UntilConstructReference"));
            if (refChild != null && refChild.ItemType == DdiItemType.Sequence)
            {
                item.ChildSequence = GetSequence(refChild.CompositeId);
            }
            item.IsPopulated = true;
        }

        #endregion

        #region Variable

        /// <summary>
        /// Creates a stub version of Variable for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for Variable</param>
        /// <returns>Variable</returns>
        private Variable GetVariable(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            Variable item = null;
            if (ItemCache.TryGetItem<Variable>(triple, out item))
                return item;

            item = new Variable { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public Variable GetVariable(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetVariable(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a Variable. Layout and frequency user attributes are taken into typed properties
        /// and are not kept in UserAttributes, unless their value fails to parse, in which case the
        /// attribute is kept as an ordinary user attribute.
        /// </summary>
        internal void Populate(XElement element, Variable item)
        {
            this.AddVersionInfo(element, item);

            // The frequency flags are held as nullable locals. They are applied only inside the
            // representation block below, and only when an attribute actually supplied them, so a
            // variable without VariableRepresentation keeps its defaults.
            bool? shouldCalculateFrequenciesForValidValues = null;
            bool? shouldCalculateFrequenciesForInvalidValues = null;

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                // Attributes with a null key can be neither matched nor stored, so they are
                // dropped.
                if (userAttribute.Key != null)
                {
                    // The value must parse as an int, for example "12" sets ArrayPosition to 12.
                    // Anything else, such as "12.0", goes to UserAttributes instead.
                    if (userAttribute.Key.Value == Variable.ArrayPositionKey && int.TryParse(userAttribute.Value.Value, out var arrayPosition))
                    {
                        item.ArrayPosition = arrayPosition;
                    }
                    else if (userAttribute.Key.Value == Variable.StartPositionKey && int.TryParse(userAttribute.Value.Value, out var startPosition))
                    {
                        item.StartPosition = startPosition;
                    }
                    else if (userAttribute.Key.Value == Variable.EndPositionKey && int.TryParse(userAttribute.Value.Value, out var endPosition))
                    {
                        item.EndPosition = endPosition;
                    }
                    else if (userAttribute.Key.Value == Variable.WidthKey && int.TryParse(userAttribute.Value.Value, out var width))
                    {
                        item.Width = width;
                    }
                    else if (userAttribute.Key.Value == Variable.StorageFormatKey)
                    {
                        item.StorageFormat = userAttribute.Value;
                    }
                    else if (userAttribute.Key.Value == Variable.ShouldCalculateFrequenciesForValidValuesKey && bool.TryParse(userAttribute.Value.Value, out var calcValid))
                    {
                        shouldCalculateFrequenciesForValidValues = calcValid;
                    }
                    else if (userAttribute.Key.Value == Variable.ShouldCalculateFrequenciesForInvalidValuesKey && bool.TryParse(userAttribute.Value.Value, out var calcInvalid))
                    {
                        shouldCalculateFrequenciesForInvalidValues = calcInvalid;
                    }
                    else
                    {
                        item.UserAttributes.Add(userAttribute);
                    }
                }
            }

            // When no explicit valid-values flag was given, it falls back to a FrequencyDisplay
            // attribute kept in UserAttributes. A value of exactly "All" gives true, and any other
            // value gives false.
            if (shouldCalculateFrequenciesForValidValues == null)
            {
                var ua = item.UserAttributes.FirstOrDefault(x => x.Key?.Value == "midus.wisc.edu:FrequencyDisplay");
                if (ua != null)
                {
                    shouldCalculateFrequenciesForValidValues = ua.Value?.Value == "All";
                }
            }

            PopulateInternationalString(element, NamespaceLogical + "VariableName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var child in element.Elements(NamespaceReusable + "SourceVariableReference"))
            {
                var trip = GetReference(child);
                if (trip == null)
                    continue;
                var value = GetVariable(trip);
                item.SourceVariables.Add(value);
            }

            XElement reference = null;
            // This may break things, as potentially the concept could not be set.
            // It may be better to have a nullable here and only set the Concept if not null.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
                reference = element.Element(NamespaceLogical + "RepresentedVariableReference");
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
                reference = element.Element(NamespaceReusable + "RepresentedVariableReference");
            // GetReference is called even when the element is absent. The triple null check below
            // then covers both a missing element and an unreadable reference.
            IdentifierTriple triple = GetReference(reference);
            if (triple != null)
                item.RepresentedVariable = GetRepresentedVariable(triple);

            // ConceptualVariable
            reference = element.Element(NamespaceReusable + "ConceptualVariableReference");

            triple = GetReference(reference);
            if (triple != null)
                item.ConceptualVariable = GetConceptualVariable(triple);

            foreach (var child in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                var trip = GetReference(child);
                if (trip == null)
                    continue;
                var uni = GetUniverse(trip);
                item.Universes.Add(uni);
            }

            reference = element.Element(NamespaceReusable + "ConceptReference");

            triple = GetReference(reference);
            if (triple != null)
                item.Concept = GetConcept(triple);

            // Unit types and measurements are read only by the 3.3 deserializer subtype. Other
            // schema versions leave UnitType and SourceMeasurements untouched.
            if (this is Ddi33Deserializer ddi33)
            {
                var unitTypeRef = element.Element(NamespaceReusable + "UnitTypeReference");
                var trip = GetReference(unitTypeRef);
                if (trip != null)
                    item.UnitType = ddi33.GetUnitType(trip);
            }

            foreach (var child in element.Elements(NamespaceReusable + "QuestionReference"))
            {
                var trip = GetTypedReference(child);
                if (trip == null)
                    continue;
                // Each question reference is routed by its declared item type into one of three
                // lists. Types other than these three are skipped.
                if (trip.ItemType == DdiItemType.QuestionItem)
                {
                    var value = GetQuestion(trip.CompositeId);
                    item.SourceQuestions.Add(value);
                }
                if (trip.ItemType == DdiItemType.QuestionGrid)
                {
                    var value = GetQuestionGrid(trip.CompositeId);
                    item.SourceQuestionGrids.Add(value);
                }
                if (trip.ItemType == DdiItemType.QuestionBlock)
                {
                    var value = GetQuestionBlock(trip.CompositeId);
                    item.SourceQuestionBlocks.Add(value);
                }
            }

            if (this is Ddi33Deserializer ddi33a)
            {
                foreach (var child in element.Elements(NamespaceReusable + "MeasurementReference"))
                {
                    var trip = GetReference(child);
                    if (trip == null)
                        continue;
                    var value = ddi33a.GetMeasurement(trip);
                    if (value != null)
                        item.SourceMeasurements.Add(value);
                }
            }

            item.ResponseUnit = (string) element.Element(NamespaceLogical + "SourceUnit");
            item.AnalysisUnit = (string) element.Element(NamespaceReusable + "AnalysisUnit");
            // Missing flags default to false. A present value that is not a valid xs:boolean makes
            // the cast throw.
            item.IsGeographic = (bool?) element.Attribute("isGeographic") ?? false;
            item.IsTemporal = (bool?) element.Attribute("isTemporal") ?? false;
            // Kept in a local so the numeric representation read later can copy the same weight
            // flag.
            var isWeight = (bool?) element.Attribute("isWeight") ?? false;
            item.IsWeight = isWeight;

            var representation = element.Element(NamespaceLogical + "VariableRepresentation");
            if (representation != null)
            {
                item.Role = GetCodeValueType(representation.Element(NamespaceLogical + "VariableRole"));
                var additivityElement = representation.Attribute("additivity");
                if (additivityElement != null)
                {
                    // An additivity value that fails to parse leaves the item's existing value.
                    // TryParse is case-sensitive here, so "sum" does not match "Sum".
                    var additivity = AdditivityType.Unspecified;
                    if (Enum.TryParse(additivityElement.Value, out additivity))
                        item.Additivity = additivity;
                }

                reference = representation.Element(NamespaceReusable + "WeightVariableReference");

                triple = GetReference(reference);
                if (triple != null)
                    item.WeightVariableReference = GetVariable(triple);

                reference = representation.Element(NamespaceReusable + "ProcessingInstructionReference");
                var trip = GetTypedReference(reference);
                if (trip != null)
                {
                    if (trip.ItemType == DdiItemType.GeneralInstruction)
                    {
                        item.ProcessingInstructionGeneral = GetGeneralInstructionCoding(trip.CompositeId);
                    }
                    else if (trip.ItemType == DdiItemType.GenerationInstruction)
                    {
                        item.ProcessingInstructionGeneration = GetGenerationInstructionCoding(trip.CompositeId);
                    }
                }

                reference = representation.Element(NamespaceLogical + "ImputationReference");

                triple = GetReference(reference);
                if (triple != null)
                    item.Imputation = GetGeneralInstructionCoding(triple);

                // Note that only one of these elements will be present.
                var codeRepresentationElement = representation.Element(NamespaceReusable + "CodeRepresentation");
                if (codeRepresentationElement != null)
                {
                    item.CodeRepresentation = GetCodeDomainType(codeRepresentationElement);
                }

                var dateTimeRepresentationElement = representation.Element(NamespaceReusable + "DateTimeRepresentation");
                if (dateTimeRepresentationElement != null)
                {
                    item.DateTimeRepresentation = GetDateTimeDomainType(dateTimeRepresentationElement);
                }

                var numericRepresentationElement = representation.Element(NamespaceReusable + "NumericRepresentation");
                if (numericRepresentationElement != null)
                {
                    item.NumericRepresentation = GetNumericDomainType(numericRepresentationElement);
                    // A numeric representation is given the variable's isWeight flag so the two
                    // agree. Other representation kinds do not receive it.
                    item.NumericRepresentation.IsWeight = isWeight;
                }

                var textRepresentationElement = representation.Element(NamespaceReusable + "TextRepresentation");
                if (textRepresentationElement != null)
                {
                    item.TextRepresentation = GetTextDomainType(textRepresentationElement);
                }

                var missingValuesRef = representation.Element(NamespaceLogical + "MissingValuesReference");

                triple = GetReference(missingValuesRef);
                if (triple != null)
                    item.MissingValues = GetManagedMissingValuesRepresentation(triple);

                item.MeasurementUnit = (string) representation.Element(NamespaceReusable + "MeasurementUnit");
                var ams = (string) representation.Element(NamespaceReusable + "AggregationMethod");
                var am = AggregationMethodType.Unspecified;
                // A missing AggregationMethod element yields null, TryParse fails, and the current
                // value is kept.
                if (Enum.TryParse(ams, out am))
                    item.AggregationMethod = am;
                if (shouldCalculateFrequenciesForValidValues != null)
                    item.ShouldCalculateFrequenciesForValidValues = shouldCalculateFrequenciesForValidValues.Value;
                if (shouldCalculateFrequenciesForInvalidValues != null)
                    item.ShouldCalculateFrequenciesForInvalidValues = shouldCalculateFrequenciesForInvalidValues.Value;
            }

            // A measurement unit that is missing or whitespace-only falls back to the one on the
            // active representation, and may still end up null.
            if (string.IsNullOrWhiteSpace(item.MeasurementUnit))
            {
                item.MeasurementUnit = item?.ActiveRepresentation?.MeasurementUnit?.Value;
            }

            item.IsPopulated = true;
        }
        #endregion

        #region VariableGroup

        /// <summary>
        /// Creates a stub version of VariableGroup for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for VariableGroup</param>
        /// <returns>VariableGroup</returns>
        private VariableGroup GetVariableGroup(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            VariableGroup item = null;
            if (ItemCache.TryGetItem<VariableGroup>(triple, out item))
                return item;

            item = new VariableGroup { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public VariableGroup GetVariableGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetVariableGroup(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// The shared group fields are filled using the Logical namespace with a "Variable" prefix.
        /// Only references are accepted as children; inline variables are not read here.
        /// </summary>
        internal void Populate(XElement element, VariableGroup item)
        {
            this.PopulateGroupBase(element, item, NamespaceLogical, "Variable");

            foreach (var child in element.Elements())
            {
                // Both calls see every child, and each adds only when the child matches its own
                // element name.
                this.AddReference(item.Items,
                    child,
                    NamespaceReusable + "VariableReference", id => GetVariable(id));

                this.AddReference(item.ChildGroups,
                    child,
                    NamespaceLogical + "VariableGroupReference", id => GetVariableGroup(id));
            }
            item.IsPopulated = true;
        }

        #endregion

        #region VariableScheme

        /// <summary>
        /// Creates a stub version of VariableScheme for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for VariableScheme</param>
        /// <returns>VariableScheme</returns>
        protected VariableScheme GetVariableScheme(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            VariableScheme item = null;
            if (ItemCache.TryGetItem<VariableScheme>(triple, out item))
                return item;

            item = new VariableScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }

        #endregion
    }
}
