/*
 * Reads XML elements into the model's DDI objects, building on Ddi32Deserializer and overriding
 * several of its readers. Almost every item type follows one pattern: a triple-based getter
 * returns the instance already held in the shared ItemCache or stores a new unpopulated stub, and
 * an element-based getter fetches that instance and fills it through the matching Populate, but
 * only if it is not populated yet. Because references and inline definitions resolve to one cached
 * object per triple, a reference read before its definition is completed when the inline element
 * is met. Populate methods read version info, then user attributes, names, and type-specific
 * children, and set IsPopulated last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Items created here go into the inherited ItemCache keyed by identifier triple, so a later
    /// lookup with an equal triple, from this class's readers, returns the same instance.
    /// </summary>
    public class Ddi33Deserializer : Ddi32Deserializer
    {
        /// <summary>
        /// Set33Namespaces runs before any other member can be called, so whatever it sets is in
        /// place before the first element name is built from NamespaceReusable, NamespaceLogical,
        /// NamespaceConcept and the others.
        /// </summary>
        public Ddi33Deserializer()
        {
            Set33Namespaces();
        }

        /// <summary>
        /// Typed wrapper over ItemCache.TryGetItem that every triple-based getter below uses as its
        /// first step; on a hit the cached instance is returned unchanged, whatever its IsPopulated
        /// state.
        /// </summary>
        private bool TryGetItem<T>(IdentifierTriple triple, out T item) where T : class, IVersionable, new()
        {
            return ItemCache.TryGetItem(triple, out item);
        }

        /// <summary>
        /// Creates a new CodeValue and applies 3.3-specific attribute handling.
        /// </summary>
        internal override CodeValue GetCodeValueType(XElement element)
        {
            // A missing element yields null rather than an empty CodeValue, so callers can pass an
            // Element(...) result straight in and an absent code leaves the target property null.
            if (element == null)
            {
                return null;
            }

            // Value is the element's text content, and each attribute goes through the string
            // conversion on XAttribute, which gives null for an absent attribute. Example: an
            // ExternalComplianceCode element with text A and only controlledVocabularyID X gives
            // Value A, CodeListId X, and null for Language, the other list fields and OtherValue.
            var value = new CodeValue()
            {
                Value = (string)element,
                Language = (string)element.Attribute(XNamespace.Xml + "lang"),
                CodeListId = (string)element.Attribute("controlledVocabularyID"),
                CodeListName = (string)element.Attribute("controlledVocabularyName"),
                CodeListAgency = (string)element.Attribute("controlledVocabularyAgencyName"),
                CodeListVersion = (string)element.Attribute("controlledVocabularyVersionID"),
                OtherValue = (string)element.Attribute("otherValue"),
                CodeListUrn = (string)element.Attribute("controlledVocabularyURN")
            };

            return value;
        }

        /// <summary>
        /// The base reader fills the common fields first; this override only adds the unit type
        /// taken from the reusable UnitTypeReference child.
        /// </summary>
        internal override void Populate(XElement element, ConceptualVariable item)
        {
            base.Populate(element, item);

            var refElement = element.Element(NamespaceReusable + "UnitTypeReference");
            var unitTypeReference = GetReference(refElement);
            // UnitType is assigned only when the reference gives a triple, so a missing reference
            // keeps whatever the base reader left there; the value is the cached UnitType, a stub
            // until its own element is read.
            if (unitTypeReference != null)
            {
                item.UnitType = GetUnitType(unitTypeReference);
            }

            // Marks the item complete; the element-based getters test this flag to decide whether
            // Populate runs at all.
            item.IsPopulated = true;
        }

        /// <summary>
        /// Same extension as the ConceptualVariable override: base fields first, then the optional
        /// unit type from UnitTypeReference.
        /// </summary>
        internal override void Populate(XElement element, RepresentedVariable item)
        {
            base.Populate(element, item);

            var refElement = element.Element(NamespaceReusable + "UnitTypeReference");
            var unitTypeReference = GetReference(refElement);
            if (unitTypeReference != null)
            {
                item.UnitType = GetUnitType(unitTypeReference);
            }

            item.IsPopulated = true;
        }

        // ── QualityStatement ──

        internal override void Populate(XElement element, QualityStatement item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            // Three extension keys are decoded back into typed properties and are not copied into
            // UserAttributes; every other key, including unrecognised extension keys, is kept in
            // UserAttributes unchanged and in order.
            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                // Load special user attributes back to properties.
                if (userAttribute.Key.Value == "extension:GatheredConceptIdentifiers")
                {
                    var json = userAttribute.Value.Value;
                    // The attribute value is a JSON array of URN strings. FromUrns turns each into
                    // an identifier and the Where drops those it returns as null, so Merge
                    // receives only usable ids; a two-entry array where only the first URN parses
                    // adds one id.
                    var accessKeys = JsonConvert.DeserializeObject<List<string>>(json);
                    item.GatheredQualityConceptIds.Merge(
                        Utility.Extensions.FromUrns(accessKeys)
                        .Where(id => id != null));
                }
                else if (userAttribute.Key.Value == "extension:IncludedStatisticalConceptIdentifiers")
                {
                    var json = userAttribute.Value.Value;
                    var accessKeys = JsonConvert.DeserializeObject<List<string>>(json);
                    // Same decoding as the gathered concept ids above, merged into
                    // IncludedStatisticalConceptIds instead.
                    item.IncludedStatisticalConceptIds.Merge(
                        Utility.Extensions.FromUrns(accessKeys)
                        .Where(id => id != null));
                }
                else if (userAttribute.Key.Value == "extension:StandardUsed")
                {
                    // This key holds one item URN as plain text, not a JSON array; ParseItemUrn
                    // turns it into a reference and GetOtherMaterial33 returns the other material
                    // for it.
                    var reference = ParseItemUrn(userAttribute.Value.Value);
                    item.StandardUsed = GetOtherMaterial33(reference);
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            // The name comes from QualityStatementName rather than the generic Name element, which
            // is why the three describable fields are read here instead of through
            // PopulateDescribable.
            PopulateInternationalString(element, NamespaceReusable + "QualityStatementName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // The inline standard is read first and the reference second, so when both are present
            // the referenced standard is the one kept; when neither is present Standard keeps its
            // previous value.
            var standardElement = element.Element(NamespaceReusable + "QualityStandard");
            if (standardElement != null)
            {
                item.Standard = GetQualityStandard(standardElement);
            }

            var standardRefElement = element.Element(NamespaceReusable + "QualityStandardReference");
            if (standardRefElement != null)
            {
                var triple = GetReference(standardRefElement);
                item.Standard = GetQualityStandard(triple);
            }

            PopulateStructuredString(element, NamespaceReusable + "OtherStatementOfQuality", item.OtherQualityStatement);

            // Each Compliance element becomes a new, uncached QualityStatementItem appended in
            // document order, so two identical Compliance elements give two entries.
            foreach (var statementElement in element.Elements(NamespaceReusable + "Compliance"))
            {
                var statementItem = new QualityStatementItem();

                statementItem.ComplianceConcept = GetConcept(
                    GetReference(statementElement.Element(NamespaceReusable + "ComplianceConceptReference")));

                // Null when ExternalComplianceCode is absent, because GetCodeValueType returns
                // null for a null element.
                statementItem.ExternalComplianceCode = GetCodeValueType(
                    statementElement.Element(NamespaceReusable + "ExternalComplianceCode"));

                PopulateStructuredString(
                    statementElement,
                    NamespaceReusable + "ComplianceDescription",
                    statementItem.ComplianceDescription);

                item.Items.Add(statementItem);
            }

            // Set last, after every child has been read; the element getters use it to skip repeat
            // population.
            item.IsPopulated = true;
        }

        // ── QualityStandard ──

        internal override void Populate(XElement element, QualityStandard item)
        {
            // Mirrors the QualityStatement reader: version info first, then user attributes, where
            // extension:ConceptScheme is turned back into a ConceptScheme link and every other
            // attribute is kept.
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                if (userAttribute.Key.Value == "extension:ConceptScheme")
                {
                    // The attribute carries one item URN; GetConceptScheme resolves the parsed
                    // reference to the scheme object.
                    var reference = ParseItemUrn(userAttribute.Value.Value);
                    item.ConceptScheme = GetConceptScheme(reference);
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            PopulateInternationalString(element, NamespaceReusable + "QualityStandardName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // StandardUsed is read as a wrapper of other materials; the result is assigned to
            // OtherMaterial, replacing any earlier value rather than merging with it.
            item.OtherMaterial = GetOtherMaterialsFromWrapper(
                element.Element(NamespaceReusable + "StandardUsed"));

            // Every ComplianceDefinition child is converted by GetComplianceDefinition and
            // appended in document order.
            foreach (var requirement in element.Elements(NamespaceReusable + "ComplianceDefinition"))
            {
                var definition = GetComplianceDefinition(requirement);
                item.Definitions.Add(definition);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Builds a fresh ComplianceDefinition that is not cached, so each call returns a new
        /// object even for identical XML.
        /// </summary>
        private ComplianceDefinition GetComplianceDefinition(XElement element)
        {
            var item = new ComplianceDefinition();

            PopulateStructuredString(
                element,
                NamespaceReusable + "ComplianceRequirements",
                item.ComplianceRequirements);

            // One pass over the children; if ComplianceConceptReference or ExternalComplianceCode
            // appears more than once, the last occurrence overwrites the earlier ones.
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "ComplianceConceptReference")
                {
                    item.ComplianceConcept = GetConcept(GetReference(child));
                }
                else if (child.Name == NamespaceReusable + "ExternalComplianceCode")
                {
                    item.ExternalComplianceCode = GetCodeValueType(child);
                }
            }

            return item;
        }

        // ── StatisticalClassification ──

        internal StatisticalClassification GetStatisticalClassification(IdentifierTriple triple)
        {
            // A null triple returns null at once, so a reference that resolves to nothing leaves
            // the caller with null. Otherwise the cached classification is returned, or a stub
            // with IsPopulated false is created.
            if (triple == null)
            {
                return null;
            }

            StatisticalClassification item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new StatisticalClassification() { CompositeId = triple, IsPopulated = false };
            // Storing the stub now means a classification referenced before its inline definition,
            // and that definition when it is read, end up as one object.
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Public entry for an inline element: the triple from GetVersionInfo selects the cached or
        /// stub instance, and Populate runs only when that instance has not been filled yet, so
        /// reading the same element twice fills it once.
        /// </summary>
        public StatisticalClassification GetStatisticalClassification(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetStatisticalClassification(triple);

            if (item.IsPopulated)
            {
                return item;
            }

            // Populate runs between SuspendPropertyEvents and ResumePropertyEvents; every element
            // getter in this class keeps that same pairing around its Populate call.
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, StatisticalClassification item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            // The flag records whether extension:VariantsOf was present, so the later child scan
            // skips VariantOfReference elements and VariantsOf is not filled from both sources.
            var userAttributes = GetItemUserAttributes(element, item);
            var variantsOfFromAttr = false;

            foreach (var userAttribute in userAttributes)
            {
                if (userAttribute.Key.Value == "extension:VariantsOf")
                {
                    variantsOfFromAttr = true;
                    var json = userAttribute.Value.Value;
                    var accessKeys = JsonConvert.DeserializeObject<List<string>>(json);
                    // Each decoded URN resolves through the triple getter, so variants arrive as
                    // cached instances, stubs if their own elements have not been read yet.
                    foreach (var id in Utility.Extensions.FromUrns(accessKeys).Where(id => id != null))
                    {
                        item.VariantsOf.Add(GetStatisticalClassification(id));
                    }
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Properties
            item.ReleaseDate = PopulateDate(element, NamespaceLogical + "ReleaseDate", item.ReleaseDate);
            // PopulateDate reuses the existing Date or creates one, so both ReleaseDate and
            // TerminationDate are non-null after these calls even when their elements are missing.
            item.TerminationDate = PopulateDate(element, NamespaceLogical + "TerminationDate", item.TerminationDate);
            // The nullable bool conversion gives null for a missing element and ?? turns that into
            // false; text that is not a valid xs:boolean makes the conversion throw
            // FormatException, which ends this read.
            item.IsCurrent = (bool?)element.Element(NamespaceLogical + "IsCurrent") ?? false;

            // Each MaintenanceUnitReference adds one organization in document order;
            // ContactPersonReference below follows the same rule and also resolves through
            // GetOrganization.
            foreach (var maintenanceUnitElement in element.Elements(NamespaceLogical + "MaintenanceUnitReference"))
            {
                var triple = GetReference(maintenanceUnitElement);
                item.MaintenanceUnit.Add(GetOrganization(triple));
            }

            foreach (var contactPersonElement in element.Elements(NamespaceLogical + "ContactPersonReference"))
            {
                var triple = GetReference(contactPersonElement);
                item.ContactPerson.Add(GetOrganization(triple));
            }

            PopulateStructuredString(element, NamespaceLogical + "LegalBase", item.LegalBase);

            // Each reusable Publication wrapper yields other materials that are merged into the
            // existing Publications collection.
            item.Publications.Merge(
                GetOtherMaterialsFromWrappers(
                    element.Elements(NamespaceReusable + "Publication")));

            PopulateInternationalString(element, NamespaceReusable + "Copyright", item.Copyright);
            // Same missing-means-false rule as IsCurrent.
            item.IsDisseminationAllowed = (bool?)element.Element(NamespaceLogical + "IsDisseminationAllowed") ?? false;

            // Level contexts
            foreach (var levelContextElement in element.Elements(NamespaceLogical + "LevelContext"))
            {
                // A fresh LevelContext per LevelContext element, appended in document order;
                // LevelNumber defaults to 1 when the LevelNumber child is missing.
                var levelContext = new LevelContext();
                levelContext.LevelNumber = (int?)levelContextElement.Element(NamespaceLogical + "LevelNumber") ?? 1;

                // One pass accepts the level and items either by reference or inline; a later
                // level child overwrites an earlier one, while items accumulate in document order.
                foreach (var levelChild in levelContextElement.Elements())
                {
                    if (levelChild.Name == NamespaceLogical + "ClassificationLevelReference")
                    {
                        var levelRef = GetReference(levelChild);
                        // A reference that gives no triple is skipped, so neither Level nor Items
                        // is set from it.
                        if (levelRef != null)
                        {
                            levelContext.Level = GetClassificationLevel(levelRef);
                        }
                    }
                    else if (levelChild.Name == NamespaceLogical + "ClassificationLevel")
                    {
                        levelContext.Level = GetClassificationLevel(levelChild);
                    }
                    else if (levelChild.Name == NamespaceLogical + "ClassificationItemReference")
                    {
                        var itemRef = GetReference(levelChild);
                        if (itemRef != null)
                        {
                            levelContext.Items.Add(GetClassificationItem(itemRef));
                        }
                    }
                    else if (levelChild.Name == NamespaceLogical + "ClassificationItem")
                    {
                        levelContext.Items.Add(GetClassificationItem(levelChild));
                    }
                }

                item.LevelContexts.Add(levelContext);
            }

            // Index references (inline in 3.3)
            foreach (var indexElement in element.Elements())
            {
                // A single pass over all children keeps index entries in document order across
                // reference and inline forms and also picks up the single-valued links, where the
                // last occurrence of each wins.
                if (indexElement.Name == NamespaceLogical + "ClassificationIndexReference")
                {
                    var indexRef = GetReference(indexElement);
                    if (indexRef != null)
                    {
                        item.Index.Add(GetClassificationIndex(indexRef));
                    }
                }
                else if (indexElement.Name == NamespaceLogical + "ClassificationIndex")
                {
                    // An inline index is populated immediately through the element getter, while a
                    // reference above only yields the cached instance or a stub.
                    item.Index.Add(GetClassificationIndex(indexElement));
                }
                else if (indexElement.Name == NamespaceLogical + "PredecessorReference")
                {
                    var predRef = GetReference(indexElement);
                    if (predRef != null)
                    {
                        // Predecessor, Successor and DerivedFrom resolve through the same triple
                        // getter as this item, so a chain of classifications links to shared
                        // objects.
                        item.Predecessor = GetStatisticalClassification(predRef);
                    }
                }
                else if (indexElement.Name == NamespaceLogical + "SuccessorReference")
                {
                    var succRef = GetReference(indexElement);
                    if (succRef != null)
                    {
                        item.Successor = GetStatisticalClassification(succRef);
                    }
                }
                else if (indexElement.Name == NamespaceLogical + "DerivedFromReference")
                {
                    var derivedRef = GetReference(indexElement);
                    if (derivedRef != null)
                    {
                        item.DerivedFrom = GetStatisticalClassification(derivedRef);
                    }
                }
                else if (!variantsOfFromAttr && indexElement.Name == NamespaceLogical + "VariantOfReference")
                {
                    // Reached only when no extension:VariantsOf attribute was found, so variants
                    // come from exactly one source.
                    var variantRef = GetReference(indexElement);
                    if (variantRef != null)
                    {
                        item.VariantsOf.Add(GetStatisticalClassification(variantRef));
                    }
                }
            }

            // Version tracking
            item.IsVersion = (bool?)element.Element(NamespaceLogical + "IsVersion") ?? false;
            // Like IsVersion above, IsUpdate, IsFloating and UpdatesAllowed read a missing element
            // as false.
            item.IsUpdate = (bool?)element.Element(NamespaceLogical + "IsUpdate") ?? false;
            item.IsFloating = (bool?)element.Element(NamespaceLogical + "IsFloating") ?? false;

            PopulateStructuredString(element, NamespaceLogical + "ChangesFromPreceding", item.ChangesFromPreceding);
            item.UpdatesAllowed = (bool?)element.Element(NamespaceLogical + "UpdatesAllowed") ?? false;
            PopulateStructuredString(element, NamespaceLogical + "PermissibleUpdates", item.PermissibleUpdates);
            PopulateStructuredString(element, NamespaceLogical + "Updates", item.Updates);
            PopulateStructuredString(element, NamespaceLogical + "VariantChangesFromBase", item.VariantChangesFromBase);
            PopulateStructuredString(element, NamespaceLogical + "VariantPurpose", item.VariantPurpose);

            // Set last, after all children and links have been read.
            item.IsPopulated = true;
        }

        /// <summary>
        /// Parses an AnyDate string into the model's Date class,
        /// preserving the original text for round-trip fidelity.
        /// </summary>
        private Date PopulateDate(XElement parent, XName name, Date date)
        {
            // A null date is replaced by a new Date, so this method never returns null; an
            // existing instance is reused, keeping any values already on it.
            if (date == null)
            {
                date = new Date();
            }

            var text = (string)parent.Element(name);
            // StringValue is assigned only when the element exists, so a missing element leaves
            // the Date's existing StringValue untouched; this method assigns nothing else on the
            // Date.
            if (text != null)
            {
                date.StringValue = text;
            }

            return date;
        }

        // ── ClassificationSeries ──

        private ClassificationSeries GetClassificationSeries(IdentifierTriple triple)
        {
            // Same cache-or-stub lookup, for series; the ClassificationFamily reader calls it for
            // each ClassificationSeriesReference.
            if (triple == null)
            {
                return null;
            }

            ClassificationSeries item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new ClassificationSeries() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public ClassificationSeries GetClassificationSeries(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetClassificationSeries(triple);

            // A series already filled, for example by an earlier inline element with the same
            // triple, is returned without reading this element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ClassificationSeries item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            // ClassificationSeries has no extension keys to decode, so every user attribute is
            // kept.
            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Properties
            item.SeriesContext = GetCodeValueType(element.Element(NamespaceLogical + "SeriesContext"));
            // If GetReference gives no triple, GetUnitType returns null and UnitTypeClassified
            // ends up null.
            item.UnitTypeClassified = GetUnitType(GetReference(element.Element(NamespaceLogical + "UnitTypeClassifiedReference")));

            // SubjectArea and, below, Keyword code values are merged into the existing
            // collections.
            item.SubjectAreas.Merge(GetCodeValueTypes(element.Elements(NamespaceLogical + "SubjectArea")));

            foreach (var ownerElement in element.Elements(NamespaceLogical + "OwnerReference"))
            {
                // Each OwnerReference adds one organization in document order.
                item.Owners.Add(GetOrganization(GetReference(ownerElement)));
            }

            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            // Classifications may be listed by reference or inline; both resolve to the cached
            // classification for the triple, and the single pass keeps their document order.
            foreach (var classElement in element.Elements())
            {
                if (classElement.Name == NamespaceReusable + "StatisticalClassificationReference")
                {
                    var classRef = GetReference(classElement);
                    if (classRef != null)
                    {
                        item.Classifications.Add(GetStatisticalClassification(classRef));
                    }
                }
                else if (classElement.Name == NamespaceLogical + "StatisticalClassification")
                {
                    item.Classifications.Add(GetStatisticalClassification(classElement));
                }
            }

            // When the current classification reference gives no triple, the triple getter returns
            // null and CurrentClassification is cleared.
            item.CurrentClassification = GetStatisticalClassification(
                GetReference(element.Element(NamespaceLogical + "CurrentStatisticalClassificationReference")));

            item.IsPopulated = true;
        }
        // ── ClassificationLevel ──

        private ClassificationLevel GetClassificationLevel(IdentifierTriple triple)
        {
            // Level lookup used by level contexts and by correspondence tables for their source
            // and target levels; a null triple gives null.
            if (triple == null)
            {
                return null;
            }

            ClassificationLevel item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new ClassificationLevel() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public ClassificationLevel GetClassificationLevel(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetClassificationLevel(triple);

            // Returns a level already filled without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ClassificationLevel item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            // Levels have no extension keys here; every user attribute is kept.
            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Properties
            item.LevelTypeCode = GetCodeValueType(element.Element(NamespaceLogical + "LevelCodeType"));
            // Note that the LevelCodeType element feeds LevelTypeCode above; LevelCodeStructure
            // maps by the same name. Both are null when their elements are missing.
            item.LevelCodeStructure = GetCodeValueType(element.Element(NamespaceLogical + "LevelCodeStructure"));
            PopulateStructuredString(element, NamespaceLogical + "DummyCode", item.DummyCode);
            // The defining concept reference is read from the reusable namespace, unlike the other
            // level fields, which come from the logical namespace.
            item.DefiningConcept = GetConcept(GetReference(element.Element(NamespaceReusable + "DefiningConceptReference")));

            item.IsPopulated = true;
        }

        // ── ClassificationItem ──

        private ClassificationItem GetClassificationItem(IdentifierTriple triple)
        {
            // Item lookup shared by level contexts, index entries, correspondence maps and the
            // item reader's own parent, successor and excluded links, so all of them point at one
            // object per triple.
            if (triple == null)
            {
                return null;
            }

            ClassificationItem item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new ClassificationItem() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public ClassificationItem GetClassificationItem(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetClassificationItem(triple);

            // An item already populated is returned as it is; otherwise this element fills the
            // instance that earlier references may already hold.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Value is taken from the ItemCode text; the string conversion gives null when ItemCode is
        /// missing.
        /// </summary>
        internal void Populate(XElement element, ClassificationItem item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Properties
            item.Value = (string)element.Element(NamespaceLogical + "ItemCode");

            // One pass handles four reference kinds: defining concepts, excluded items and
            // successor items accumulate in order, while a repeated
            // ParentClassificationItemReference overwrites Parent with the last one.
            foreach (var childElement in element.Elements())
            {
                if (childElement.Name == NamespaceReusable + "DefiningConceptReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.DefiningConcepts.Add(GetConcept(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "ExcludedClassificationItemReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        // Excluded and successor items come from the same cache as this item, so
                        // an item read inline later fills these same objects.
                        item.ExcludesClassificationItems.Add(GetClassificationItem(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "SuccessorClassificationItemReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.SuccessorItems.Add(GetClassificationItem(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "ParentClassificationItemReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.Parent = GetClassificationItem(triple);
                    }
                }
            }

            PopulateStructuredString(element, NamespaceLogical + "Includes", item.Includes);
            PopulateStructuredString(element, NamespaceLogical + "IncludesAlso", item.IncludesAlso);
            PopulateStructuredString(element, NamespaceLogical + "Excludes", item.Excludes);
            // IsGenerated and IsValid read a missing element as false.
            item.IsGenerated = (bool?)element.Element(NamespaceLogical + "IsGenerated") ?? false;
            item.IsValid = (bool?)element.Element(NamespaceLogical + "IsValid") ?? false;

            // ValidFrom and ValidTo are always non-null Dates after these calls, because
            // PopulateDate creates one when needed.
            item.ValidFrom = PopulateDate(element, NamespaceLogical + "ValidFrom", item.ValidFrom);
            item.ValidTo = PopulateDate(element, NamespaceLogical + "ValidTo", item.ValidTo);

            PopulateStructuredString(element, NamespaceLogical + "FutureEvents", item.FutureEvents);
            PopulateStructuredString(element, NamespaceLogical + "ChangesFromPriorVersion", item.ChangesFromPriorVersion);
            PopulateStructuredString(element, NamespaceLogical + "Updates", item.Updates);

            // Case laws are plain objects built per element and not cached; the name comes from
            // the logical namespace and the description from the reusable one.
            foreach (var caseLawElement in element.Elements(NamespaceLogical + "CaseLaw"))
            {
                var caseLaw = new CaseLaw();
                PopulateInternationalString(caseLawElement, NamespaceLogical + "CaseLawName", caseLaw.Name);
                PopulateStructuredString(caseLawElement, NamespaceReusable + "Description", caseLaw.Description);
                caseLaw.CaseLawDate = PopulateDate(caseLawElement, NamespaceLogical + "CaseLawDate", caseLaw.CaseLawDate);
                item.CaseLaws.Add(caseLaw);
            }

            item.IsPopulated = true;
        }
        // ── ClassificationIndex ──

        private ClassificationIndex GetClassificationIndex(IdentifierTriple triple)
        {
            // Index lookup used by the StatisticalClassification reader for both reference and
            // inline index children.
            if (triple == null)
            {
                return null;
            }

            ClassificationIndex item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new ClassificationIndex() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public ClassificationIndex GetClassificationIndex(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetClassificationIndex(triple);

            // An index already filled is returned without re-reading the element.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ClassificationIndex item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Properties
            item.ReleaseDate = PopulateDate(element, NamespaceLogical + "ReleaseDate", item.ReleaseDate);

            // A single pass gathers maintenance units, contact people and languages in document
            // order; references that give no triple are skipped.
            foreach (var childElement in element.Elements())
            {
                if (childElement.Name == NamespaceLogical + "MaintenanceUnitReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.MaintenanceUnit.Add(GetOrganization(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "ContactPersonReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.ContactPerson.Add(GetOrganization(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "Languages")
                {
                    // Each Languages element adds its text content as one entry.
                    var lang = (string)childElement;
                    item.Languages.Add(lang);
                }
            }

            item.Publications.Merge(
                GetOtherMaterialsFromWrappers(
                    element.Elements(NamespaceReusable + "Publication")));

            PopulateStructuredString(element, NamespaceLogical + "Corrections", item.Corrections);
            PopulateStructuredString(element, NamespaceLogical + "CodingInstructions", item.CodingInstructions);

            // Each ClassificationIndexEntry becomes a new, uncached entry; its coded item resolves
            // through the item cache, and its validity dates are non-null after PopulateDate.
            foreach (var entryElement in element.Elements(NamespaceLogical + "ClassificationIndexEntry"))
            {
                var entry = new ClassificationIndexEntry();
                PopulateStructuredString(entryElement, NamespaceLogical + "EntryText", entry.EntryText);

                entry.CodesClassificationItem = GetClassificationItem(
                    GetReference(entryElement.Element(NamespaceLogical + "CodesClassificationItemReference")));

                entry.ValidFrom = PopulateDate(entryElement, NamespaceLogical + "ValidFrom", entry.ValidFrom);
                entry.ValidTo = PopulateDate(entryElement, NamespaceLogical + "ValidTo", entry.ValidTo);

                PopulateStructuredString(entryElement, NamespaceLogical + "CodingInstructions", entry.CodingInstructions);

                item.Entries.Add(entry);
            }

            item.IsPopulated = true;
        }

        // ── ClassificationFamily ──

        private ClassificationFamily GetClassificationFamily(IdentifierTriple triple)
        {
            // Family lookup; the ResourcePackage reader reaches families only through this triple
            // form.
            if (triple == null)
            {
                return null;
            }

            ClassificationFamily item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new ClassificationFamily() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public ClassificationFamily GetClassificationFamily(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetClassificationFamily(triple);

            // A family already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ClassificationFamily item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Series may be referenced or inline; an inline series is populated on the spot
            // through the element getter, while a reference leaves the cached object or a stub.
            foreach (var childElement in element.Elements())
            {
                if (childElement.Name == NamespaceReusable + "ClassificationSeriesReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.ClassificationSeriesItems.Add(GetClassificationSeries(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "ClassificationSeries")
                {
                    item.ClassificationSeriesItems.Add(GetClassificationSeries(childElement));
                }
            }

            item.IsPopulated = true;
        }
        // ── ClassificationCorrespondenceTable ──

        private ClassificationCorrespondenceTable GetClassificationCorrespondenceTable(IdentifierTriple triple)
        {
            // Correspondence table lookup, used by the ResourcePackage reader for table
            // references.
            if (triple == null)
            {
                return null;
            }

            ClassificationCorrespondenceTable item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new ClassificationCorrespondenceTable() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public ClassificationCorrespondenceTable GetClassificationCorrespondenceTable(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetClassificationCorrespondenceTable(triple);

            // A table already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ClassificationCorrespondenceTable item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateDescribable(element, item);

            // Properties
            foreach (var childElement in element.Elements())
            {
                // SourceClassification, SourceLevel and TargetLevel keep the last occurrence,
                // while owners, maintenance units, contact people and target classifications
                // accumulate in document order; references without a triple are skipped.
                if (childElement.Name == NamespaceLogical + "OwnerReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.Owners.Add(GetOrganization(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "MaintenanceUnitReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.MaintenanceUnits.Add(GetOrganization(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "ContactPersonReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.ContactPeople.Add(GetOrganization(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "SourceClassificationReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.SourceClassification = GetStatisticalClassification(triple);
                    }
                }
                else if (childElement.Name == NamespaceLogical + "TargetClassificationReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.TargetClassification.Add(GetStatisticalClassification(triple));
                    }
                }
                else if (childElement.Name == NamespaceLogical + "SourceLevelReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.SourceLevel = GetClassificationLevel(triple);
                    }
                }
                else if (childElement.Name == NamespaceLogical + "TargetLevelReference")
                {
                    var triple = GetReference(childElement);
                    if (triple != null)
                    {
                        item.TargetLevel = GetClassificationLevel(triple);
                    }
                }
            }

            item.Publications.Merge(
                GetOtherMaterialsFromWrappers(
                    element.Elements(NamespaceReusable + "Publication")));

            // The RelationshipMappingType element fills RelationshipMapping; null when the element
            // is missing.
            item.RelationshipMapping = GetCodeValueType(element.Element(NamespaceLogical + "RelationshipMappingType"));

            // Each Maps element becomes a new ClassificationMap linking cached source and target
            // items; IsComplete reads a missing element as false and both validity dates end up
            // non-null.
            foreach (var mapElement in element.Elements(NamespaceLogical + "Maps"))
            {
                var map = new ClassificationMap();

                map.SourceItem = GetClassificationItem(
                    GetReference(mapElement.Element(NamespaceLogical + "SourceClassificationItemReference")));

                map.TargetItem = GetClassificationItem(
                    GetReference(mapElement.Element(NamespaceLogical + "TargetClassificationItemReference")));

                map.IsComplete = (bool?)mapElement.Element(NamespaceLogical + "IsComplete") ?? false;

                map.ValidFrom = PopulateDate(mapElement, NamespaceLogical + "ValidFrom", map.ValidFrom);
                map.ValidTo = PopulateDate(mapElement, NamespaceLogical + "ValidTo", map.ValidTo);

                item.Maps.Add(map);
            }

            // The FloatingMapDate element fills FloatingMap, which is non-null after this call.
            item.FloatingMap = PopulateDate(element, NamespaceLogical + "FloatingMapDate", item.FloatingMap);

            item.IsPopulated = true;
        }

        /// <summary>
        /// Reads the generic Name, Label and Description; readers whose type uses its own name
        /// element, such as QualityStatementName or UnitTypeSchemeName, call the three helpers
        /// directly instead.
        /// </summary>
        private void PopulateDescribable(XElement element, IDescribable item)
        {
            PopulateInternationalString(element, NamespaceReusable + "Name", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
        }

        internal UnitType GetUnitType(IdentifierTriple triple)
        {
            // Internal so the conceptual and represented variable overrides can resolve
            // UnitTypeReference through it; a null triple gives null.
            if (triple == null)
            {
                return null;
            }

            UnitType item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new UnitType() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public UnitType GetUnitType(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUnitType(triple);

            // A unit type already filled is returned as is, so a type referenced by several
            // variables is read once.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, UnitType item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Populate Describable
            PopulateInternationalString(element, NamespaceReusable + "Name", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var conceptReferenceElement = element.Element(NamespaceReusable + "ConceptReference");
            var triple = GetReference(conceptReferenceElement);
            // A reference whose Identifier is Guid.Empty is treated like a missing one and leaves
            // DefiningConcept as it was.
            if (triple != null && triple.Identifier != Guid.Empty)
            {
                item.DefiningConcept = GetConcept(triple);
            }

            item.IsPopulated = true;
        }

        private UnitTypeGroup GetUnitTypeGroup(IdentifierTriple triple)
        {
            // Group lookup, also used recursively for child groups inside a group.
            if (triple == null)
            {
                return null;
            }

            UnitTypeGroup item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new UnitTypeGroup() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public UnitTypeGroup GetUnitTypeGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUnitTypeGroup(triple);

            // A group already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, UnitTypeGroup item)
        {
            // PopulateGroupBase receives the concept namespace and the UnitType stem for the
            // group's own fields; this method adds the members afterwards.
            PopulateGroupBase(element, item, NamespaceConcept, "UnitType");

            // Member unit types are matched in the reusable namespace and child groups in the
            // concept namespace; both are appended in document order.
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "UnitTypeReference")
                {
                    var triple = GetReference(child);
                    item.Items.Add(GetUnitType(triple));
                }
                else if (child.Name == NamespaceConcept + "UnitTypeGroupReference")
                {
                    var triple = GetReference(child);
                    item.ChildGroups.Add(GetUnitTypeGroup(triple));
                }
            }

            item.IsPopulated = true;
        }

        private UnitTypeScheme GetUnitTypeScheme(IdentifierTriple triple)
        {
            // Scheme lookup used by the ResourcePackage reader for unit type scheme references in
            // either namespace.
            if (triple == null)
            {
                return null;
            }

            UnitTypeScheme item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new UnitTypeScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public UnitTypeScheme GetUnitTypeScheme(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUnitTypeScheme(triple);

            // A scheme already filled is returned as is.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, UnitTypeScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // The name comes from UnitTypeSchemeName in the concept namespace.
            PopulateInternationalString(element, NamespaceConcept + "UnitTypeSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var child in element.Elements())
            {
                // Every child is offered to AddReferenceOrInline twice, once with the unit type
                // reference and inline names and once with the group names, each paired with the
                // triple getter and the element getter for that type.
                AddReferenceOrInline(
                    item.UnitTypes, child,
                    NamespaceReusable + "UnitTypeReference", id => GetUnitType(id),
                    NamespaceConcept + "UnitType", x => GetUnitType(x));

                AddReferenceOrInline(
                    item.UnitTypeGroups, child,
                    NamespaceConcept + "UnitTypeGroupReference", id => GetUnitTypeGroup(id),
                    NamespaceConcept + "UnitTypeGroup", x => GetUnitTypeGroup(x));
            }

            item.IsPopulated = true;
        }

        // ── OtherMaterial Groups/Schemes ──

        private OtherMaterialGroup GetOtherMaterialGroup(IdentifierTriple triple)
        {
            // Group lookup, also used for child groups and by the scheme reader.
            if (triple == null)
            {
                return null;
            }

            OtherMaterialGroup item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new OtherMaterialGroup() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public OtherMaterialGroup GetOtherMaterialGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetOtherMaterialGroup(triple);

            // A group already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, OtherMaterialGroup item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // TypeOfGroup is null when TypeOfOtherMaterialGroup is missing.
            item.TypeOfGroup = GetCodeValueType(element.Element(NamespaceReusable + "TypeOfOtherMaterialGroup"));
            PopulateInternationalString(element, NamespaceReusable + "OtherMaterialGroupName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var conceptRefElement = element.Element(NamespaceReusable + "ConceptReference");
            var conceptRef = GetReference(conceptRefElement);
            // Concept is assigned only when the reference gives a triple; otherwise it keeps its
            // previous value.
            if (conceptRef != null)
            {
                item.Concept = GetConcept(conceptRef);
            }

            // Each UniverseReference adds one universe in document order.
            foreach (var universeRefElement in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                var universeRef = GetReference(universeRefElement);
                item.Universes.Add(GetUniverse(universeRef));
            }

            item.Subjects.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Subject")));
            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            // Member materials resolve through GetOtherMaterial33 and child groups through this
            // class's group getter; references that give no triple are skipped.
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "OtherMaterialReference")
                {
                    var id = GetReference(child);
                    if (id != null)
                    {
                        item.Items.Add(GetOtherMaterial33(id));
                    }
                }
                else if (child.Name == NamespaceReusable + "OtherMaterialGroupReference")
                {
                    var id = GetReference(child);
                    if (id != null)
                    {
                        item.ChildGroups.Add(GetOtherMaterialGroup(id));
                    }
                }
            }

            item.IsPopulated = true;
        }

        private OtherMaterialScheme GetOtherMaterialScheme(IdentifierTriple triple)
        {
            // Scheme lookup used by the ResourcePackage reader.
            if (triple == null)
            {
                return null;
            }

            OtherMaterialScheme item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new OtherMaterialScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public OtherMaterialScheme GetOtherMaterialScheme(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetOtherMaterialScheme(triple);

            // A scheme already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, OtherMaterialScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "OtherMaterialSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Materials and groups may be referenced or inline; inline ones are populated
            // immediately through the element getters, while references resolve to cached objects
            // or stubs.
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "OtherMaterialReference")
                {
                    var id = GetReference(child);
                    if (id != null)
                    {
                        item.OtherMaterialsInScheme.Add(GetOtherMaterial33(id));
                    }
                }
                else if (child.Name == NamespaceReusable + "OtherMaterial")
                {
                    item.OtherMaterialsInScheme.Add(GetOtherMaterial33(child));
                }
                else if (child.Name == NamespaceReusable + "OtherMaterialGroupReference")
                {
                    var id = GetReference(child);
                    item.OtherMaterialGroups.Add(GetOtherMaterialGroup(id));
                }
                else if (child.Name == NamespaceReusable + "OtherMaterialGroup")
                {
                    item.OtherMaterialGroups.Add(GetOtherMaterialGroup(child));
                }
            }

            item.IsPopulated = true;
        }

        // ── MeasurementGroup / MeasurementScheme / Measurement ──

        private MeasurementGroup GetMeasurementGroup(IdentifierTriple triple)
        {
            // Group lookup for measurements, also used for child groups and by the scheme reader.
            if (triple == null)
            {
                return null;
            }

            MeasurementGroup item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new MeasurementGroup() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public MeasurementGroup GetMeasurementGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetMeasurementGroup(triple);

            // A group already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, MeasurementGroup item)
        {
            // Group base fields use the data collection namespace with the Measurement stem;
            // members are added after that.
            PopulateGroupBase(element, item, NamespaceDataCollection, "Measurement");

            // Member measurements are matched in the reusable namespace and child groups in the
            // data collection namespace, both appended in document order.
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "MeasurementItemReference")
                {
                    var triple = GetReference(child);
                    item.Items.Add(GetMeasurement(triple));
                }
                else if (child.Name == NamespaceDataCollection + "MeasurementGroupReference")
                {
                    var triple = GetReference(child);
                    item.ChildGroups.Add(GetMeasurementGroup(triple));
                }
            }

            item.IsPopulated = true;
        }

        private MeasurementScheme GetMeasurementScheme(IdentifierTriple triple)
        {
            // Scheme lookup used by the DataCollection override and the ResourcePackage reader.
            if (triple == null)
            {
                return null;
            }

            MeasurementScheme item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new MeasurementScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public MeasurementScheme GetMeasurementScheme(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetMeasurementScheme(triple);

            // A scheme already filled is returned as is.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, MeasurementScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceDataCollection + "MeasurementSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var child in element.Elements())
            {
                // Same AddReferenceOrInline pairing as for unit type schemes: each child is tried
                // as a measurement and as a measurement group.
                AddReferenceOrInline(
                    item.Measurements, child,
                    NamespaceReusable + "MeasurementItemReference", id => GetMeasurement(id),
                    NamespaceDataCollection + "MeasurementItem", x => GetMeasurement(x));

                AddReferenceOrInline(
                    item.MeasurementGroups, child,
                    NamespaceDataCollection + "MeasurementGroupReference", id => GetMeasurementGroup(id),
                    NamespaceDataCollection + "MeasurementGroup", x => GetMeasurementGroup(x));
            }

            item.IsPopulated = true;
        }

        internal Measurement GetMeasurement(IdentifierTriple triple)
        {
            // Internal so MeasurementActivity and the group and scheme readers all reach the same
            // cached Measurement for a triple.
            if (triple == null)
            {
                return null;
            }

            Measurement item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new Measurement() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public Measurement GetMeasurement(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetMeasurement(triple);

            // A measurement already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, Measurement item)
        {
            AddVersionInfo(element, item);

            var userAttributes = GetItemUserAttributes(element, item);
            // The ToList snapshot lets Remove change userAttributes while looping. Each
            // extension:MeasurementInstruction value is read into InterviewerInstructions by
            // FromJson and removed, so only the remaining attributes are copied below.
            foreach (var instructionAttribute in userAttributes.Where(x => x.Key.Value == "extension:MeasurementInstruction").ToList())
            {
                item.InterviewerInstructions.FromJson(instructionAttribute.Value.Value);
                userAttributes.Remove(instructionAttribute);
            }

            foreach (var userAttribute in userAttributes)
            {
                item.UserAttributes.Add(userAttribute);
            }

            try
            {
                // The nullable double conversion gives null for a missing attribute. Text that is
                // not a valid xs:double, or a value FromSeconds rejects, throws inside the try and
                // is swallowed, leaving EstimatedTime unchanged. Example:
                // estimatedSecondsResponseTime of 90 gives a TimeSpan of one minute thirty
                // seconds.
                var executionTime = (double?)element.Attribute("estimatedSecondsResponseTime");
                if (executionTime != null)
                {
                    item.EstimatedTime = TimeSpan.FromSeconds((double)executionTime);
                }
            }
            catch (Exception)
            {
            }

            PopulateInternationalString(element, NamespaceDataCollection + "MeasurementItemName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));
            item.TypeOfMeasurement = GetCodeValueType(element.Element(NamespaceDataCollection + "TypeOfMeasurementItem"));

            PopulateStructuredString(element, NamespaceDataCollection + "MeasurementItemIntent", item.MeasureIntent);

            // ResponseDomains must be merged before the cardinality checks below, which compare
            // against its Count.
            item.ResponseDomains.Merge(GetRepresentationType(element));

            // FirstOrDefault takes the first minimumResponses attribute found across all
            // ResponseCardinality elements, or null when none has one; maximumResponses is found
            // the same way.
            var minimumResponses = element.Elements(NamespaceReusable + "ResponseCardinality")
                                      .Attributes("minimumResponses")
                                      .FirstOrDefault();
            var maximumResponses = element.Elements(NamespaceReusable + "ResponseCardinality")
                                      .Attributes("maximumResponses")
                                      .FirstOrDefault();

            // Both bounds equal to 1 gives One, even when exactly one response domain exists.
            // Otherwise a maximum equal to the domain count gives All if the minimum equals it
            // too, else Some. With 3 domains: min 3 and max 3 give All, min 1 and max 3 give Some,
            // min 1 and max 2 match neither and leave the type unchanged. Non-integer text makes
            // the int conversion throw FormatException.
            if (minimumResponses != null && (int?)minimumResponses == 1 &&
                maximumResponses != null && (int?)maximumResponses == 1)
            {
                item.MultipleResponseDomainType = MultipleResponseDomainType.One;
            }
            else if (maximumResponses != null && (int?)maximumResponses == item.ResponseDomains.Count)
            {
                if (minimumResponses != null && (int?)minimumResponses == item.ResponseDomains.Count)
                {
                    item.MultipleResponseDomainType = MultipleResponseDomainType.All;
                }
                else
                {
                    item.MultipleResponseDomainType = MultipleResponseDomainType.Some;
                }
            }

            // Populate concepts
            foreach (var conceptElement in element.Elements(NamespaceReusable + "ConceptReference"))
            {
                // Each ConceptReference adds its concept in document order.
                var conceptReference = GetReference(conceptElement);
                var concept = GetConcept(conceptReference);
                item.Concepts.Add(concept);
            }

            // Populate external aids
            foreach (var externalAidElement in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // Each ExternalAid wrapper adds one entry built by GetOtherMaterialsFromWrapper.
                item.ExternalAids.Add(GetOtherMaterialsFromWrapper(externalAidElement));
            }

            // Populate interviewer instruction reference
            var instructionElement = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            // Element returns only the first InterviewerInstructionReference, so any later ones
            // are not read.
            if (instructionElement != null)
            {
                var instructionReference = GetReference(instructionElement);
                var instruction = GetInterviewerInstruction(instructionReference);
                item.OtherInterviewerInstruction = instruction;
            }

            // Populate represented variable references
            foreach (var rvElement in element.Elements(NamespaceReusable + "RepresentedVariableReference"))
            {
                // Each RepresentedVariableReference adds one variable in document order.
                var rvReference = GetReference(rvElement);
                var rv = GetRepresentedVariable(rvReference);
                item.RepresentedVariables.Add(rv);
            }

            item.IsPopulated = true;
        }

        // ── MeasurementActivity ──

        private MeasurementActivity GetMeasurementActivity(IdentifierTriple triple)
        {
            // Activity lookup used by GetControlConstruct for the MeasurementConstruct item type.
            if (triple == null)
            {
                return null;
            }

            MeasurementActivity item;

            if (TryGetItem(triple, out item))
            {
                return item;
            }

            item = new MeasurementActivity() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public MeasurementActivity GetMeasurementActivity(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetMeasurementActivity(triple);

            // An activity already filled is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, MeasurementActivity item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                // The layout attribute is recognised by the key constant on MeasurementActivity,
                // and a null Key falls through to the generic list. A value Enum.TryParse cannot
                // read is dropped: it is neither assigned nor kept as a user attribute.
                if (userAttribute.Key != null && userAttribute.Key.Value == MeasurementActivity.MultipleChoiceLayoutKey)
                {
                    if (Enum.TryParse<MultipleChoiceLayout>(userAttribute.Value.Value, out var parsedLayout))
                    {
                        item.MultipleChoiceLayout = parsedLayout;
                    }
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

            foreach (var externalAidElement in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                item.ExternalAids.Add(GetOtherMaterialsFromWrapper(externalAidElement));
            }

            var instructionElement = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (instructionElement != null)
            {
                var instructionReference = GetReference(instructionElement);
                var instruction = GetInterviewerInstruction(instructionReference);
                item.OtherInterviewerInstruction = instruction;
            }

            // MeasurementReference resolves through GetMeasurement, the same cached Measurement
            // that measurement groups and schemes reach; a missing reference keeps the previous
            // value.
            var measurementReference = GetReference(element.Element(NamespaceReusable + "MeasurementReference"));
            if (measurementReference != null)
            {
                item.Measurement = GetMeasurement(measurementReference);
            }

            // ResponseUnit comes from the data collection namespace and AnalysisUnit from the
            // reusable one; each is null when missing.
            item.ResponseUnit = GetCodeValueType(element.Element(NamespaceDataCollection + "ResponseUnit"));
            item.AnalysisUnit = GetCodeValueType(element.Element(NamespaceReusable + "AnalysisUnit"));
            item.IsPopulated = true;
        }

        // ── InformationClassification ──

        public new InformationClassification GetInformationClassification(XElement element)
        {
            var triple = GetVersionInfo(element);
            // Declared new, so it hides the base element getter; the instance still comes from
            // base.GetInformationClassification for the triple, but is filled by this class's
            // Populate.
            var item = base.GetInformationClassification(triple);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Declared new rather than override, so base-class code that calls Populate for an
        /// InformationClassification still binds to the base method; this body runs through the
        /// element getter above.
        /// </summary>
        internal new void Populate(XElement element, InformationClassification item)
        {
            // Populate Identifiable stuff
            AddVersionInfo(element, item);

            XElement refElement;

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateDescribable(element, item);

            item.InformationClassificationType = GetCodeValueType(element.Element(NamespaceReusable + "TypeOfInformationClassification"));
            item.LevelOfInformationClassification = GetCodeValueType(element.Element(NamespaceReusable + "LevelOfInformationClassification"));

            // Agency is set only when AgencyOrganizationReference exists; otherwise it keeps its
            // previous value.
            refElement = element.Element(NamespaceReusable + "AgencyOrganizationReference");
            if (refElement != null)
            {
                var refId = GetReference(refElement);
                item.Agency = GetOrganization(refId);
            }

            // AuthorizedPolicySource wrappers are merged into the existing collection; the five
            // rule texts follow as structured strings.
            item.AuthorizedPolicySource.Merge(
                GetOtherMaterialsFromWrappers(
                    element.Elements(NamespaceReusable + "AuthorizedPolicySource")));
            PopulateStructuredString(element, NamespaceReusable + "DataHandlingPersonnelRules", item.DataHandlingPersonnelRules);
            PopulateStructuredString(element, NamespaceReusable + "DataEncryptionRules", item.DataEncryptionRules);
            PopulateStructuredString(element, NamespaceReusable + "DataStorageRules", item.DataStorageRules);
            PopulateStructuredString(element, NamespaceReusable + "DisposalRules", item.DisposalRules);
            PopulateStructuredString(element, NamespaceReusable + "DataTransferRules", item.DataTransferRules);

            item.IsPopulated = true;
        }

        // ── ControlConstructScheme ──

        internal override void Populate(XElement element, ControlConstructScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceDataCollection + "ControlConstructSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var child in element.Elements())
            {
                // Handle both ControlConstruct base wrapper and derived wrappers
                if (child.Name == NamespaceDataCollection + "ControlConstructReference")
                {
                    // A ControlConstructReference carries its item type, which GetTypedReference
                    // keeps so GetControlConstruct can pick the matching getter; unknown types
                    // come back null and are not added.
                    var id = GetTypedReference(child);
                    var cc = GetControlConstruct(id);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "Sequence")
                {
                    // Inline constructs are matched by element name to their own element getters,
                    // and null results are not added.
                    var cc = GetSequence(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "QuestionConstruct")
                {
                    var cc = GetQuestionActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "IfThenElse")
                {
                    var cc = GetIfElseActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "ComputationItem")
                {
                    var cc = GetActionActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "RepeatWhile")
                {
                    var cc = GetWhileActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "RepeatUntil")
                {
                    var cc = GetUntilActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "Loop")
                {
                    var cc = GetLoopActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "StatementItem")
                {
                    var cc = GetStatementActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }
                else if (child.Name == NamespaceDataCollection + "MeasurementConstruct")
                {
                    var cc = GetMeasurementActivity(child);
                    if (cc != null) item.ControlConstructs.Add(cc);
                }

                // Every child, whether or not it matched above, is also offered to
                // AddReferenceOrInline with the group reference and inline group names.
                AddReferenceOrInline(
                    item.ControlConstructGroups, child,
                    NamespaceDataCollection + "ControlConstructGroupReference", id => GetControlConstructGroup(id),
                    NamespaceDataCollection + "ControlConstructGroup", x => GetControlConstructGroup(x));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Dispatches on ItemType to the getter for that construct type and passes the CompositeId
        /// triple; a RepeatUntil item type, for example, goes to GetUntilActivity. Any other type
        /// is logged at debug level and yields null, which the ControlConstructScheme reader skips.
        /// </summary>
        internal override ActivityBase GetControlConstruct(TypedIdTriple id)
        {
            if (id.ItemType == DdiItemType.Sequence)
            {
                return GetSequence(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.QuestionConstruct)
            {
                return GetQuestionActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.IfThenElse)
            {
                return GetIfElseActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.ComputationItem)
            {
                return GetActionActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.RepeatWhile)
            {
                return GetWhileActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.RepeatUntil)
            {
                return GetUntilActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.Loop)
            {
                return GetLoopActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.StatementItem)
            {
                return GetStatementActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.MeasurementConstruct)
            {
                return GetMeasurementActivity(id.CompositeId);
            }
            else
            {
                Logger.Instance.Log.Debug($"Unknown 3.3 Control Construct Type: {id.ItemType}");
                return null;
            }
        }

        // ── DataCollection — add MeasurementSchemes ──

        internal override void Populate(XElement element, DataCollection item)
        {
            // The base reader fills the data collection first; this override then adds measurement
            // schemes, referenced or inline, in document order.
            base.Populate(element, item);

            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "MeasurementSchemeReference")
                {
                    var triple = GetReference(child);
                    item.MeasurementSchemes.Add(GetMeasurementScheme(triple));
                }
                else if (child.Name == NamespaceDataCollection + "MeasurementScheme")
                {
                    item.MeasurementSchemes.Add(GetMeasurementScheme(child));
                }
            }
        }

        internal override void Populate(XElement element, ResourcePackage item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                // extension:CodeListReferences holds a JSON array of code list URNs; each parsed
                // triple adds its code list to CodeSchemes, and entries FromUrns returns as null
                // are dropped. Every other attribute is kept.
                if (userAttribute.Key.Value == "extension:CodeListReferences")
                {
                    var json = userAttribute.Value.Value;
                    var accessKeys = JsonConvert.DeserializeObject<List<string>>(json);
                    
                    foreach (var triple in accessKeys.FromUrns().Where(id => id != null))
                    {
                        item.CodeSchemes.Add(GetCodeList(triple));
                    }
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            // The reusable Citation element fills DublinCoreMetadata, and TypeOfResourcePackage is
            // read from the group namespace.
            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);
            item.TypeOfResourcePackage = GetCodeValueType(element.Element(NamespaceGroup + "TypeOfResourcePackage"));
            PopulateStructuredString(element, NamespaceReusable + "Abstract", item.Abstract);

            foreach (var fundingInformation in element.Elements(NamespaceReusable + "FundingInformation"))
            {
                item.FundingInformations.Add(GetFundingInformation(fundingInformation));
            }

            PopulateStructuredString(element, NamespaceReusable + "Purpose", item.Purpose);

            // Package-level other materials use the GetOtherMaterial32 reader, while the quality
            // and other-material readers above use GetOtherMaterial33.
            foreach (var otherMaterialElement in element.Elements(NamespaceReusable + "OtherMaterial"))
            {
                // OtherMaterial is a special type.
                var sampling = GetOtherMaterial32(otherMaterialElement);
                item.OtherMaterials.Add(sampling);
            }

            foreach (var child in element.Elements())
            {
                // Each child is tested against the reference and inline names of every collection
                // in turn; a child matching none is ignored. Referenced items arrive as cached
                // objects or stubs, inline ones are populated immediately.
                if (child.Name == NamespaceReusable + "ConceptualComponentReference")
                {
                    var conceptualComponentReference = GetReference(child);
                    item.ConceptualComponents.Add(GetConceptualComponent(conceptualComponentReference));
                }
                else if (child.Name == NamespaceConcept + "ConceptualComponent")
                {
                    item.ConceptualComponents.Add(GetConceptualComponent(child));
                }
                else if (child.Name == NamespaceReusable + "DataCollectionReference")
                {
                    var dataCollectionReference = GetReference(child);
                    item.DataCollections.Add(GetDataCollection(dataCollectionReference));
                }
                else if (child.Name == NamespaceDataCollection + "DataCollection")
                {
                    item.DataCollections.Add(GetDataCollection(child));
                }
                else if (child.Name == NamespaceReusable + "LogicalProductReference")
                {
                    var logicalProductReference = GetReference(child);
                    item.LogicalProducts.Add(GetLogicalProduct(logicalProductReference));
                }
                else if (child.Name == NamespaceLogical + "LogicalProduct")
                {
                    item.LogicalProducts.Add(GetLogicalProduct(child));
                }
                else if (child.Name == NamespaceReusable + "PhysicalDataProductReference")
                {
                    var physicalDataProductReference = GetReference(child);
                    item.PhysicalProducts.Add(GetPhysicalDataProduct(physicalDataProductReference));
                }
                else if (child.Name == NamespacePhysicalDataProduct + "PhysicalDataProduct")
                {
                    item.PhysicalProducts.Add(GetPhysicalDataProduct(child));
                }
                else if (child.Name == NamespaceReusable + "PhysicalInstanceReference")
                {
                    var physicalInstanceReference = GetReference(child);
                    item.PhysicalInstances.Add(GetPhysicalInstance(physicalInstanceReference));
                }
                else if (child.Name == NamespacePhysicalInstance + "PhysicalInstance")
                {
                    item.PhysicalInstances.Add(GetPhysicalInstance(child));
                }
                else if (child.Name == NamespaceReusable + "PhysicalInstanceGroupReference")
                {
                    var physicalInstanceGroupReference = GetReference(child);
                    // Physical instance groups go through GetPhysicalInstanceGroup33 in both
                    // reference and inline form.
                    item.PhysicalInstanceGroups.Add(GetPhysicalInstanceGroup33(physicalInstanceGroupReference));
                }
                else if (child.Name == NamespacePhysicalInstance + "PhysicalInstanceGroup")
                {
                    item.PhysicalInstanceGroups.Add(GetPhysicalInstanceGroup33(child));
                }
                else if (child.Name == NamespaceReusable + "ArchiveReference")
                {
                    var archiveReference = GetReference(child);
                    item.Archives.Add(GetArchive(archiveReference));
                }
                else if (child.Name == NamespaceArchive + "Archive")
                {
                    item.Archives.Add(GetArchive(child));
                }
                else if (child.Name == NamespaceReusable + "OrganizationSchemeReference")
                {
                    var organizationSchemeReference = GetReference(child);
                    item.OrganizationSchemes.Add(GetOrganizationScheme(organizationSchemeReference));
                }
                else if (child.Name == NamespaceArchive + "OrganizationScheme")
                {
                    item.OrganizationSchemes.Add(GetOrganizationScheme(child));
                }

                // 3.3 version wrapper handling.
                else if (child.Name == NamespaceReusable + "ConceptSchemeReference")
                {
                    // The scheme lists from here on each accept a reference in the reusable
                    // namespace and an inline scheme in its own module namespace, with the
                    // exceptions noted below.
                    var conceptSchemeReference = GetReference(child);
                    item.ConceptSchemes.Add(GetConceptScheme(conceptSchemeReference));
                }
                else if (child.Name == NamespaceConcept + "ConceptScheme")
                {
                    item.ConceptSchemes.Add(GetConceptScheme(child));
                }
                else if (child.Name == NamespaceReusable + "UniverseSchemeReference")
                {
                    var universeSchemeReference = GetReference(child);
                    item.UniverseSchemes.Add(GetUniverseScheme(universeSchemeReference));
                }
                else if (child.Name == NamespaceConcept + "UniverseScheme")
                {
                    item.UniverseSchemes.Add(GetUniverseScheme(child));
                }
                else if (child.Name == NamespaceReusable + "ConceptualVariableSchemeReference")
                {
                    var conceptualVariableSchemeReference = GetReference(child);
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(conceptualVariableSchemeReference));
                }
                else if (child.Name == NamespaceConcept + "ConceptualVariableScheme")
                {
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(child));
                }
                else if (child.Name == NamespaceReusable + "RepresentedVariableSchemeReference")
                {
                    var representedVariableSchemeReference = GetReference(child);
                    item.RepresentedVariableSchemes.Add(GetRepresentedVariableScheme(representedVariableSchemeReference));
                }
                else if (child.Name == NamespaceLogical + "RepresentedVariableScheme")
                {
                    item.RepresentedVariableSchemes.Add(GetRepresentedVariableScheme(child));
                }
                else if (child.Name == NamespaceReusable + "GeographicLocationSchemeReference")
                {
                    var geographicLocationSchemeReference = GetReference(child);
                    item.GeographicLocationSchemes.Add(GetGeographicLocationScheme(geographicLocationSchemeReference));
                }
                else if (child.Name == NamespaceConcept + "GeographicLocationScheme")
                {
                    item.GeographicLocationSchemes.Add(GetGeographicLocationScheme(child));
                }
                else if (child.Name == NamespaceReusable + "InterviewerInstructionSchemeReference")
                {
                    var interviewerInstructionSchemeReference = GetReference(child);
                    item.InterviewerInstructionSchemes.Add(GetInterviewerInstructionScheme(interviewerInstructionSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "InterviewerInstructionScheme")
                {
                    item.InterviewerInstructionSchemes.Add(GetInterviewerInstructionScheme(child));
                }
                else if (child.Name == NamespaceReusable + "ControlConstructSchemeReference")
                {
                    var controlConstructSchemeReference = GetReference(child);
                    item.ControlConstructSchemes.Add(GetControlConstructScheme(controlConstructSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "ControlConstructScheme")
                {
                    item.ControlConstructSchemes.Add(GetControlConstructScheme(child));
                }
                else if (child.Name == NamespaceReusable + "QuestionSchemeReference")
                {
                    var questionSchemeReference = GetReference(child);
                    item.QuestionSchemes.Add(GetQuestionScheme(questionSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "QuestionScheme")
                {
                    item.QuestionSchemes.Add(GetQuestionScheme(child));
                }
                else if (child.Name == NamespaceReusable + "MeasurementSchemeReference")
                {
                    var measurementSchemeReference = GetReference(child);
                    item.MeasurementSchemes.Add(GetMeasurementScheme(measurementSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "MeasurementScheme")
                {
                    item.MeasurementSchemes.Add(GetMeasurementScheme(child));
                }
                else if (child.Name == NamespaceReusable + "CategorySchemeReference")
                {
                    var categorySchemeReference = GetReference(child);
                    item.CategorySchemes.Add(GetCategoryScheme(categorySchemeReference));
                }
                else if (child.Name == NamespaceLogical + "CategoryScheme")
                {
                    item.CategorySchemes.Add(GetCategoryScheme(child));
                }
                else if (child.Name == NamespaceReusable + "CodeListSchemeReference")
                {
                    var codeListSchemeReference = GetReference(child);
                    item.CodeListSchemes.Add(GetCodeListScheme(codeListSchemeReference));
                }
                else if (child.Name == NamespaceLogical + "CodeListScheme")
                {
                    item.CodeListSchemes.Add(GetCodeListScheme(child));
                }
                else if (child.Name == NamespaceReusable + "NCubeSchemeReference")
                {
                    var nCubeSchemeReference = GetReference(child);
                    item.NCubeSchemes.Add(GetNCubeScheme(nCubeSchemeReference));
                }
                else if (child.Name == NamespaceLogical + "NCubeScheme")
                {
                    item.NCubeSchemes.Add(GetNCubeScheme(child));
                }
                else if (child.Name == NamespaceReusable + "VariableSchemeReference")
                {
                    var variableSchemeReference = GetReference(child);
                    item.VariableSchemes.Add(GetVariableScheme(variableSchemeReference));
                }
                else if (child.Name == NamespaceLogical + "VariableScheme")
                {
                    item.VariableSchemes.Add(GetVariableScheme(child));
                }
                else if (child.Name == NamespaceReusable + "PhysicalStructureSchemeReference")
                {
                    var physicalStructureSchemeReference = GetReference(child);
                    item.PhysicalStructureSchemes.Add(GetPhysicalStructureScheme(physicalStructureSchemeReference));
                }
                else if (child.Name == NamespacePhysicalDataProduct + "PhysicalStructureScheme")
                {
                    item.PhysicalStructureSchemes.Add(GetPhysicalStructureScheme(child));
                }
                else if (child.Name == NamespaceReusable + "RecordLayoutSchemeReference")
                {
                    var recordLayoutSchemeReference = GetReference(child);
                    item.RecordLayoutSchemes.Add(GetRecordLayoutScheme(recordLayoutSchemeReference));
                }
                else if (child.Name == NamespacePhysicalDataProduct + "RecordLayoutScheme")
                {
                    item.RecordLayoutSchemes.Add(GetRecordLayoutScheme(child));
                }
                else if (child.Name == NamespaceReusable + "QualityStatementSchemeReference")
                {
                    var qualityStatementSchemeReference = GetReference(child);
                    // Both the QualityStatementScheme names and the QualityScheme names below feed
                    // QualityStatementSchemes, so either spelling lands in the same collection.
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(qualityStatementSchemeReference));
                }
                else if (child.Name == NamespaceReusable + "QualityStatementScheme")
                {
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(child));
                }
                // 3.3 renamed above (QualityStatement → Quality)
                else if (child.Name == NamespaceReusable + "QualitySchemeReference")
                {
                    var qualitySchemeReference = GetReference(child);
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(qualitySchemeReference));
                }
                else if (child.Name == NamespaceReusable + "QualityScheme")
                {
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(child));
                }
                else if (child.Name == NamespaceReusable + "InstrumentSchemeReference")
                {
                    var instrumentSchemeReference = GetReference(child);
                    item.InstrumentSchemes.Add(GetInstrumentScheme(instrumentSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "InstrumentScheme")
                {
                    item.InstrumentSchemes.Add(GetInstrumentScheme(child));
                }
                else if (child.Name == NamespaceDataCollection + "ProcessingEventSchemeReference")
                {
                    // Processing event and processing instruction scheme references are matched in
                    // the data collection namespace, not the reusable one used by most references.
                    var processingEventSchemeReference = GetReference(child);
                    item.ProcessingEventSchemes.Add(GetProcessingEventScheme(processingEventSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "ProcessingEventScheme")
                {
                    item.ProcessingEventSchemes.Add(GetProcessingEventScheme(child));
                }
                else if (child.Name == NamespaceDataCollection + "ProcessingInstructionSchemeReference")
                {
                    var processingInstructionSchemeReference = GetReference(child);
                    item.ProcessingInstructionSchemes.Add(GetProcessingInstructionScheme(processingInstructionSchemeReference));
                }
                else if (child.Name == NamespaceDataCollection + "ProcessingInstructionScheme")
                {
                    item.ProcessingInstructionSchemes.Add(GetProcessingInstructionScheme(child));
                }
                else if (child.Name == NamespaceReusable + "ManagedRepresentationScheme")
                {
                    item.ManagedRepresentationSchemes.Add(GetManagedRepresentationScheme(child));
                }
                else if (child.Name == NamespaceReusable + "ManagedRepresentationSchemeReference")
                {
                    var managedRepresentationSchemeReference = GetReference(child);
                    item.ManagedRepresentationSchemes.Add(GetManagedRepresentationScheme(managedRepresentationSchemeReference));
                }
                else if (child.Name == NamespaceConcept + "UnitTypeScheme")
                {
                    item.UnitTypeSchemes.Add(GetUnitTypeScheme(child));
                }
                else if (child.Name == NamespaceConcept + "UnitTypeSchemeReference")
                {
                    // UnitTypeSchemeReference is accepted in both the concept and the reusable
                    // namespace and resolves to the same scheme either way.
                    var schemeRef = GetReference(child);
                    item.UnitTypeSchemes.Add(GetUnitTypeScheme(schemeRef));
                }
                else if (child.Name == NamespaceReusable + "UnitTypeSchemeReference")
                {
                    var schemeRef = GetReference(child);
                    item.UnitTypeSchemes.Add(GetUnitTypeScheme(schemeRef));
                }
                else if (child.Name == NamespaceReusable + "OtherMaterialScheme")
                {
                    item.OtherMaterialSchemes.Add(GetOtherMaterialScheme(child));
                }
                else if (child.Name == NamespaceReusable + "OtherMaterialSchemeReference")
                {
                    var schemeRef = GetReference(child);
                    item.OtherMaterialSchemes.Add(GetOtherMaterialScheme(schemeRef));
                }
                else if (child.Name == NamespaceReusable + "ClassificationFamilyReference")
                {
                    // Classification families and correspondence tables are accepted only as
                    // references here, so they remain stubs unless their elements are read inline
                    // elsewhere.
                    var familyRef = GetReference(child);
                    item.ClassificationFamilies.Add(GetClassificationFamily(familyRef));
                }
                else if (child.Name == NamespaceReusable + "ClassificationCorrespondenceTableReference")
                {
                    var tableRef = GetReference(child);
                    item.ClassificationCorrespondenceTables.Add(GetClassificationCorrespondenceTable(tableRef));
                }
                else if (child.Name == NamespaceReusable + "InformationClassificationReference")
                {
                    var infoClassRef = GetReference(child);
                    // A referenced information classification uses the base triple getter, while
                    // an inline one goes through this class's element getter.
                    item.InformationClassifications.Add(base.GetInformationClassification(infoClassRef));
                }
                else if (child.Name == NamespaceReusable + "InformationClassification")
                {
                    item.InformationClassifications.Add(GetInformationClassification(child));
                }
            }

            // Set after every child has been sorted into its collection.
            item.IsPopulated = true;
        }

        public override void PopulateCultureAndAudiences(XElement element, MultilingualString multilingualString, string culture)
        {
            // A null element leaves the multilingual string untouched.
            if (element == null)
            {
                return;
            }


            var hasChildElements = element.HasElements;
            // The scope attribute is null when absent and is passed through with the culture to
            // SetString.
            var scope = (string)element.Attribute("scope");
            var xTextElement = element.FirstNode as XText;

            // Plain text with no child elements uses the text node's value directly; anything
            // else, including an element with child elements or with no nodes at all, goes through
            // GetMixedContent. Example: a Text element holding only Hello stores Hello, while one
            // holding Hello followed by a child element takes the mixed-content path.
            if (!hasChildElements && xTextElement != null)
            {
                multilingualString.SetString(culture, scope, xTextElement.Value);
            }
            else
            {
                multilingualString.SetString(culture, scope, GetMixedContent(element));
            }

        }
    }
}
