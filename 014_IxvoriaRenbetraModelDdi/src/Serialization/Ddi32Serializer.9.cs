using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Structure;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.RdfVocabularies;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;


    using System.Xml.Linq;

    public partial class Ddi32Serializer : Ddi32Base
    {

        IEnumerable<XElement?> GetCompliances(IEnumerable<QualityStatementItem> items)
        {
            if (items == null)
            {
                yield break;
            }
            foreach (var item in items)
            {
                var element = new XElement(NamespaceReusable + "Compliance");
                element.Add(GetReferenceType(NamespaceReusable + "ComplianceConceptReference", item.ComplianceConcept));
                element.Add(GetCodeValueType(NamespaceReusable + "ExternalComplianceCode", item.ExternalComplianceCode));
                element.Add(GetStructuredString(NamespaceReusable + "ComplianceDescription", item.ComplianceDescription));
                yield return element;
            }
        }

        IEnumerable<XElement?> GetCollectionEventTypes(IEnumerable<CollectionEvent> items, IVersionable parent)
        {
            foreach (var item in items)
            {
                yield return GetCollectionEventType(item, parent);
            }
        }


        internal XElement? GetCollectionEventType(CollectionEvent item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }
            var element = new XElement(NamespaceDataCollection + "CollectionEvent",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            // This checks the runtime type, while other methods check SchemaVersion; both gates
            // must agree for 3.3 output to be consistent.
            if (this is Ddi33Serializer)
            {
                // In 3.3 the user attributes come before the name, label and description, so this
                // call must stay ahead of the element.Add below to keep schema element order.
                AddCustomFields(element, item);

                // 3.3. Only
                element.Add(
                    GetInternationalString(NamespaceDataCollection + "CollectionEventName", item.ItemName),
                    GetStructuredString(NamespaceReusable + "Label", item.Label),
                    GetStructuredString(NamespaceReusable + "Description", item.Description)
                );
            }

            // Entries that are neither Organization nor Individual are skipped silently; both
            // kinds are written under the same DataCollectorOrganizationReference name.
            foreach (var c in item.DataCollectorOrganizations)
            {
                if (c is Organization org)
                {
                    element.Add(GetReferenceType(NamespaceDataCollection + "DataCollectorOrganizationReference", org));
                }
                else if (c is Individual ind)
                {
                    element.Add(GetReferenceType(NamespaceDataCollection + "DataCollectorOrganizationReference", ind));
                }
            }
            foreach (var source in item.DataSources)
            {
                var src = new XElement(
                    NamespaceDataCollection + "DataSource",
                    GetStructuredString(NamespaceDataCollection + "SourceDescription", source.Description),
                    GetCodeValueType(NamespaceDataCollection + "SourceType", source.SourceType)
                );
                // Origin is built first and attached only if it got a citation or a location, so
                // an empty Origin element is never written.
                var origin = new XElement(NamespaceDataCollection + "Origin",
                    GetCitationType(source.Citation),
                    (source.Location == null ? null :
                    new XElement(NamespaceDataCollection + "OriginLocation",
                        source.Location)));
                if (origin.HasElements)
                {
                    src.Add(origin);
                }
                src.Add(GetStructuredString(NamespaceDataCollection + "SourceCharacteristic", source.Characteristic));
                // A source whose description, type, origin and characteristic all came back empty
                // is dropped entirely rather than written as a bare DataSource.
                if (src.HasElements)
                {
                    element.Add(src);
                }
            }
            element.Add(GetDate(NamespaceDataCollection + "DataCollectionDate", item.DataCollectionDate));
            // GetDate may return null when there is no frequency date; IntendedFrequency is then
            // not written even if it has a value, because it is only ever nested inside the
            // frequency element.
            var frequency = GetDate(NamespaceDataCollection + "DataCollectionFrequency", item.DataCollectionFrequency);
            if (frequency != null)
            {
                frequency.Add(GetCodeValueType(NamespaceDataCollection + "IntendedFrequency", item.DataCollectionFrequency.IntendedFrequency));
                // Always true once IntendedFrequency or any date child was added; an element with
                // only attributes or text would still be skipped here.
                if (frequency.HasElements)
                {
                    element.Add(frequency);
                }
            }

            foreach (var mode in item.ModesOfCollection)
            {
                element.Add(GetSubCollectionEventType(NamespaceDataCollection + "ModeOfCollection", NamespaceDataCollection + "TypeOfModeOfCollection", mode, parent));
            }
            element.Add(GetReferenceTypes(NamespaceDataCollection + "InstrumentReference", item.Instruments));
            foreach (var x in item.CollectionSituations)
            {
                element.Add(GetSubCollectionEventType(NamespaceDataCollection + "CollectionSituation", NamespaceDataCollection + "TypeOfCollectionSituation", x, parent));
            }
            foreach (var x in item.ActionsToMinimizeLosses)
            {
                element.Add(GetSubCollectionEventType(NamespaceDataCollection + "ActionToMinimizeLosses", NamespaceDataCollection + "TypeOfActionToMinimizeLosses", x, parent));
            }
            element.Add(GetReferenceTypes(NamespaceReusable + "QualityStatementReference", item.QualityStatements));
            return element;
        }
        IEnumerable<XElement?> GetSubCollectionEventTypes(XName elementName, XName typeName, IEnumerable<DataCollectionItem> items, IVersionable parent)
        {
            foreach (var item in items)
            {
                yield return GetSubCollectionEventType(elementName, typeName, item, parent);
            }
        }
        XElement? GetSubCollectionEventType(XName name, XName typeName, DataCollectionItem item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }
            // Items without a value yield null, which XElement.Add ignores, so callers may add the
            // result without checking.
            if (!item.HasValue)
            {
                return null;
            }
            var element = new XElement(
                name,
                GetIdentityElements(item, parent.AgencyId, parent.Version)
            );
            // Identity first, then 3.3 user attributes, then the type code and description; this
            // order follows the schema sequence.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(element, item);
            }
            element.Add(GetCodeValueType(typeName, item.CodedType));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            return element;
        }

        protected XElement? GetCitationType(DublinCore? item)
        {
            if (item == null)
            {
                return null;
            }
            var element = new XElement(NamespaceReusable + "Citation");
            element.Add(GetInternationalString(NamespaceReusable + "Title", item.Title));
            element.Add(GetInternationalString(NamespaceReusable + "SubTitle", item.SubTitle));
            element.Add(GetInternationalString(NamespaceReusable + "AlternateTitle", item.AlternateTitle));
            foreach (var creator in item.Creators)
            {
                // creators are required
                var citationCreator = new XElement(NamespaceReusable + "Creator");
                element.Add(citationCreator);
                var name = GetInternationalString(NamespaceReusable + "CreatorName", creator.Name);
                // An affiliation with no name still produces a CreatorName element so the
                // attribute has somewhere to go; with neither, name stays null and the Creator is
                // written empty.
                if (!string.IsNullOrWhiteSpace(creator.Affiliation))
                {
                    name ??= new XElement(NamespaceReusable + "CreatorName");
                    name.Add(new XAttribute("affiliation", creator.Affiliation));
                }
                citationCreator.Add(name);
                if (creator.AgentReference != null)
                {
                    citationCreator.Add(GetReferenceType(NamespaceReusable + "CreatorReference", creator.AgentReference));
                }
            }
            foreach (var publisher in item.Publishers)
            {
                var citationPublisher = new XElement(NamespaceReusable + "Publisher");
                element.Add(citationPublisher);
                var publisherName = GetInternationalString(NamespaceReusable + "PublisherName", publisher.Name);
                if (!string.IsNullOrWhiteSpace(publisher.Affiliation))
                {
                    publisherName ??= new XElement(NamespaceReusable + "PublisherName");
                    publisherName.Add(new XAttribute("affiliation", publisher.Affiliation));
                }
                citationPublisher.Add(publisherName);
                citationPublisher.Add(GetCodeValueTypes(NamespaceReusable + "PublisherRole", publisher.Roles));
                if (publisher.AgentReference != null)
                {
                    citationPublisher.Add(GetReferenceType(NamespaceReusable + "PublisherReference", publisher.AgentReference));
                }
            }
            foreach (var contributor in item.Contributors)
            {
                var citationContributor = new XElement(NamespaceReusable + "Contributor");
                element.Add(citationContributor);
                var contributorName = GetInternationalString(NamespaceReusable + "ContributorName", contributor.Name);
                // Unlike creators and publishers, a contributor always gets a ContributorName
                // element, even when both name and affiliation are empty.
                contributorName ??= new XElement(NamespaceReusable + "ContributorName");

                if (!string.IsNullOrWhiteSpace(contributor.Affiliation))
                {
                    contributorName.Add(new XAttribute("affiliation", contributor.Affiliation));
                }
                citationContributor.Add(contributorName);
                citationContributor.Add(GetCodeValueTypes(NamespaceReusable + "ContributorRole", contributor.Roles));
                if (contributor.AgentReference != null)
                {
                    citationContributor.Add(GetReferenceType(NamespaceReusable + "ContributorReference", contributor.AgentReference));
                }
            }
            element.Add(
                item.Date.HasValue
                    ? new XElement(NamespaceReusable + "PublicationDate",
                        new XElement(NamespaceReusable + "SimpleDate", item.Date.Value))
                    : null);
            element.Add(GetCodeValueTypes(NamespaceReusable + "Language", item.Languages));

            element.Add(item.Identifiers.Select(x => new XElement(
                NamespaceReusable + "InternationalIdentifier",
                new XElement(NamespaceReusable + "IdentifierContent", x.Identifier),
                new XElement(NamespaceReusable + "ManagingAgency", CodeValue.IsNullOrWhiteSpace(x.ManagingAgency) ? "unknown" : x.ManagingAgency.Value)
            )));

            element.Add(GetInternationalString(NamespaceReusable + "Copyright", item.Rights));
            element.Add(GetDublinCoreField(NamespacePurlDcTerms + "accessRights", item.AccessRights));
            // The license field is written for 3.3 only; accessRights is written for both
            // versions.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetDublinCoreField(NamespacePurlDcTerms + "license", item.License));
            }

            element.Add(GetDublinCoreField(NamespacePurlDc + "coverage", item.Coverage));
            element.Add(GetDublinCoreField(NamespacePurlDc + "description", item.Description));
            element.Add(GetDublinCoreField(NamespacePurlDc + "type", item.Type));
            element.Add(GetDublinCoreField(NamespacePurlDc + "format", item.Format));
            element.Add(GetDublinCoreField(NamespacePurlDc + "relation", item.Relation));
            element.Add(GetDublinCoreField(NamespacePurlDc + "source", item.Source));
            element.Add(GetDublinCoreField(NamespacePurlDc + "subject", item.Subject));
            return element;
        }

        IEnumerable<XElement?>? GetDublinCoreField(XName elementName, MultilingualString item)
        {
            // Returning null rather than an empty list lets the caller pass the result straight to
            // Add; one element is written per language that has a value, tagged with xml:lang.
            if (item.IsEmpty)
            {
                return null;
            }
            var result = new List<XElement?>();
            foreach (var k in item.KeysWithValues)
            {
                result.Add(new XElement(elementName, new XAttribute(XNamespace.Xml + "lang", k), item[k]));
            }
            return result;
        }
        /// <summary>
        /// Builds the same user attributes as AddCustomFields but returns them as a list. When
        /// ddi33only is set and the target is not 3.3 the list is empty.
        /// </summary>
        protected IEnumerable<XElement?> GetCustomFields(IHasCustomFields item, bool ddi33only)
        {
            var result = new List<XElement?>();

            // Some user attributes are only 3.3.
            if (ddi33only && SchemaVersion != DdiSchemaVersion.DDI33)
            {
                return result;
            }

            foreach (var x in item.UserAttributes)
            {
                result.Add(GetUserAttributeType(x));
            }
            foreach (var x in item.CustomFields)
            {
                var kvp = new UserAttribute();
                kvp.Key = "extension:CustomField";
                // Each custom field becomes one user attribute keyed "extension:CustomField", with
                // the field serialized to JSON as its value.
                kvp.Value = CustomFieldJson.Serialize(x);
                result.Add(GetUserAttributeType(kvp));
            }

            // Only 3.2 output carries other-material custom fields here, because 3.3 writes
            // RelatedOtherMaterialReference instead, as done in AddVersionDescription.
            if (this is not Ddi.Serialization.Ddi33Serializer)
            {
                // For DDI 3.2, add custom fields for Other Materials as well.
                if (item is IVersionable v)
                {
                    foreach (var o in v.OtherMaterials)
                    {
                        foreach (var x in o.CustomFields)
                        {
                            var kvp = new UserAttribute();
                            // The key ends with the material's identifier, e.g.
                            // "extension:OtherMaterialCustomField:" followed by that identifier,
                            // so each field can be matched to its material on reading.
                            kvp.Key = "extension:OtherMaterialCustomField:" + o.Identifier.ToString();
                            kvp.Value = CustomFieldJson.Serialize(x);
                            result.Add(GetUserAttributeType(kvp));
                        }
                    }
                }
            }

            // Image links and the successor link are written for both schema versions whenever
            // they are set.
            if (item is IVersionable thing)
            {
                if (thing.ThumbnailImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:ThumbnailImage";
                    kvp.Value = thing.ThumbnailImageUri.ToString();
                    result.Add(GetUserAttributeType(kvp));
                }
                if (thing.BannerImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:BannerImage";
                    kvp.Value = thing.BannerImageUri.ToString();
                    result.Add(GetUserAttributeType(kvp));
                }
                if (thing.SucceededBy != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:TypedSucceededBy";
                    kvp.Value = thing.SucceededBy.ToString();
                    result.Add(GetUserAttributeType(kvp));
                }
            }

            return result;
        }
        /// <summary>
        /// Same output as GetCustomFields with ddi33only false, but added straight to the element;
        /// changes to the key strings must be made in both methods.
        /// </summary>
        protected void AddCustomFields(XElement element, IHasCustomFields item)
        {
            foreach (var x in item.UserAttributes)
            {
                element.Add(GetUserAttributeType(x));
            }
            foreach (var x in item.CustomFields)
            {
                var kvp = new UserAttribute();
                kvp.Key = "extension:CustomField";
                kvp.Value = CustomFieldJson.Serialize(x);
                element.Add(GetUserAttributeType(kvp));
            }

            if (this is not Ddi.Serialization.Ddi33Serializer)
            {
                // For DDI 3.2, add custom fields for Other Materials as well.
                if (item is IVersionable v)
                {
                    foreach (var o in v.OtherMaterials)
                    {
                        foreach (var x in o.CustomFields)
                        {
                            var kvp = new UserAttribute();
                            kvp.Key = "extension:OtherMaterialCustomField:" + o.Identifier.ToString();
                            kvp.Value = CustomFieldJson.Serialize(x);
                            element.Add(GetUserAttributeType(kvp));
                        }
                    }
                }
            }

            if (item is IVersionable thing)
            {
                if (thing.ThumbnailImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:ThumbnailImage";
                    kvp.Value = thing.ThumbnailImageUri.ToString();
                    element.Add(GetUserAttributeType(kvp));
                }
                if (thing.BannerImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:BannerImage";
                    kvp.Value = thing.BannerImageUri.ToString();
                    element.Add(GetUserAttributeType(kvp));
                }
                if (thing.SucceededBy != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:TypedSucceededBy";
                    kvp.Value = thing.SucceededBy.ToString();
                    element.Add(GetUserAttributeType(kvp));
                }
            }
        }
        protected void AddVersionDescription(XElement element, IVersionable item)
        {
            element.Add(string.IsNullOrWhiteSpace(item.VersionResponsibility)
                ? null
                : new XElement(NamespaceReusable + "VersionResponsibility", item.VersionResponsibility));
            // Only the RationaleDescription child is written; RationaleCode is left out.
            if (item.VersionRationale.HasValue)
            {
                // Required
                // VersionRationale/RationaleDescription is required
                // VersionRationale/RationaleCode is optional
                element.Add(new XElement(NamespaceReusable + "VersionRationale",
                    GetInternationalString(NamespaceReusable + "RationaleDescription", item.VersionRationale)));
            }
            element.Add(GetBasedOnObjectType(item.BasedOn));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetReferenceTypes(NamespaceReusable + "RelatedOtherMaterialReference", item.OtherMaterials));
            }
        }
        XElement? GetBasedOnObjectType(BasedOn item)
        {
            if (item == null)
            {
                return null;
            }
            // A BasedOn with no items is dropped even if it has a description or code, since there
            // would be no BasedOnReference.
            if (item.Items.Count == 0)
            {
                return null;
            }
            var element = new XElement(NamespaceReusable + "BasedOnObject");
            element.Add(GetReferenceTypes(NamespaceReusable + "BasedOnReference", item.Items));
            element.Add(GetInternationalString(NamespaceReusable + "BasedOnRationaleDescription", item.Description));
            element.Add(GetCodeValueType(NamespaceReusable + "BasedOnRationaleCode", item.Code));
            return element;
        }


        void AddBaseRepresentation(XElement element, ResponseDomain item)
        {
            // construct the optional MissingValues attribute
            var missingValues = string.Join(" ", item.MissingValues);
            element.Add(string.IsNullOrWhiteSpace(missingValues) ? null : new XAttribute("missingValue", missingValues));

            // Always written, including when the value is false.
            element.Add(new XAttribute("blankIsMissingValue", item.BlankIsMissingValue));
            if (item.ClassificationLevel != CategoryRelation.UnspecifiedOrUnknown)
            {
                // The attribute value is the enum member name; UnspecifiedOrUnknown leaves the
                // attribute out.
                element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)!));
            }
            element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType));
            element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat));

            // DDI 3.3
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetCodeValueType(NamespaceReusable + "MeasurementUnit", item.MeasurementUnit));
            }
        }
        protected XElement? GetResponseDomainType(ResponseDomain responseDomain, IVersionable parent)
        {
            if (responseDomain == null)
            {
                return null;
            }
            // Subtypes are tested in order, so a class deriving from one of these types goes to
            // the first match. A type not listed here throws.
            if (responseDomain is TextDomain)
            {
                return GetTextDomainType((TextDomain)responseDomain);
            }
            if (responseDomain is CodeDomain)
            {
                return GetCodeDomainType((CodeDomain)responseDomain);
            }
            if (responseDomain is NumericDomain)
            {
                return GetNumericDomainType((NumericDomain)responseDomain);
            }
            if (responseDomain is DateTimeDomain)
            {
                return GetDateTimeDomainType((DateTimeDomain)responseDomain);
            }
            if (responseDomain is ResponseText)
            {
                var item = responseDomain as ResponseText;
                return new XElement(NamespaceDataCollection + "ResponseTextSet",
                    GetDynamicText(NamespaceDataCollection + "ResponseText", item.Text));
            }
            if (responseDomain is CategoryDomain)
            {
                return GetCategoryDomainType((CategoryDomain)responseDomain, parent);
            }
            if (responseDomain is NominalDomain)
            {
                return GetNominalDomainType((NominalDomain)responseDomain, parent);
            }
            if (responseDomain is ScaleDomain)
            {
                return GetScaleDomainType((ScaleDomain)responseDomain, parent);
            }
            if (responseDomain is RankingDomain)
            {
                return GetRankingDomainType((RankingDomain)responseDomain, parent);
            }
            if (responseDomain is DistributionDomain)
            {
                return GetDistributionDomainType((DistributionDomain)responseDomain, parent);
            }
            throw new InvalidOperationException("Unknown response domain");
        }


        void AddBaseTextRepresentation(XElement element, TextDomain item)
        {
            AddBaseRepresentation(element, item);
            // Null lengths and a blank regex add nothing, because XElement.Add ignores null.
            element.Add(item.MaxLength == null ? null : new XAttribute("maxLength", item.MaxLength.Value));
            element.Add(item.MinLength == null ? null : new XAttribute("minLength", item.MinLength.Value));
            element.Add(string.IsNullOrWhiteSpace(item.Regex) ? null : new XAttribute("regExp", item.Regex));
        }

        XElement? GetTextRepresentationType(TextDomain item)
        {
            var element = new XElement(NamespaceReusable + "TextRepresentation");
            AddBaseTextRepresentation(element, item);
            return element;
        }

        XElement? GetTextDomainType(TextDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "TextDomain");
            AddBaseTextRepresentation(element, item);
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );
            if (item.OutParameter != null)
            {
                // OutParameters are specific to a DDI Implementation.  Since DDI-FlatDoc is not an IVersionable,
                // pass null as the parent when serializing the parameter.  If/when DDI gets out parameters as a concept,
                // incorporate the correct parent namespace.
                element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, null));
            }
            return element;
        }

        void AddBaseCodeListRepresentation(XElement element, CodeDomain item)
        {
            AddBaseRepresentation(element, item);
            if (item.Codes != null)
            {
                // Codes take precedence; a classification reference is written only when there is
                // no code list and the target is 3.3.
                element.Add(item.Codes == null ? null : GetReferenceType(NamespaceReusable + "CodeListReference", item.Codes));
            }
            else if (item.Classification != null && this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetReferenceType(NamespaceReusable + "StatisticalClassificationReference", item.Classification));
            }
        }


        XElement? GetCodeRepresentationType(CodeDomain item)
        {
            var element = new XElement(NamespaceReusable + "CodeRepresentation");
            AddBaseCodeListRepresentation(element, item);
            return element;
        }

        XElement? GetMissingCodeRepresentationType(CodeDomain item)
        {
            var element = new XElement(NamespaceReusable + "MissingCodeRepresentation");
            AddBaseCodeListRepresentation(element, item);
            return element;
        }

        XElement? GetCodeDomainType(CodeDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "CodeDomain");
            AddBaseCodeListRepresentation(element, item);

            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
            // OutParameters are specific to a DDI Implementation.  Since DDI-FlatDoc is not an IVersionable,
            // pass null as the parent when serializing the parameter.  If/when DDI gets out parameters as a concept,
            // incorporate the correct parent namespace.
            if (item.OutParameter != null)
            {
                element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, null));
            }
            // SelectOne writes 1..1 and SelectAllThatApply writes 0 to unbounded. SelectUpToN
            // writes 0..N only when N is set; otherwise no cardinality is written.
            if (item.MultipleChoiceType == MultipleChoiceType.SelectOne)
            {
                element.Add(GetResponseCardinalityType(1, 1));
            }
            else if (item.MultipleChoiceType == MultipleChoiceType.SelectAllThatApply)
            {
                element.Add(GetResponseCardinalityType(0, null));
            }
            else if (item.MultipleChoiceType == MultipleChoiceType.SelectUpToN)
            {
                if (item.SelectUpTo.HasValue)
                {
                    element.Add(GetResponseCardinalityType(0, item.SelectUpTo.Value));
                }
            }
            return element;
        }

        /// <summary>
        /// Gets the Category Domain element, with its attributes,
        /// Label, Description and OutParameter.
        /// </summary>
        /// <param name="item">The CategoryDomain to serialize</param>
        /// <param name="parent">The item that contains the QuestionItem using this CategoryDomain</param>
        /// <returns>The Category domain element</returns>
        XElement? GetCategoryDomainType(CategoryDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "CategoryDomain");
            AddBaseCategoryRepresentation(element, item);
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            // Unlike the text and code domains, the parent is passed here and the parameter is
            // added even when OutParameter is null, leaving GetParameter to handle that case.
            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));
            return element;
        }

        void AddBaseCategoryRepresentation(XElement element, CategoryDomain item)
        {
            AddBaseRepresentation(element, item);
            element.Add(GetReferenceType(NamespaceReusable + "CategorySchemeReference", item.CategoryScheme));
        }

        XElement? GetCategoryRepresentationType(CategoryDomain item)
        {
            var element = new XElement(NamespaceReusable + "CategoryRepresentation");
            AddBaseCategoryRepresentation(element, item);
            return element;
        }


        XElement? GetDistributionDomainType(DistributionDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "DistributionDomain");

            AddBaseDistributionRepresentation(element, item);

            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label), 
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));
            return element;
        }

        void AddBaseDistributionRepresentation(XElement element, DistributionDomain item)
        {
            AddBaseRepresentation(element, item);
            // Null decimal positions add no attribute. DistributionValue is always written, even
            // when its value is null.
            element.Add(item.DecimalPositions == null ? null : new XAttribute("decimalPositions", item.DecimalPositions));
            element.Add(new XElement(NamespaceReusable + "DistributionValue", item.DistributionValue));
        }


    }
