/*
 * Converts model objects into LINQ to XML elements laid out for the DDI 3.3 schema, adding
 * 3.3-only types and overriding inherited 3.2 behaviour where the two formats differ. Each public
 * Serialize overload builds one element in a fixed child order: identity elements, any extension
 * user attribute, custom fields, version description, name/label/description, then type-specific
 * children. Nested items go through GetReferenceOrInline, which receives both a reference builder
 * and a full serializer. Because of that, schemes and resource packages recurse into these same
 * overloads or into the base ones. Helpers return null or empty sequences when data is absent, and
 * XElement.Add ignores null content, so optional parts drop out without extra checks. Element
 * names are built from the namespace fields, so the constructor must switch them to 3.3 before
 * anything is serialized.
 */
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Handles general serialization for the DDI 3.3 standard, and 3.2 items that have not
    /// changed.
    /// </summary>
    public class Ddi33Serializer : Ddi32Serializer
    {
        /// <summary>
        /// Chains to the 3.2 serializer constructor; C# runs that base constructor to completion
        /// before this body executes.
        /// </summary>
        public Ddi33Serializer()
            : base()
        {
            // Runs after the base constructor, so any namespace values it assigns replace the ones
            // set earlier. Every element name built later (NamespaceConcept + "UnitType" and so
            // on) is formed from these fields.
            this.Set33Namespaces();
        }

        /// <summary>
        /// Serializes a unit type item.
        /// </summary>
        /// <param name="item">The UnitType to serialize.</param>
        /// <returns></returns>
        public XElement Serialize(UnitType item)
        {
            // Creates the root element with the identity children already inside. AddCustomFields
            // and AddVersionDescription then append to this same element, so their output follows
            // the identity block.
            var retVal = new XElement(this.NamespaceConcept + "UnitType", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            // GetDescribableElements yields Name, Label and Description in the reusable namespace.
            // Any of them whose string is null or empty comes back as null and is skipped by Add.
            retVal.Add(this.GetDescribableElements(item));

            // The 3.3 schema requires a concept reference here.
            if (item.DefiningConcept != null)
            {
                // When a defining concept exists, an ordinary reference to it is written. The
                // helper adds Agency, ID, Version and a 3.3 TypeOfObject when one is known.
                retVal.Add(this.GetReferenceType(this.NamespaceReusable + "ConceptReference", item.DefiningConcept));
            }
            else
            {
                // With no defining concept, a reference is still produced, because the element is
                // always emitted. It is built from a fixed identifier triple typed as Concept, so
                // GetReferenceType writes a Concept TypeOfObject for it.
                var referenceTriple = new TypedIdTriple(new IdentifierTriple(Guid.Empty, 0, "int.example"), DdiItemType.Concept);
                var reference = this.GetReferenceType(this.NamespaceReusable + "ConceptReference", referenceTriple);
                // The explanatory user attribute is added inside the reference element itself, not
                // to the UnitType root. It comes after the Agency/ID/Version/TypeOfObject
                // children.
                reference.Add(this.GetUserAttributeType(new UserAttribute { Key = "x:informational", Value = "Bug in the 3.3 DDI schema requires this reference" }));
                retVal.Add(reference);
            }           

            return retVal;
        }

        /// <summary>
        /// Serializes a classification correspondence table.
        /// </summary>
        /// <param name="item">The item to serialize.</param>
        /// <returns></returns>
        public XElement Serialize(ClassificationCorrespondenceTable item)
        {
            // Correspondence tables live in the logical-product namespace, while Publication and
            // the describable elements use the reusable namespace. The prefix on each name below
            // therefore matters.
            var retVal = new XElement(this.NamespaceLogical + "ClassificationCorrespondenceTable", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));
            // GetReferenceTypes writes one reference element per entry in the collection. An empty
            // collection adds nothing.
            retVal.Add(this.GetReferenceTypes(this.NamespaceLogical + "OwnerReference", item.Owners));
            retVal.Add(this.GetReferenceTypes(this.NamespaceLogical + "MaintenanceUnitReference", item.MaintenanceUnits));
            retVal.Add(this.GetReferenceTypes(this.NamespaceLogical + "ContactPersonReference", item.ContactPeople));
            // Each publication is wrapped in its own Publication element, which holds either a
            // reference or the full inline material. See GetWrappedOtherMaterials.
            retVal.Add(this.GetWrappedOtherMaterials(this.NamespaceReusable + "Publication", item.Publications));
            // Source classification is a single reference, but the target is written with
            // GetReferenceTypes, so it can produce several TargetClassificationReference elements.
            retVal.Add(this.GetReferenceType(this.NamespaceLogical + "SourceClassificationReference", item.SourceClassification));
            retVal.Add(this.GetReferenceTypes(this.NamespaceLogical + "TargetClassificationReference", item.TargetClassification));
            retVal.Add(this.GetReferenceType(this.NamespaceLogical + "SourceLevelReference", item.SourceLevel));
            retVal.Add(this.GetReferenceType(this.NamespaceLogical + "TargetLevelReference", item.TargetLevel));
            // Uses this class's GetCodeValueType override. A null RelationshipMapping returns null
            // and no element is written.
            retVal.Add(this.GetCodeValueType(this.NamespaceLogical + "RelationshipMappingType", item.RelationshipMapping));
            // Every map becomes a separate Maps element, in collection order, after all the header
            // references.
            foreach (var map in item.Maps)
            {
                retVal.Add(this.GetClassificationMapType(map));
            }
            // The date element is written only when the object exists and reports HasValue. A
            // present but empty date therefore produces nothing, not an empty element.
            if (item.FloatingMap != null && item.FloatingMap.HasValue)
            {
                retVal.Add(new XElement(this.NamespaceLogical + "FloatingMapDate", item.FloatingMap.StringValue));
            }

            return retVal;
        }

        /// <summary>
        /// Serializes a classification family item.
        /// </summary>
        /// <param name="item">The ClassificationFamily to serialize.</param>
        /// <returns></returns>
        public XElement Serialize(ClassificationFamily item)
        {
            // A classification family carries only identity, descriptive text and its series.
            var retVal = new XElement(this.NamespaceLogical + "ClassificationFamily", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));

            // Each classification series is given to GetReferenceOrInline with two options: a
            // ClassificationSeriesReference, or the full element from the ClassificationSeries
            // overload below.
            retVal.Add(this.GetReferenceOrInline(
                item.ClassificationSeriesItems,
                x=> this.GetReferenceType(this.NamespaceReusable + "ClassificationSeriesReference", x),
                x => this.Serialize(x)));

            return retVal;
        }

        /// <summary>
        /// Serializes a classification series item.
        /// </summary>
        /// <param name="item">The item to serialize.</param>
        /// <returns></returns>
        public XElement Serialize(ClassificationSeries item)
        {
            // The series is built in the logical namespace. Keyword and the series reference below
            // come from the reusable namespace instead.
            var retVal = new XElement(NamespaceLogical + "ClassificationSeries", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));
            // SeriesContext is a single code value; SubjectArea and Keyword use the plural helper,
            // so each list entry becomes its own element.
            retVal.Add(this.GetCodeValueType(NamespaceLogical + "SeriesContext", item.SeriesContext));
            retVal.Add(this.GetReferenceType(NamespaceLogical + "UnitTypeClassifiedReference", item.UnitTypeClassified));
            retVal.Add(this.GetCodeValueTypes(NamespaceLogical + "SubjectArea", item.SubjectAreas));
            retVal.Add(this.GetReferenceTypes(NamespaceLogical + "OwnerReference", item.Owners));
            retVal.Add(this.GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords));

            // Classifications are emitted as references or inline through the
            // StatisticalClassification overload. That overload can in turn inline levels, items
            // and indexes, so full output can nest deeply.
            retVal.Add(this.GetReferenceOrInline(
                item.Classifications,
                x => this.GetReferenceType(NamespaceReusable + "StatisticalClassificationReference", x),
                x => this.Serialize(x)));

            // The current classification is written after the list of all classifications. A null
            // value writes nothing because GetReferenceType returns null for null input.
            retVal.Add(this.GetReferenceType(NamespaceLogical + "CurrentStatisticalClassificationReference", item.CurrentClassification));

            return retVal;
        }

        /// <summary>
        /// Serializes a statistical classification object.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public XElement Serialize(StatisticalClassification item)
        {
            // The root is built before the VariantsOf check, so that any extension attribute comes
            // directly after the identity elements and ahead of custom fields.
            var retVal = new XElement(NamespaceLogical + "StatisticalClassification", this.GetIdentityElements(item));

            // Ugly hack
            if (item.VariantsOf.Count > 1)
            {
                // With two or more variants, all of them go into one user attribute as a JSON
                // array of URNs. For example, three variants give a three-string array, and no
                // VariantOfReference is written later. With exactly one variant, the attribute is
                // skipped and the reference near the end is used. With none, neither is written.
                var attribute = new UserAttribute
                {
                    Key = "extension:VariantsOf",
                    Value = JsonConvert.SerializeObject(item.VariantsOf.ToUrns())
                };
                retVal.Add(this.GetUserAttributeType(attribute));
            }

            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));

            // The same null-and-HasValue guard is used for both dates, so an unset release or
            // termination date leaves no element behind.
            if (item.ReleaseDate != null && item.ReleaseDate.HasValue)
            {
                retVal.Add(new XElement(this.NamespaceLogical + "ReleaseDate", item.ReleaseDate.StringValue));
            }

            if (item.TerminationDate != null && item.TerminationDate.HasValue)
            {
                retVal.Add(new XElement(this.NamespaceLogical + "TerminationDate", item.TerminationDate.StringValue));
            }

            // Boolean flags are always written. LINQ to XML renders a bool as lowercase text, so
            // false becomes "false", not "False".
            retVal.Add(new XElement(this.NamespaceLogical + "IsCurrent", item.IsCurrent));
            retVal.Add(this.GetReferenceTypes(this.NamespaceLogical + "MaintenanceUnitReference", item.MaintenanceUnit));
            retVal.Add(this.GetReferenceTypes(this.NamespaceLogical + "ContactPersonReference", item.ContactPerson));
            retVal.Add(this.GetStructuredString(this.NamespaceLogical + "LegalBase", item.LegalBase));
            retVal.Add(this.GetWrappedOtherMaterials(this.NamespaceReusable + "Publication", item.Publications));
            retVal.Add(this.GetInternationalString(this.NamespaceReusable + "Copyright", item.Copyright));
            // IsDisseminationAllowed is written unconditionally, like IsCurrent, IsVersion,
            // IsUpdate, IsFloating and UpdatesAllowed below.
            retVal.Add(new XElement(this.NamespaceLogical + "IsDisseminationAllowed", item.IsDisseminationAllowed));

            // Each level context becomes one LevelContext wrapper that holds the level number, the
            // level itself and that level's items, in that order.
            foreach (var levelContext in item.LevelContexts)
            {
                var levelContextElement = new XElement(NamespaceLogical + "LevelContext");
                // LevelNumber is written as the raw value from the context. It is not recomputed
                // from the position in the loop.
                levelContextElement.Add(new XElement(NamespaceLogical + "LevelNumber", levelContext.LevelNumber));
                // The level is emitted as a ClassificationLevelReference or inline through the
                // ClassificationLevel overload.
                levelContextElement.Add(this.GetReferenceOrInline(
                    levelContext.Level,
                    x => this.GetReferenceType(NamespaceLogical + "ClassificationLevelReference", x),
                    x => this.Serialize(x)));
                // The items at this level are passed as a collection. Each item becomes a
                // ClassificationItemReference or an inline ClassificationItem inside the same
                // LevelContext.
                levelContextElement.Add(this.GetReferenceOrInline(
                    levelContext.Items,
                    x => this.GetReferenceType(NamespaceLogical + "ClassificationItemReference", x),
                    x => this.Serialize(x)));
                retVal.Add(levelContextElement);
            }

            // The index follows all level contexts and uses the same reference-or-inline choice,
            // through the ClassificationIndex overload.
            retVal.Add(this.GetReferenceOrInline(
                item.Index,
                x => this.GetReferenceType(NamespaceLogical + "ClassificationIndexReference", x),
                x => this.Serialize(x)));
            retVal.Add(new XElement(this.NamespaceLogical + "IsVersion", item.IsVersion));
            retVal.Add(new XElement(this.NamespaceLogical + "IsUpdate", item.IsUpdate));
            retVal.Add(new XElement(this.NamespaceLogical + "IsFloating", item.IsFloating));
            retVal.Add(this.GetReferenceType(this.NamespaceLogical + "PredecessorReference", item.Predecessor));
            retVal.Add(this.GetReferenceType(this.NamespaceLogical + "SuccessorReference", item.Successor));
            retVal.Add(this.GetReferenceType(this.NamespaceLogical + "DerivedFromReference", item.DerivedFrom));
            retVal.Add(this.GetStructuredString(this.NamespaceLogical + "ChangesFromPreceding", item.ChangesFromPreceding));
            retVal.Add(new XElement(this.NamespaceLogical + "UpdatesAllowed", item.UpdatesAllowed));
            retVal.Add(this.GetStructuredString(this.NamespaceLogical + "PermissibleUpdates", item.PermissibleUpdates));
            retVal.Add(this.GetStructuredString(this.NamespaceLogical + "Updates", item.Updates));
            // Handles the single-variant case left over from the attribute branch above. Counts of
            // 0 or 2 and above write no VariantOfReference element.
            if (item.VariantsOf.Count == 1)
            {
                retVal.Add(this.GetReferenceType(this.NamespaceLogical + "VariantOfReference", item.VariantsOf[0]));
            }
            retVal.Add(this.GetStructuredString(NamespaceLogical + "VariantChangesFromBase", item.VariantChangesFromBase));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "VariantPurpose", item.VariantPurpose));

            return retVal;
        }

        /// <summary>
        /// Writes one level's metadata: its type code, code structure, dummy code and defining
        /// concept. Each is optional and dropped when null or empty.
        /// </summary>
        public XElement Serialize(ClassificationLevel item)
        {
            var retVal = new XElement(NamespaceLogical + "ClassificationLevel", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));
            // The XML element is named LevelCodeType but is filled from the LevelTypeCode
            // property.
            retVal.Add(this.GetCodeValueType(NamespaceLogical + "LevelCodeType", item.LevelTypeCode));
            retVal.Add(this.GetCodeValueType(NamespaceLogical + "LevelCodeStructure", item.LevelCodeStructure));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "DummyCode", item.DummyCode));
            retVal.Add(this.GetReferenceType(NamespaceReusable + "DefiningConceptReference", item.DefiningConcept));

            return retVal;
        }

        /// <summary>
        /// Builds one classification item with its code, scope texts, validity, lineage and case
        /// law. The children are added in the order the logical namespace sequence lists them here.
        /// </summary>
        public XElement Serialize(ClassificationItem item)
        {
            var retVal = new XElement(NamespaceLogical + "ClassificationItem", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));
            // ItemCode is filled from item.Value and is written even when the value is null, which
            // gives an empty ItemCode element.
            retVal.Add(new XElement(NamespaceLogical + "ItemCode", item.Value));
            retVal.Add(this.GetReferenceTypes(NamespaceReusable + "DefiningConceptReference", item.DefiningConcepts));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "Includes", item.Includes));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "IncludesAlso", item.IncludesAlso));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "Excludes", item.Excludes));
            retVal.Add(this.GetReferenceTypes(NamespaceLogical + "ExcludedClassificationItemReference", item.ExcludesClassificationItems));
            // IsGenerated and IsValid are always written as "true" or "false".
            retVal.Add(new XElement(NamespaceLogical + "IsGenerated", item.IsGenerated));
            retVal.Add(new XElement(NamespaceLogical + "IsValid", item.IsValid));
            // The validity dates follow the same guard as elsewhere: the element exists only if
            // the date object is non-null and has a value.
            if (item.ValidFrom != null && item.ValidFrom.HasValue)
            {
                retVal.Add(new XElement(NamespaceLogical + "ValidFrom", item.ValidFrom.StringValue));
            }
            if (item.ValidTo != null && item.ValidTo.HasValue)
            {
                retVal.Add(new XElement(NamespaceLogical + "ValidTo", item.ValidTo.StringValue));
            }
            retVal.Add(this.GetStructuredString(NamespaceLogical + "FutureEvents", item.FutureEvents));
            retVal.Add(this.GetReferenceTypes(NamespaceLogical + "SuccessorClassificationItemReference", item.SuccessorItems));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "ChangesFromPriorVersion", item.ChangesFromPriorVersion));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "Updates", item.Updates));
            retVal.Add(this.GetReferenceType(NamespaceLogical + "ParentClassificationItemReference", item.Parent));
            retVal.Add(this.GetCaseLawTypes(NamespaceLogical + "CaseLaw", item.CaseLaws));

            return retVal;
        }

        /// <summary>
        /// Builds a classification index: release metadata, contacts, publications, languages,
        /// notes and its entries.
        /// </summary>
        public XElement Serialize(ClassificationIndex item)
        {
            var retVal = new XElement(NamespaceLogical + "ClassificationIndex", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));
            // The release date is optional and written only when set.
            if (item.ReleaseDate != null && item.ReleaseDate.HasValue)
            {
                retVal.Add(new XElement(NamespaceLogical + "ReleaseDate", item.ReleaseDate.StringValue));
            }
            retVal.Add(this.GetReferenceTypes(NamespaceLogical + "MaintenanceUnitReference", item.MaintenanceUnit));
            retVal.Add(this.GetReferenceTypes(NamespaceLogical + "ContactPersonReference", item.ContactPerson));
            retVal.Add(this.GetWrappedOtherMaterials(NamespaceReusable + "Publication", item.Publications));
            // Each language string becomes a separate element named Languages. Two languages, for
            // example, give two Languages elements, not one list.
            foreach (var language in item.Languages)
            {
                retVal.Add(new XElement(NamespaceLogical + "Languages", language));
            }
            retVal.Add(this.GetStructuredString(NamespaceLogical + "Corrections", item.Corrections));
            retVal.Add(this.GetStructuredString(NamespaceLogical + "CodingInstructions", item.CodingInstructions));
            // Entries are produced lazily by GetClassificationIndexEntryTypes, which skips null
            // entries and yields nothing for a null collection.
            retVal.Add(this.GetClassificationIndexEntryTypes(NamespaceLogical + "ClassificationIndexEntry", item.Entries));

            return retVal;
        }

        /// <summary>
        /// Unit type groups share the group skeleton built by SerializeGroupBase and add only their
        /// member and child-group references.
        /// </summary>
        public XElement Serialize(UnitTypeGroup item)
        {
            var itemName = "UnitType";
            // Passes the concept namespace and the base name "UnitType" so the shared group
            // builder can form the element names for this group kind.
            var retVal = this.SerializeGroupBase(item, this.NamespaceConcept, itemName);
            // Member references use the reusable namespace ("UnitTypeReference"), while
            // child-group references below stay in the concept namespace. The two lines differ on
            // purpose in namespace.
            retVal.Add(this.GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
            retVal.Add(this.GetReferenceTypes(NamespaceConcept + $"{itemName}GroupReference", item.ChildGroups));
            return retVal;

        }

        /// <summary>
        /// Writes a unit type scheme with its own scheme-specific name element, then its unit types
        /// and groups.
        /// </summary>
        public XElement Serialize(UnitTypeScheme item)
        {
            var retVal = new XElement(this.NamespaceConcept + "UnitTypeScheme", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            // The name, label and description are written explicitly instead of through
            // GetDescribableElements, because the name element here is UnitTypeSchemeName in the
            // concept namespace. Null entries in the array are skipped by Add.
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceConcept + "UnitTypeSchemeName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });

            // Unit types are emitted before unit type groups. Each is a reference or the full
            // UnitType from the overload above.
            retVal.Add(this.GetReferenceOrInline(
                item.UnitTypes,
                x => this.GetReferenceType(this.NamespaceReusable + "UnitTypeReference", x),
                x => this.Serialize(x)));

            retVal.Add(this.GetReferenceOrInline(
                item.UnitTypeGroups,
                x => this.GetReferenceType(this.NamespaceConcept + "UnitTypeGroupReference", x),
                x => this.Serialize(x)));

            return retVal;
        }

        /// <summary>
        /// Same group pattern as unit types, but every name, including the child-group reference,
        /// is in the reusable namespace.
        /// </summary>
        public XElement Serialize(OtherMaterialGroup item)
        {
            var itemName = "OtherMaterial";
            // "OtherMaterial" becomes the stem of both reference element names below, giving
            // OtherMaterialReference and OtherMaterialGroupReference.
            var retVal = this.SerializeGroupBase(item, this.NamespaceReusable, itemName);
            retVal.Add(this.GetReferenceTypes(this.NamespaceReusable + $"{itemName}Reference", item.Items));
            retVal.Add(this.GetReferenceTypes(this.NamespaceReusable + $"{itemName}GroupReference", item.ChildGroups));
            return retVal;
        }

        /// <summary>
        /// Writes an other-material scheme, with its materials listed before its groups.
        /// </summary>
        public XElement Serialize(OtherMaterialScheme item)
        {
            var retVal = new XElement(this.NamespaceReusable + "OtherMaterialScheme", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceReusable + "OtherMaterialSchemeName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });

            // Inline materials go through Serialize33 rather than a Serialize overload. The same
            // call is used for every inline OtherMaterial in this class.
            retVal.Add(this.GetReferenceOrInline(
                item.OtherMaterialsInScheme,
                x => this.GetReferenceType(this.NamespaceReusable + "OtherMaterialReference", x),
                x => this.Serialize33(x)));

            retVal.Add(this.GetReferenceOrInline(
                item.OtherMaterialGroups,
                x => this.GetReferenceType(this.NamespaceReusable + "OtherMaterialGroupReference", x),
                x => this.Serialize(x)));

            return retVal;
        }

        /// <summary>
        /// The measurement group's element names mix namespaces: items are referenced as
        /// MeasurementItemReference in the reusable namespace, and child groups in the data
        /// collection namespace.
        /// </summary>
        public XElement Serialize(MeasurementGroup item)
        {
            var name = "Measurement";
            var retVal = this.SerializeGroupBase(item, this.NamespaceDataCollection, name);
            // The stem "Measurement" plus "ItemReference" yields MeasurementItemReference,
            // matching the MeasurementItem element name used by the Measurement overload.
            retVal.Add(this.GetReferenceTypes(this.NamespaceReusable + $"{name}ItemReference", item.Items));
            retVal.Add(this.GetReferenceTypes(this.NamespaceDataCollection + $"{name}GroupReference", item.ChildGroups));
            return retVal;
        }

        /// <summary>
        /// Writes a measurement scheme; inline measurements come out as MeasurementItem elements.
        /// </summary>
        public XElement Serialize(MeasurementScheme item)
        {
            var retVal = new XElement(this.NamespaceDataCollection + "MeasurementScheme", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceDataCollection + "MeasurementSchemeName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });

            retVal.Add(this.GetReferenceOrInline(
                item.Measurements,
                x => this.GetReferenceType(this.NamespaceReusable + "MeasurementItemReference", x),
                x => this.Serialize(x)));

            retVal.Add(this.GetReferenceOrInline(
                item.MeasurementGroups,
                x => this.GetReferenceType(this.NamespaceDataCollection + "MeasurementGroupReference", x),
                x => this.Serialize(x)));

            return retVal;
        }

        /// <summary>
        /// Builds a MeasurementItem. This includes optional interviewer instructions, timing,
        /// parameters, response domains with their cardinality, concepts, aids and represented
        /// variables.
        /// </summary>
        public XElement Serialize(Measurement item)
        {
            var retVal = new XElement(this.NamespaceDataCollection + "MeasurementItem", this.GetIdentityElements(item));
            // Interviewer instructions are stored as JSON in a user attribute. It is placed
            // straight after the identity elements, ahead of custom fields.
            if (item.InterviewerInstructions.HasValue)
            {
                var instructionAttribute = new UserAttribute
                {
                    Key = "extension:MeasurementInstruction",
                    Value = item.InterviewerInstructions.ToJson()
                };
                retVal.Add(this.GetUserAttributeType(instructionAttribute));
            }
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceDataCollection + "MeasurementItemName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });

            // Requires a non-zero duration of at least one millisecond. For example, 0.0004
            // seconds is skipped, while 2.5 seconds is written.
            if (item.EstimatedTime.Ticks != 0 && item.EstimatedTime.TotalSeconds >= .001)
            {
                // Uses three decimals with the invariant culture, so 2.5 seconds becomes "2.500"
                // regardless of the machine's locale. It is an attribute, so its position among
                // the Add calls does not affect child element order.
                retVal.Add(new XAttribute("estimatedSecondsResponseTime", item.EstimatedTime.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)));
            }

            // In and out parameters receive the measurement itself as context. The bindings follow
            // them.
            retVal.Add(this.GetParameters(this.NamespaceReusable + "InParameter", item.InParameters, item));
            retVal.Add(this.GetParameters(this.NamespaceReusable + "OutParameter", item.OutParameters, item));
            // Bindings are written after both parameter lists and before the measurement type.
            retVal.Add(this.GetBindings(item.Bindings));
            retVal.Add(this.GetCodeValueType(NamespaceDataCollection + "TypeOfMeasurementItem", item.TypeOfMeasurement));
            retVal.Add(this.GetStructuredString(NamespaceDataCollection + "MeasurementItemIntent", item.MeasureIntent));

            // With more than one response domain, all of them are collected under a single
            // StructuredMixedResponseDomain. With exactly one, it is written bare. With none, no
            // response domain element is written.
            if (item.ResponseDomains.Count > 1)
            {
                var mixedDomainElement = new XElement(this.NamespaceDataCollection + "StructuredMixedResponseDomain");
                foreach (var domain in item.ResponseDomains)
                {
                    // A fresh wrapper is created for every domain, so each wrapped domain and its
                    // attachments share one ResponseDomainInMixed element.
                    var rdParent = new XElement(this.NamespaceDataCollection + "ResponseDomainInMixed");
                    var childDomain = this.GetResponseDomainType(domain, item);

                    // ResponseText is not allowed to be wrapped in a "ResponseDomainInMixed"
                    if (domain is ResponseText)
                    {
                        // A ResponseText domain is added directly to the mixed element, without
                        // the ResponseDomainInMixed wrapper.
                        mixedDomainElement.Add(childDomain);
                    }
                    else
                    {
                        // Other domain types go inside the wrapper, and the wrapper is added to
                        // the mixed element. Attachment data added to rdParent later still appears
                        // because the element is already in the tree.
                        rdParent.Add(childDomain);
                        mixedDomainElement.Add(rdParent);
                    }

                    // Attachment to Code
                    if (domain.AttachedToCodes.Count > 0 || (domain.AttachedToValues != null && domain.AttachedToValues.Count > 0))
                    {
                        // Built only when the domain is attached to at least one code or value.
                        // Codes are written first, then values.
                        var attachmentElement = new XElement(this.NamespaceDataCollection + "AttachmentLocation");
                        if (domain.AttachedToCodes.Count > 0)
                        {
                            foreach (var code in domain.AttachedToCodes)
                            {
                                // Each attached code becomes a CodeReference with type "Code".
                                // GetCustomReferenceType is given agency, identifier and version
                                // separately, not a versionable item.
                                attachmentElement.Add(this.GetCustomReferenceType(this.NamespaceReusable + "CodeReference", code.AgencyId, 
                                    code.Identifier, code.Version, "Code", true));
                            }
                        }

                        if (domain.AttachedToValues != null && domain.AttachedToValues.Count > 0)
                        {
                            foreach (var value in domain.AttachedToValues)
                            {
                                // Each value set becomes a DomainSpecificValue holding one Value
                                // element per entry. The attachmentDomain attribute appears only
                                // when AttachmentDomain has a value, because a null attribute is
                                // ignored by the constructor.
                                attachmentElement.Add(new XElement(this.NamespaceDataCollection + "DomainSpecificValue",
                                    value.AttachmentDomain.HasValue ? new XAttribute("attachmentDomain", value.AttachmentDomain.Value) : null,
                                     value.Values.Select(x => new XElement(this.NamespaceReusable + "Value", x))));
                            }
                        }

                        rdParent.Add(attachmentElement);
                    }
                }

                // The mixed domain is added once, after every domain has been placed inside it.
                retVal.Add(mixedDomainElement);
            }
            else if (item.ResponseDomains.Count == 1)
            {
                // A single domain is written unwrapped, directly under the measurement item.
                retVal.Add(this.GetResponseDomainType(item.ResponseDomains[0], item));
            }

            // Cardinality comes from the multiple-response mode. Any gives exactly one (1,1). For
            // other modes, no cardinality element is written.
            if (item.MultipleResponseDomainType == MultipleResponseDomainType.Any)
            {
                retVal.Add(this.GetResponseCardinalityType(1, 1));
            }
            else if (item.MultipleResponseDomainType == MultipleResponseDomainType.All)
            {
                // All requires every domain. With 3 domains, for example, both minimum and maximum
                // are 3.
                retVal.Add(this.GetResponseCardinalityType(item.ResponseDomains.Count, item.ResponseDomains.Count));
            }
            else if (item.MultipleResponseDomainType == MultipleResponseDomainType.Some)
            {
                // Some allows between one and all domains; with 3 domains this is minimum 1 and
                // maximum 3.
                retVal.Add(this.GetResponseCardinalityType(1, item.ResponseDomains.Count));
            }

            // Each concept becomes a separate ConceptReference, in collection order.
            foreach (var concept in item.Concepts)
            {
                retVal.Add(this.GetReferenceType(NamespaceReusable + "ConceptReference", concept));
            }
            // Each external aid is wrapped in its own ExternalAid element that holds either a
            // reference or the inline material from Serialize33.
            foreach (var aid in item.ExternalAids)
            {
                var aidElem = new XElement(this.NamespaceDataCollection + "ExternalAid");
                aidElem.Add(this.GetReferenceOrInline(
                    aid,
                    x => this.GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => this.Serialize33(x)));
                retVal.Add(aidElem);
            }
            // The extra interviewer instruction is written only as a reference, never inline.
            if (item.OtherInterviewerInstruction != null)
            {
                retVal.Add(this.GetReferenceType(this.NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
            }

            // Represented variables are always written as references and come last in the item.
            foreach (var variable in item.RepresentedVariables)
            {
                retVal.Add(this.GetReferenceType(NamespaceReusable + "RepresentedVariableReference", variable));
            }

            return retVal;
        }

        /// <summary>
        /// Writes a measurement activity as a MeasurementConstruct control construct that refers to
        /// its measurement.
        /// </summary>
        public XElement Serialize(MeasurementActivity item)
        {
            var retVal = new XElement(this.NamespaceDataCollection + "MeasurementConstruct", this.GetIdentityElements(item));
            // The layout choice is stored as a user attribute keyed by
            // MeasurementActivity.MultipleChoiceLayoutKey. Its value is the enum's ToString text,
            // placed ahead of custom fields.
            if (item.MultipleChoiceLayout.HasValue)
            {
                var layoutAttr = new UserAttribute
                {
                    Key = MeasurementActivity.MultipleChoiceLayoutKey,
                    Value = item.MultipleChoiceLayout.Value.ToString()
                };
                retVal.Add(this.GetUserAttributeType(layoutAttr));
            }
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            // The name element is ConstructName in the data collection namespace, paired with the
            // reusable Label and Description.
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceDataCollection + "ConstructName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });
            retVal.Add(this.GetParameters(this.NamespaceReusable + "InParameter", item.InParameters, item));
            retVal.Add(this.GetParameters(this.NamespaceReusable + "OutParameter", item.OutParameters, item));
            retVal.Add(this.GetBindings(item.Bindings));
            foreach (var aid in item.ExternalAids)
            {
                var aidElem = new XElement(this.NamespaceDataCollection + "ExternalAid");
                aidElem.Add(this.GetReferenceOrInline(
                    aid,
                    x => this.GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => this.Serialize33(x)));
                retVal.Add(aidElem);
            }
            if (item.OtherInterviewerInstruction != null)
            {
                retVal.Add(this.GetReferenceType(this.NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
            }
            // The measurement is only ever referenced here, never inlined. A null measurement adds
            // nothing.
            if (item.Measurement != null)
            {
                retVal.Add(this.GetReferenceType(this.NamespaceReusable + "MeasurementReference", item.Measurement));
            }
            // ResponseUnit is in the data collection namespace, while AnalysisUnit is in the
            // reusable namespace.
            retVal.Add(this.GetCodeValueType(NamespaceDataCollection + "ResponseUnit", item.ResponseUnit));
            retVal.Add(this.GetCodeValueType(NamespaceReusable + "AnalysisUnit", item.AnalysisUnit));

            return retVal;
        }
        #region Base class overrides

        /// <summary>
        /// Serializes a ControlConstructScheme.
        /// </summary>
        /// <param name="item">Scheme to serialize.</param>
        /// <returns></returns>
        public override XElement Serialize(ControlConstructScheme item)
        {
            // Replaces the 3.2 scheme serializer so that measurement constructs go through this
            // class's MeasurementActivity overload.
            var retVal = new XElement(NamespaceDataCollection + "ControlConstructScheme", GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceDataCollection + "ControlConstructSchemeName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });

            // Constructs are processed in collection order, and each produces at most one child
            // element.
            foreach (var ctl in item.ControlConstructs)
            {
                // In concise bounded description mode every construct is written as a reference,
                // whatever its type, and no inline serialization happens.
                if (UseConciseBoundedDescription)
                {
                    retVal.Add(this.GetReferenceType(this.NamespaceDataCollection + "ControlConstructReference", ctl));
                }
                else
                {
                    // Dispatch is by ItemType, followed by a cast to the matching model type. An
                    // item whose ItemType does not match any branch adds nothing. The base. calls
                    // run the inherited 3.2 implementations directly, even when this class
                    // overrides that overload.
                    if (ctl.ItemType == DdiItemType.ComputationItem)
                    {
                        retVal.Add(base.Serialize((ActionActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.IfThenElse)
                    {
                        retVal.Add(base.Serialize((CustomIfElseActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.Loop)
                    {
                        retVal.Add(base.Serialize((CustomLoopActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.QuestionConstruct)
                    {
                        retVal.Add(base.Serialize((QuestionActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.RepeatUntil)
                    {
                        retVal.Add(base.Serialize((CustomUntilActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.RepeatWhile)
                    {
                        retVal.Add(base.Serialize((CustomWhileActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.Sequence)
                    {
                        retVal.Add(base.Serialize((CustomSequenceActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.StatementItem)
                    {
                        retVal.Add(base.Serialize((StatementActivity)ctl));
                    }
                    else if (ctl.ItemType == DdiItemType.MeasurementConstruct)
                    {
                        // Only measurement constructs use this class's serializer in this chain,
                        // because MeasurementActivity has a 3.3-only overload above.
                        retVal.Add(this.Serialize((MeasurementActivity)ctl));
                    }
                }
            }

            // Control construct groups are inlined through the base serializer, or written as
            // references.
            retVal.Add(this.GetReferenceOrInline(
                item.ControlConstructGroups,
                x => this.GetReferenceType(this.NamespaceDataCollection + "ControlConstructGroupReference", x),
                x => base.Serialize(x)));

            return retVal;
        }

        /// <summary>
        /// Serializes a resource package.
        /// </summary>
        /// <param name="item">Item to serialize.</param>
        /// <returns></returns>
        public override XElement Serialize(ResourcePackage item)
        {
            // Builds the resource package root in the group namespace. Children are added in the
            // order of the calls below, and that order is the element order in the output.
            var retVal = new XElement(this.NamespaceGroup + "ResourcePackage", this.GetIdentityElements(item));
            // Code schemes are not written as child elements. Any non-empty set is stored as a
            // JSON array of URNs in one extension user attribute, for example three schemes give a
            // three-URN array. An empty set writes no attribute.
            if (item.CodeSchemes.Count != 0)
            {
                var attribute = new UserAttribute
                {
                    Key = "extension:CodeListReferences",
                    Value = JsonConvert.SerializeObject(item.CodeSchemes.ToUrns())
                };
                retVal.Add(this.GetUserAttributeType(attribute));
            }
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            // The citation, built from the Dublin Core metadata, comes right after the version
            // description.
            retVal.Add(this.GetCitationType(item.DublinCoreMetadata));
            retVal.Add(this.GetCodeValueType(this.NamespaceGroup + "TypeOfResourcePackage", item.TypeOfResourcePackage));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "Abstract", item.Abstract));
            // Information classifications use the 3.3-only InformationClassification overload
            // further down when inlined.
            retVal.Add(this.GetReferenceOrInline(
                item.InformationClassifications,
                x => this.GetReferenceType(this.NamespaceReusable + "InformationClassificationReference", x),
                x => this.Serialize(x)));
            retVal.Add(this.GetFundingInformations(item.FundingInformations));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "Purpose", item.Purpose));

            // From here on, each scheme collection is given a reference builder and a serializer.
            // The this. lambdas pick the 3.3 overloads in this class, while the base. lambdas call
            // the inherited implementations directly.
            retVal.Add(this.GetReferenceOrInline(
                item.OtherMaterialSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "OtherMaterialSchemeReference", x),
                x => this.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ConceptualComponents,
                x => this.GetReferenceType(this.NamespaceReusable + "ConceptualComponentReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.DataCollections,
                x => this.GetReferenceType(this.NamespaceReusable + "DataCollectionReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.LogicalProducts,
                x => this.GetReferenceType(this.NamespaceReusable + "LogicalProductReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.PhysicalProducts,
                x => this.GetReferenceType(this.NamespaceReusable + "PhysicalDataProductReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.PhysicalInstances,
                x => this.GetReferenceType(this.NamespaceReusable + "PhysicalInstanceReference", x),
                x => base.Serialize(x)));

            // Physical instance groups inline through Serialize33, not through a Serialize
            // overload.
            retVal.Add(this.GetReferenceOrInline(
                item.PhysicalInstanceGroups,
                x=> this.GetReferenceType(this.NamespaceReusable + "PhysicalInstanceGroupReference", x),
                x => this.Serialize33(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.Archives,
                x => this.GetReferenceType(this.NamespaceReusable + "ArchiveReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ClassificationFamilies,
                x=> this.GetReferenceType(this.NamespaceReusable + "ClassificationFamilyReference", x),
                x => this.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ClassificationCorrespondenceTables,
                x => this.GetReferenceType(this.NamespaceReusable + "ClassificationCorrespondenceTableReference", x),
                x => this.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.OrganizationSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "OrganizationSchemeReference", x),
                x => base.Serialize(x)));

            retVal.Add(this.GetReferenceOrInline(
                item.ConceptSchemes,
                x=> this.GetReferenceType(this.NamespaceReusable + "ConceptSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.UniverseSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "UniverseSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ConceptualVariableSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "ConceptualVariableSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.RepresentedVariableSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "RepresentedVariableSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.GeographicLocationSchemes,
                x=> this.GetReferenceType(this.NamespaceReusable + "GeographicLocationSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.InterviewerInstructionSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "InterviewerInstructionSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ControlConstructSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "ControlConstructSchemeReference", x),
                x => this.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.QuestionSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "QuestionSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.MeasurementSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "MeasurementSchemeReference", x),
                x => this.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.CategorySchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "CategorySchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.CodeListSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "CodeListSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.NCubeSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "NCubeSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.VariableSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "VariableSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.PhysicalStructureSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "PhysicalStructureSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.RecordLayoutSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "RecordLayoutSchemeReference", x),
                x => base.Serialize(x)));
            // Quality statement schemes use a different reference element name depending on the
            // schema version: DDI32 writes QualityStatementSchemeReference, and DDI33 writes
            // QualitySchemeReference. Any other version value writes nothing for them.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                retVal.Add(this.GetReferenceOrInline(
                    item.QualityStatementSchemes,
                    x => this.GetReferenceType(this.NamespaceReusable + "QualityStatementSchemeReference", x),
                    x => base.Serialize(x)));
            }
            else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                // The inline serializer is the same base one in both branches; only the reference
                // element name changes.
                retVal.Add(this.GetReferenceOrInline(
                    item.QualityStatementSchemes,
                    x => this.GetReferenceType(this.NamespaceReusable + "QualitySchemeReference", x),
                    x => base.Serialize(x)));
            }
            retVal.Add(this.GetReferenceOrInline(
                item.InstrumentSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "InstrumentSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ProcessingEventSchemes,
                x => this.GetReferenceType(this.NamespaceDataCollection + "ProcessingEventSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ProcessingInstructionSchemes,
                x => this.GetReferenceType(this.NamespaceDataCollection + "ProcessingInstructionSchemeReference", x),
                x => base.Serialize(x)));
            retVal.Add(this.GetReferenceOrInline(
                item.ManagedRepresentationSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "ManagedRepresentationSchemeReference", x),
                x => base.Serialize(x)));
            // Unit type schemes come last in the package and use this class's UnitTypeScheme
            // overload when inlined.
            retVal.Add(this.GetReferenceOrInline(
                item.UnitTypeSchemes,
                x => this.GetReferenceType(this.NamespaceReusable + "UnitTypeSchemeReference", x),
                x => this.Serialize(x)));

            return retVal;
        }
        #endregion

        #region 3.3 specific types

        /// <summary>
        /// Serializes an information classification object.
        /// </summary>
        /// <param name="item">The item to serialize.</param>
        /// <returns></returns>
        public XElement Serialize(InformationClassification item)
        {
            // Information classification is written in the reusable namespace with its type,
            // level, agency, handling rules and policy sources.
            var retVal = new XElement(this.NamespaceReusable + "InformationClassification", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);
            this.AddVersionDescription(retVal, item);
            retVal.Add(this.GetDescribableElements(item));
            retVal.Add(this.GetCodeValueType(this.NamespaceReusable + "TypeOfInformationClassification", item.InformationClassificationType));
            retVal.Add(this.GetCodeValueType(this.NamespaceReusable + "LevelOfInformationClassification", item.LevelOfInformationClassification));
            retVal.Add(this.GetReferenceType(this.NamespaceReusable + "AgencyOrganizationReference", item.Agency));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "DataHandlingPersonnelRules", item.DataHandlingPersonnelRules));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "DataEncryptionRules", item.DataEncryptionRules));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "DataStorageRules", item.DataStorageRules));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "DisposalRules", item.DisposalRules));
            retVal.Add(this.GetStructuredString(this.NamespaceReusable + "DataTransferRules", item.DataTransferRules));
            // Each policy source is wrapped in its own AuthorizedPolicySource element by
            // GetWrappedOtherMaterials.
            retVal.Add(this.GetWrappedOtherMaterials(this.NamespaceReusable + "AuthorizedPolicySource", item.AuthorizedPolicySource));
            return retVal;
        }

        /// <summary>
        /// Serializes a collection of classification index entries.
        /// </summary>
        /// <param name="name">The name of the element to write for each entry.</param>
        /// <param name="items">Items to serialize.</param>
        /// <returns></returns>
        private IEnumerable<XElement> GetClassificationIndexEntryTypes(XName name, IEnumerable<ClassificationIndexEntry> items)
        {
            // A null collection yields an empty sequence, so the caller's Add writes nothing. The
            // iterator runs only when Add enumerates it.
            if (items == null) yield break;
            foreach (var entry in items)
            {
                // Null entries are skipped, not turned into empty elements.
                if (entry == null) continue;
                var retVal = new XElement(name);
                retVal.Add(this.GetStructuredString(NamespaceLogical + "EntryText", entry.EntryText));
                retVal.Add(this.GetReferenceType(NamespaceLogical + "CodesClassificationItemReference", entry.CodesClassificationItem));
                // Index entry dates follow the same null-and-HasValue guard as the other date
                // fields.
                if (entry.ValidFrom != null && entry.ValidFrom.HasValue)
                {
                    retVal.Add(new XElement(NamespaceLogical + "ValidFrom", entry.ValidFrom.StringValue));
                }
                if (entry.ValidTo != null && entry.ValidTo.HasValue)
                {
                    retVal.Add(new XElement(NamespaceLogical + "ValidTo", entry.ValidTo.StringValue));
                }
                retVal.Add(this.GetStructuredString(NamespaceLogical + "CodingInstructions", entry.CodingInstructions));

                yield return retVal;
            }
        }

        /// <summary>
        /// Serializes a collection of CaseLaws.
        /// </summary>
        /// <param name="name">The name of the element to use for each case law entires.</param>
        /// <param name="items">Items to serialize.</param>
        /// <returns></returns>
        private IEnumerable<XElement> GetCaseLawTypes(XName name, IEnumerable<CaseLaw> items)
        {
            // Returns an empty sequence for a null collection, so a missing case law list is
            // harmless to the caller.
            if (items == null) yield break;
            foreach (var caseLaw in items)
            {
                // Null case laws are skipped; each remaining one yields a CaseLaw element with
                // name, description and an optional date.
                if (caseLaw == null) continue;
                var retVal = new XElement(name);
                retVal.Add(this.GetInternationalString(NamespaceLogical + "CaseLawName", caseLaw.Name));
                retVal.Add(this.GetStructuredString(NamespaceReusable + "Description", caseLaw.Description));
                if (caseLaw.CaseLawDate != null && caseLaw.CaseLawDate.HasValue)
                {
                    retVal.Add(new XElement(NamespaceLogical + "CaseLawDate", caseLaw.CaseLawDate.StringValue));
                }
                yield return retVal;
            }
        }

        /// <summary>
        /// Serializes a map element for a Correspondence Table.
        /// </summary>
        /// <param name="map">The map variable to serialize.</param>
        /// <returns></returns>
        private XElement GetClassificationMapType(ClassificationMap map)
        {
            // The element is named Maps for every map, and one element is produced per call. The
            // correspondence table serializer calls this once per map.
            var retVal = new XElement(NamespaceLogical + "Maps");
            retVal.Add(this.GetReferenceType(NamespaceLogical + "SourceClassificationItemReference", map.SourceItem));
            retVal.Add(this.GetReferenceType(NamespaceLogical + "TargetClassificationItemReference", map.TargetItem));
            // IsComplete is always written, rendered by LINQ to XML as "true" or "false".
            retVal.Add(new XElement(NamespaceLogical + "IsComplete", map.IsComplete));
            if (map.ValidFrom != null && map.ValidFrom.HasValue)
            {
                retVal.Add(new XElement(NamespaceLogical + "ValidFrom", map.ValidFrom.StringValue));
            }
            if (map.ValidTo != null && map.ValidTo.HasValue)
            {
                retVal.Add(new XElement(NamespaceLogical + "ValidTo", map.ValidTo.StringValue));
            }

            return retVal;
        }

        /// <summary>
        /// Handles creation of "OtherMaterials" that need to be wrapped in a reference/publication type.
        /// </summary>
        /// <param name="wrapperName">The name of the wrapper element</param>
        /// <param name="items">The other materials to serialize</param>
        /// <returns></returns>
        private IEnumerable<XElement> GetWrappedOtherMaterials(XName wrapperName, IEnumerable<OtherMaterial> items)
        {
            // One wrapper element per material, each holding either an OtherMaterialReference or
            // the inline material from Serialize33. The iterator runs lazily, when the caller's
            // Add enumerates it.
            foreach (var item in items)
            {
                var retItem = new XElement(wrapperName);
                retItem.Add(this.GetReferenceOrInline(
                    item,
                    x => this.GetReferenceType(this.NamespaceReusable + "OtherMaterialReference", x),
                    x => this.Serialize33(x)));

                yield return retItem;
            }
        }

        /// <summary>
        /// Generates label, name, and description elements from an IDescribable item.
        /// </summary>
        /// <param name="item">The input item to serialize.</param>
        /// <param name="namePrefix">Optional prefix to prepend to the "... Name" element written.</param>
        /// <returns></returns>
        private IEnumerable<XElement> GetDescribableElements(IDescribable item, string namePrefix = null)
        {
            // A null or whitespace prefix is treated as no prefix.
            if (string.IsNullOrWhiteSpace(namePrefix))
            {
                namePrefix = string.Empty;
            }
            // The name element is the prefix followed by "Name". For example, prefix "Foo" gives
            // FooName; no prefix gives Name, all in the reusable namespace.
            string name = $"{namePrefix}Name";
            yield return this.GetInternationalString(this.NamespaceReusable + $"{name}", item.ItemName);
            yield return this.GetStructuredString(this.NamespaceReusable + "Label", item.Label);
            yield return this.GetStructuredString(this.NamespaceReusable + "Description", item.Description);
        }
        #endregion

        /// <summary>
        /// Serializes a quality standard.
        /// </summary>
        /// <param name="item">The item to serialize.</param>
        /// <returns></returns>
        public override XElement Serialize(QualityStandard item)
        {
            // Replaces the inherited quality standard serializer so that the concept scheme can be
            // carried as an extension attribute.
            var retVal = new XElement(this.NamespaceReusable + "QualityStandard", this.GetIdentityElements(item));
            this.AddCustomFields(retVal, item);

            // "ConceptScheme" is not valid here, so it is written as an extension attribute.
            if (item.ConceptScheme != null)
            {
                // The attribute value is the URN built by GetItemUrn from the concept scheme's
                // composite identifier. It is added before custom fields, directly after the
                // identity elements.
                var attribute = new UserAttribute
                {
                    Key = "extension:ConceptScheme",
                    Value = GetItemUrn(item.ConceptScheme.CompositeId)
                };
                retVal.Add(this.GetUserAttributeType(attribute));
            }

            this.AddVersionDescription(retVal, item);
            retVal.Add(new[]
            {
                this.GetInternationalString(this.NamespaceReusable + "QualityStandardName", item.ItemName),
                this.GetStructuredString(this.NamespaceReusable + "Label", item.Label),
                this.GetStructuredString(this.NamespaceReusable + "Description", item.Description)
            });

            // The standard's other material is wrapped in a single StandardUsed element, either as
            // a reference or inline through Serialize33.
            if (item.OtherMaterial != null)
            {
                var standardUsed = new XElement(this.NamespaceReusable + "StandardUsed");
                standardUsed.Add(this.GetReferenceOrInline(
                    item.OtherMaterial,
                    x => this.GetReferenceType(this.NamespaceReusable + "OtherMaterialReference", x),
                    x => this.Serialize33(x)));
                retVal.Add(standardUsed);
            }

            // Each definition becomes a ComplianceDefinition holding a concept reference, an
            // external code and requirement text. Any of these that is null is omitted inside the
            // wrapper.
            foreach (var definition in item.Definitions)
            {
                var definitionXML = new XElement(this.NamespaceReusable + "ComplianceDefinition");
                definitionXML.Add(this.GetReferenceType(this.NamespaceReusable + "ComplianceConceptReference", definition.ComplianceConcept));
                definitionXML.Add(this.GetCodeValueType(this.NamespaceReusable + "ExternalComplianceCode", definition.ExternalComplianceCode));
                definitionXML.Add(this.GetStructuredString(this.NamespaceReusable + "ComplianceRequirements", definition.ComplianceRequirements));
                retVal.Add(definitionXML);
            }

            return retVal;
        }

        #region DDI33 specific formatting

        /// <summary>
        /// Gets an XML type for a controlled vocabulary.
        /// </summary>
        /// <param name="elementName">The name of the element to write.</param>
        /// <param name="item">The controlled vocabulary to write.</param>
        /// <param name="isInternational">If true, the language attribute will be serialized.  This requires a schema change in 3.2</param>
        /// <returns>An XML type for a controlled vocabulary.</returns>
        internal override XElement GetCodeValueType(XName elementName, CodeValue item, bool isInternational = false)
        {
            // A null code value yields null, which lets callers pass optional codes straight to
            // Add.
            if (item == null)
            {
                return null;
            }

            // Each attribute is created only when its source property is non-null, and the null
            // placeholders are ignored by the XElement constructor. xml:lang appears only when
            // isInternational is true and a language is set. The code's Value becomes the element
            // text.
            return new XElement(elementName,
                (!isInternational || item.Language == null) ? null : new XAttribute(XNamespace.Xml + "lang", item.Language),
                (item.CodeListId == null) ? null : new XAttribute("controlledVocabularyID", item.CodeListId),
                (item.CodeListName == null) ? null : new XAttribute("controlledVocabularyName", item.CodeListName),
                (item.CodeListAgency == null) ? null : new XAttribute("controlledVocabularyAgencyName", item.CodeListAgency),
                (item.CodeListVersion == null) ? null : new XAttribute("controlledVocabularyVersionID", item.CodeListVersion),
                (item.OtherValue == null) ? null : new XAttribute("otherValue", item.OtherValue),
                (item.CodeListUrn == null) ? null : new XAttribute("controlledVocabularyURN", item.CodeListUrn),
                item.Value);
        }

        /// <summary>
        /// Handles generation of reference types for an item
        /// </summary>
        /// <param name="elementName">The name of the element</param>
        /// <param name="item">The item to serialize</param>
        /// <param name="typeOfObject">Not used in DDI 3.3</param>
        /// <returns></returns>
        public override XElement GetReferenceType(XName elementName, IVersionable item, string typeOfObject = null)
        {
            // A null item produces null, which is what makes the many GetReferenceType calls on
            // optional fields safe to pass to Add.
            if (item == null)
            {
                return null;
            }

            var retVal = new XElement(elementName);
            retVal.Add(new XElement(this.NamespaceReusable + "Agency", item.AgencyId));
            // The identifier is written using its ToString form, between the Agency and Version
            // elements.
            retVal.Add(new XElement(this.NamespaceReusable + "ID", item.Identifier.ToString()));
            retVal.Add(new XElement(this.NamespaceReusable + "Version", item.Version));
            string ddiType = null;
            // TypeOfObject is written only when the item type has a 3.3 mapping. The typeOfObject
            // parameter is not consulted; the element comes from the item's own ItemType.
            if (DdiItemType.TryGetDdiTypeOfObject33(item.ItemType, out ddiType))
            {
                retVal.Add(new XElement(this.NamespaceReusable + "TypeOfObject", ddiType));
            }

            return retVal;
        }

        #endregion

        /// <summary>
        /// Gets a collection of dynamic text strings from a multilingual string.
        /// </summary>
        /// <param name="elementName">Element to wrap each language with.</param>
        /// <param name="multilingualString">Input string.</param>
        /// <returns></returns>
        public override IEnumerable<XElement> GetDynamicText(XName elementName, MultilingualString multilingualString)
        {
            // Builds the whole list eagerly, unlike the iterator helpers above, and returns it at
            // the end.
            var descElements = new List<XElement>();

            // Scoped output is used only when the string has several audiences. Otherwise each
            // language is written once, with no scope attribute.
            if (multilingualString.HasMultipleAudiences)
            {
                var audiences = multilingualString.GetAudiences();
                foreach (var language in multilingualString.KeysWithValuesInAnyAudience)
                {
                    foreach (var audience in audiences)
                    {
                        // Every language is paired with every audience, and a pair is written only
                        // when its text is not blank. For example, languages en and fr with
                        // audiences a and b, where only fr/b is blank, give three elements.
                        string content = multilingualString.GetString(language, audience, false);
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // The audience name goes in the scope attribute of the inner Text
                            // element. The language goes on the outer element as audienceLanguage,
                            // not as xml:lang.
                            var descNameValueInnerEl = new XElement(this.NamespaceDataCollection + "Text", new XAttribute("scope", audience), content);
                            var descElement = new XElement(elementName,
                                new XAttribute("audienceLanguage", language),
                                new XElement(this.NamespaceDataCollection + "LiteralText",
                                descNameValueInnerEl));
                            descElements.Add(descElement);
                        }
                    }
                }
            }
            else
            {
                // Without multiple audiences, each language key that has a value produces exactly
                // one element.
                foreach (var language in multilingualString.KeysWithValues)
                {
                    var descNameValueInnerEl = new XElement(this.NamespaceDataCollection + "Text", multilingualString[language]);
                    var descElement = new XElement(elementName,
                        new XAttribute("audienceLanguage", language),
                        new XElement(this.NamespaceDataCollection + "LiteralText",
                        descNameValueInnerEl));
                    descElements.Add(descElement);
                }
            }

            // An empty multilingual string returns an empty list, not null, so the caller's Add
            // writes nothing.
            return descElements;
        }

        /// <summary>
        /// Writes a structured string to string elements.
        /// </summary>
        /// <param name="elementName">The name of the outer element</param>
        /// <param name="multilingualString">The multlingual string to serialize</param>
        /// <returns>Serialized Label.</returns>
        public override XElement GetStructuredString(XName elementName, MultilingualString multilingualString)
        {
            // Null and empty strings both return null. This is how every optional Label,
            // Description and similar element vanishes from the output.
            if (multilingualString == null)
            {
                return null;
            }

            // IsEmpty is checked separately, so a non-null string with no content produces no
            // outer element.
            if (multilingualString.IsEmpty)
            {
                return null;
            }

            var retVal = new XElement(elementName);
            // When there are several audiences, one Content element is written per non-blank
            // language/audience pair. Each carries both xml:lang and scope.
            if (multilingualString.HasMultipleAudiences)
            {
                var audiences = multilingualString.GetAudiences();
                foreach (var language in multilingualString.KeysWithValuesInAnyAudience)
                {
                    foreach (var audience in audiences)
                    {
                        string content = multilingualString.GetString(language, audience, false);
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // This Content element carries xml:lang, where the dynamic-text method
                            // uses audienceLanguage, and it sits directly under the outer element
                            // with no LiteralText wrapper.
                            retVal.Add(new XElement(this.NamespaceReusable + "Content", new XAttribute(XNamespace.Xml + "lang", language), new XAttribute("scope", audience), content));
                        }
                    }
                }
            }
            else
            {
                foreach (var language in multilingualString.KeysWithValues)
                {
                    // In the single-audience case there is one Content element per language with a
                    // value, carrying only xml:lang. For example, en and de give two Content
                    // children.
                    retVal.Add(new XElement(this.NamespaceReusable + "Content", new XAttribute(XNamespace.Xml + "lang", language), multilingualString[language]));
                }
            }

            return retVal;
        }
    }
}
