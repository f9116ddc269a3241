using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Serializer : Ddi32Base
    {
        /// <summary>
        /// The order of the Add calls fixes the child element order in the output, so new children
        /// must be inserted at the position they occupy in the schema sequence.
        /// </summary>
        public XElement Serialize(LogicalProduct item)
        {
            var itemElement = new XElement(
                NamespaceLogical + "LogicalProduct",
                GetIdentityElements(item));

            // Code list links are stored as a JSON array of URNs in a user attribute, and only
            // when the list is non-empty, so an empty list produces no attribute.
            if (item.CodeLists.Count != 0)
            {
                var urnsCodeLists = new UserAttribute
                {
                    Key = (CodeValue)"extension:CodeListReferences",
                    Value = (CodeValue)Newtonsoft.Json.JsonConvert.SerializeObject(item.CodeLists.ToUrns())
                };
                itemElement.Add(GetUserAttributeType(urnsCodeLists));
            }

            AddCustomFields(itemElement, item);
            AddVersionDescription(itemElement, item);

            itemElement.Add(
                GetInternationalString(NamespaceLogical + "LogicalProductName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            itemElement.Add(GetCoverage(item.Coverage, item));

            itemElement.Add(GetReferenceOrInline(item.DataRelationships,
                x => GetReferenceType(NamespaceReusable + "DataRelationshipReference", x),
                x => Serialize(x)));

            // Other materials are written only for DDI32; under any other schema version they are
            // omitted from the logical product.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                itemElement.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
            }

            itemElement.Add(GetReferenceOrInline(item.CategorySchemes,
                x => GetReferenceType(NamespaceReusable + "CategorySchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.CodeListSchemes,
                x => GetReferenceType(NamespaceReusable + "CodeListSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.ManagedRepresentationSchemes,
                x => GetReferenceType(NamespaceReusable + "ManagedRepresentationSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.RepresentedVariableSchemes,
                x => GetReferenceType(NamespaceReusable + "RepresentedVariableSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.VariableSchemes,
                x => GetReferenceType(NamespaceReusable + "VariableSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.NCubeSchemes,
                x => GetReferenceType(NamespaceReusable + "NCubeSchemeReference", x),
                x => Serialize(x)));

            return itemElement;
        }

        public XElement Serialize(DataCollectionMethodology item)
        {
            var element = new XElement(
                NamespaceDataCollection + "Methodology",
                GetIdentityElements(item));

            // Under DDI32, name, label and description are carried as JSON user attributes, each
            // only when non-empty. Under DDI33 they are written as regular elements after the
            // version description instead, so each value appears in exactly one form per schema
            // version.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                if (!item.ItemName.IsEmpty)
                {
                    var userAttributeType = new UserAttribute
                    {
                        Key = (CodeValue)"extension:ItemName",
                        Value = (CodeValue)item.ItemName.ToJson()
                    };
                    element.Add(GetUserAttributeType(userAttributeType));
                }

                if (!item.Label.IsEmpty)
                {
                    var userAttributeType = new UserAttribute
                    {
                        Key = (CodeValue)"extension:Label",
                        Value = (CodeValue)item.Label.ToJson()
                    };
                    element.Add(GetUserAttributeType(userAttributeType));
                }

                if (!item.Description.IsEmpty)
                {
                    var userAttributeType = new UserAttribute
                    {
                        Key = (CodeValue)"extension:Description",
                        Value = (CodeValue)item.Description.ToJson()
                    };
                    element.Add(GetUserAttributeType(userAttributeType));
                }
            }

            AddCustomFields(element, item);
            AddVersionDescription(element, item);
            // These elements must come after the custom fields and version description to keep the
            // element order that the DDI33 branch relies on.
            if(SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(        
                GetInternationalString(NamespaceDataCollection + "MethodologyName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
            }

            // Child methodology entries take the parent's agency and version, and they repeat the
            // parent's custom fields instead of their own. The same pattern applies to the time
            // method, sampling procedure and deviation lists below.
            element.Add(item.Methodology.Select(x =>
                new XElement(NamespaceDataCollection + "DataCollectionMethodology",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfDataCollectionMethodology", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            element.Add(item.TimeMethod.Select(x =>
                new XElement(NamespaceDataCollection + "TimeMethod",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfTimeMethod", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            // Weighting methodologies are emitted only for DDI33, and only when there are any;
            // under DDI32 they are dropped.
            if (SchemaVersion == DdiSchemaVersion.DDI33 && item.WeightingMethodologies.Count > 0)
            {
                element.Add(GetReferenceOrInline(item.WeightingMethodologies,
                x => GetReferenceType(NamespaceDataCollection + "WeightingMethodologyReference", x),
                x => Serialize(x)));
            }

            element.Add(item.SamplingProcedure.Select(x =>
                new XElement(NamespaceDataCollection + "SamplingProcedure",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfSamplingProcedure", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            element.Add(item.DeviationFromSampleDesign.Select(x =>
                new XElement(NamespaceDataCollection + "DeviationFromSampleDesign",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfDeviationFromSampleDesign", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            element.Add(item.Software.Select(x =>
                GetSoftware(NamespaceDataCollection + "DataCollectionSoftware", x)
            ));

            element.Add(GetReferenceTypes(NamespaceReusable + "QualityStatementReference",
                item.QualityStatements));

            return element;
        }

        public XElement Serialize(NCube item)
        {
            var element = new XElement(
                NamespaceLogical + "NCube",
                GetIdentityElements(item));

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            element.Add(
                GetInternationalString(NamespaceLogical + "NCubeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            element.Add(GetReferenceTypes(NamespaceReusable + "UniverseReference", item.Universes));

            element.Add(GetCodeValueType(NamespaceLogical + "SourceUnit", item.SourceUnit));

            element.Add(GetCodeValueType(NamespaceReusable + "AnalysisUnit", item.AnalysisUnit));

            element.Add(GetStructuredString(NamespaceReusable + "Purpose", item.Purpose));

            // Dimension ranks are 1-based while the list is 0-based, so a cube with 3 dimensions
            // writes ranks 1, 2, 3 from indexes 0, 1, 2. The rank follows list order, so
            // reordering Dimensions changes the output.
            for (var i = 1; i <= item.Dimensions.Count; i++)
            {
                element.Add(new XElement(NamespaceLogical + "Dimension",
                    new XAttribute("rank", i),
                    GetReferenceType(NamespaceReusable + "VariableReference", item.Dimensions[i - 1])));
            }

            foreach (var variable in item.Measures)
            {
                // Measure definitions get an identity built from an empty Guid plus the cube's
                // agency and version, so every measure in a cube shares the same identifier.
                element.Add(new XElement(NamespaceLogical + "MeasureDefinition",
                    GetIdentityElements(System.Guid.Empty, item.AgencyId, item.Version),
                    GetReferenceType(NamespaceReusable + "VariableReference", variable)));
            }

            return element;
        }

        public XElement Serialize(NCubeGroup item)
        {
            // The child name is used to build both the NCube reference and the NCubeGroup
            // reference element names, so it must match the element names in the logical
            // namespace.
            const string childname = "NCube";
            var element = SerializeGroupBase(item, NamespaceLogical, childname);

            element.Add(GetReferenceTypes(NamespaceReusable + childname + "Reference", item.Items));
            element.Add(GetReferenceTypes(NamespaceLogical + childname + "GroupReference", item.ChildGroups));

            return element;
        }

        public XElement Serialize(NCubeScheme item)
        {
            var itemElement = new XElement(
                NamespaceLogical + "NCubeScheme",
                GetIdentityElements(item));

            AddCustomFields(itemElement, item);

            AddVersionDescription(itemElement, item);

            itemElement.Add(
                GetInternationalString(NamespaceLogical + "NCubeSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            itemElement.Add(GetReferenceOrInline(item.NCubes,
                x => GetReferenceType(NamespaceReusable + "NCubeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.NCubeGroups,
                x => GetReferenceType(NamespaceLogical + "NCubeGroupReference", x),
                x => Serialize(x)));

            return itemElement;
        }

        public XElement Serialize(Organization item)
        {
            var itemElement = new XElement(NamespaceArchive + "Organization",
                GetIdentityElements(item));

            // The ROR id is written only when it is set, converted to text through ToString into a
            // user attribute.
            if (item.RorId != null)
            {
                var userAttributeType = new UserAttribute
                {
                    Key = (CodeValue)"extension:RorId",
                    Value = (CodeValue)item.RorId.ToString(),
                };
                itemElement.Add(GetUserAttributeType(userAttributeType));
            }

            AddCustomFields(itemElement, item);

            AddVersionDescription(itemElement, item);

            const string formalName = "LegalName";
            const string nickname = "Nickname";

            // OrganizationIdentification is written only when at least one of its possible
            // children has a value; otherwise the element is left out rather than emitted empty.
            if (item.ItemName.HasValue || item.LegalName.HasValue || item.Abbreviation.HasValue || item.Nickname.HasValue || !string.IsNullOrWhiteSpace(item.OrganizationId)
                || item.OrganizationImageUri != null)
            {
                var identification = new XElement(NamespaceArchive + "OrganizationIdentification");
                // Tracks whether the abbreviation has been attached to a name, so that later
                // branches neither repeat it nor drop it.
                var abbreviationUsed = false;

                if (item.ItemName.HasValue)
                {
                    var name = GetInternationalString(NamespaceArchive + "OrganizationName", item.ItemName);
                    name.Add(new XAttribute("isPreferred", true));

                    if (item.Abbreviation.HasValue)
                    {
                        name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                        abbreviationUsed = true;
                    }

                    identification.Add(name);
                }

                if (item.LegalName.HasValue)
                {
                    var name = GetInternationalString(NamespaceArchive + "OrganizationName", item.LegalName);
                    name.Add(new XAttribute("isFormal", true));
                    name.Add(new XAttribute("context", formalName));
                    if (!abbreviationUsed && item.Abbreviation.HasValue)
                    {
                        name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                        abbreviationUsed = true;
                    }

                    identification.Add(name);
                }

                if (item.Nickname.HasValue)
                {
                    var name = GetInternationalString(NamespaceArchive + "OrganizationName", item.Nickname);
                    name.Add(new XAttribute("context", nickname));
                    if (!abbreviationUsed && item.Abbreviation.HasValue)
                    {
                        name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                        abbreviationUsed = true;
                    }

                    identification.Add(name);
                }

                // If the abbreviation was not yet added, add it to the output
                if (item.Abbreviation.HasValue && !abbreviationUsed)
                {
                    var name = new XElement(NamespaceArchive + "OrganizationName");
                    name.Add(new XAttribute("context", "Abbreviation"));
                    name.Add(new XElement(NamespaceReusable + "String", new XAttribute(System.Xml.Linq.XNamespace.Xml + "lang", "en-US"), string.Empty));
                    name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                    identification.Add(name);
                }

                // The registry attribute falls back to "DDIAgencyRegistry" when no registry id is
                // set, so an agency id is always written with a registryID. Null results here and
                // for the image are skipped by Add.
                var maintainable = string.IsNullOrWhiteSpace(item.OrganizationId) ? null :
                   new XElement(NamespaceArchive + "DDIMaintenanceAgencyID", item.OrganizationId,
                   new XAttribute("registryID", string.IsNullOrWhiteSpace(item.OrganizationIDRegistryId) ? "DDIAgencyRegistry" : item.OrganizationIDRegistryId));
                identification.Add(maintainable);

                var image = item.OrganizationImageUri == null ? null :
                    new XElement(NamespaceArchive + "OrganizationImage", new XElement(NamespaceReusable + "ImageLocation", item.OrganizationImageUri));
                identification.Add(image);

                itemElement.Add(identification);
            }

            itemElement.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            itemElement.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords));

            foreach (var location in item.Locations)
            {
                itemElement.Add(GetContactInformationType(NamespaceArchive + "ContactInformation", location));
            }

            return itemElement;
        }

        public XElement Serialize(Individual item)
        {
            var itemElement = new XElement(NamespaceArchive + "Individual",
                GetIdentityElements(item));

            AddCustomFields(itemElement, item);

            // The affiliation is written as the URN of the organization's composite id inside a
            // user attribute, not as a reference element.
            if (item.Affiliation != null)
            {
                var orgType = new UserAttribute();
                orgType.Key = (CodeValue)"extension:Affiliation";
                orgType.Value = (CodeValue)this.GetItemUrn(item.Affiliation.CompositeId);
                itemElement.Add(GetUserAttributeType(orgType));
            }

            AddVersionDescription(itemElement, item);

            // The identification element is attached before it is filled; because XElement keeps a
            // reference, children added later still show up in the output. It is written even when
            // it ends up with no children.
            var identification = new XElement(NamespaceArchive + "IndividualIdentification");
            itemElement.Add(identification);

            // Names
            foreach (var name in item.Names)
            {
                var indName = new XElement(NamespaceArchive + "IndividualName");
                indName.Add(string.IsNullOrWhiteSpace(name.Prefix) ? null : new XElement(NamespaceArchive + "Prefix", name.Prefix));
                indName.Add(string.IsNullOrWhiteSpace(name.First) ? null : new XElement(NamespaceArchive + "FirstGiven", name.First));
                indName.Add(string.IsNullOrWhiteSpace(name.Middle) ? null : new XElement(NamespaceArchive + "Middle", name.Middle));
                indName.Add(string.IsNullOrWhiteSpace(name.Last) ? null : new XElement(NamespaceArchive + "LastFamily", name.Last));
                indName.Add(string.IsNullOrWhiteSpace(name.Suffix) ? null : new XElement(NamespaceArchive + "Suffix", name.Suffix));
                indName.Add(GetInternationalString(NamespaceArchive + "FullName", name.FullName));
                indName.Add(GetDate(NamespaceReusable + "EffectivePeriod", name.EffectivePeriod));
                indName.Add(GetInternationalString(NamespaceReusable + "Abbreviation", name.Abbreviation));
                indName.Add(GetCodeValueType(NamespaceArchive + "TypeOfIndividualName", name.TypeOfName));

                // isPreferred and isFormal are written only when the name sets them; when null the
                // attribute is left out rather than written as false.
                if (name.IsPreferred.HasValue)
                {
                    indName.Add(new XAttribute("isPreferred", name.IsPreferred.Value));
                }

                if (name.IsFormal.HasValue)
                {
                    indName.Add(new XAttribute("isFormal", name.IsFormal.Value));
                }

                identification.Add(indName);
            }

            // The ORCID is written as its own ResearcherID with the fixed ORCID type, ahead of the
            // general researcher ids.
            if (!string.IsNullOrWhiteSpace(item.ORCID))
            {
                identification.Add(new XElement(NamespaceArchive + "ResearcherID",
                    GetCodeValueType(NamespaceArchive + "TypeOfID", Individual.ORCIDType),
                    new XElement(NamespaceArchive + "ResearcherIdentification", item.ORCID)));
            }

            foreach (var researcherId in item.ResearcherIds)
            {
                // A researcher id is skipped unless both its type value and its id are non-blank.
                if (researcherId.TypeOfId != null && !string.IsNullOrWhiteSpace(researcherId.TypeOfId.Value) && !string.IsNullOrWhiteSpace(researcherId.Id))
                {
                    identification.Add(new XElement(NamespaceArchive + "ResearcherID",
                        GetCodeValueType(NamespaceArchive + "TypeOfID", researcherId.TypeOfId),
                        new XElement(NamespaceArchive + "ResearcherIdentification", researcherId.Id)));
                }
            }

            if (item.ImageUri != null)
            {
                identification.Add(new XElement(NamespaceArchive + "IndividualImage", new XElement(NamespaceReusable + "ImageLocation", item.ImageUri)));
            }

            itemElement.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            itemElement.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords));

            // Addresses
            foreach (var address in item.Locations)
            {
                itemElement.Add(GetContactInformationType(NamespaceArchive + "ContactInformation", address));
            }

            return itemElement;
        }

        private XElement GetContactInformationType(XName name, Location location)
        {
            var element = new XElement(name);
            element.Add(GetInternationalString(NamespaceArchive + "LocationName", location.Name));

            // A nickname is written as a second LocationName marked with context "Nickname",
            // following the main name.
            if(location.Nickame.HasValue){
                var nickname = GetInternationalString(NamespaceArchive + "LocationName", location.Nickame);
                nickname.Add(new XAttribute("context", "Nickname"));
                element.Add(nickname);
            }

            element.Add(location.Addresses.Select(x =>
                new XElement(NamespaceArchive + "Address",
                    this.GetCodeValueType(NamespaceArchive + "TypeOfAddress", x.AddressType),
                    string.IsNullOrWhiteSpace(x.Line) ? null : new XElement(NamespaceArchive + "Line", x.Line),
                    string.IsNullOrWhiteSpace(x.City) ? null : new XElement(NamespaceArchive + "CityPlaceLocal", x.City),
                    string.IsNullOrWhiteSpace(x.State) ? null : new XElement(NamespaceArchive + "StateProvince", x.State),
                    string.IsNullOrWhiteSpace(x.Postal) ? null : new XElement(NamespaceArchive + "PostalCode", x.Postal),
                    string.IsNullOrWhiteSpace(x.Country) || SchemaVersion != DdiSchemaVersion.DDI32 ? null :
                     new XElement(NamespaceReusable + "Country", x.Country),
                    string.IsNullOrWhiteSpace(x.Country) ||  SchemaVersion != DdiSchemaVersion.DDI33 ? null :
                     new XElement(NamespaceReusable + "CountryCode", x.Country)
                )));

            element.Add(location.TelephoneNumbers.Select(x =>
                new XElement(NamespaceArchive + "Telephone",
                    new XElement(NamespaceArchive + "TelephoneNumber", x.TelephoneNumber),
                    this.GetCodeValueType(NamespaceArchive + "TypeOfTelephone", x.Type)
                )));

            element.Add(location.Urls.Select(x =>
                new XElement(NamespaceArchive + "URL", x)));

            element.Add(location.Emails.Select(x =>
                new XElement(NamespaceArchive + "Email",
                new XElement(NamespaceReusable + "InternetEmail", x))));

            element.Add(location.IMs.Select(x =>
                new XElement(NamespaceArchive + "InstantMessaging",
                new XElement(NamespaceArchive + "IMIdentification", x.Address),
                GetCodeValueType(NamespaceArchive + "TypeOfInstantMessaging", x.Type)
                )));

            return element;
        }

        public XElement Serialize(OrganizationScheme item)
        {
            var itemElement = new XElement(
                NamespaceArchive + "OrganizationScheme",
                GetIdentityElements(item));

            AddCustomFields(itemElement, item);

            AddVersionDescription(itemElement, item);

            itemElement.Add(
                GetInternationalString(NamespaceArchive + "OrganizationSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            itemElement.Add(GetReferenceOrInline(item.Organizations,
                x => GetReferenceType(NamespaceArchive + "OrganizationReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.Individuals,
                x => GetReferenceType(NamespaceArchive + "IndividualReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.OrganizationGroups,
                x => GetReferenceType(NamespaceArchive + "OrganizationGroupReference", x),
                x => Serialize(x)));

            return itemElement;
        }
    }
}
