using System;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.OrganizationStructure;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {

        #region organizations

        /// <summary>
        /// Fills an Organization from its XML element. The item may already sit in the cache as an
        /// unpopulated placeholder, so this method fills it in place and never replaces it.
        /// IsPopulated is set only at the very end.
        /// </summary>
        internal void Populate(XElement element, Organization item)
        {
            AddVersionInfo(element, item);



            #region user attributes

            foreach(var ua in GetItemUserAttributes(element, item))
            {
                // Nickname and RorId are read out of user attributes into typed properties. Every
                // other user attribute is kept as-is in UserAttributes.
                if (ua.Key != null && ua.Key.Value == "ddi31:Nickname")
                {
                    item.Nickname.FromJson(ua.Value.Value);
                }
                else if (ua.Key != null && ua.Key.Value == "extension:RorId")
                {
                    // A RorId that is not an absolute URI is dropped. It is not kept as a user
                    // attribute either.
                    if(Uri.TryCreate(ua.Value.Value, UriKind.Absolute, out var uri))
                    {
                        item.RorId = uri;
                    }
                }
                else
                {
                    item.UserAttributes.Add(ua);
                }

            }

            #endregion

            #region OrganizationIdentification

            var orgId = element.Element(NamespaceArchive + "OrganizationIdentification");

            if (orgId != null)
            {
                foreach (var orgName in orgId.Elements(NamespaceArchive + "OrganizationName"))
                {

                    var isPreferred = orgName.Attribute("isPreferred") == null ? false : (bool)orgName.Attribute("isPreferred");
                    var isFormal = orgName.Attribute("isFormal") == null ? false : (bool)orgName.Attribute("isFormal");
                    var context = (string)orgName.Attribute("context");


                    var abbr = orgName.ElementOrDefault(NamespaceReusable + "Abbreviation");
                    // The checks run in a fixed order: context first, then isFormal. A name with
                    // context "Nickname" or "Abbreviation" never reaches LegalName, even when
                    // isFormal is true.
                    if (context == "Nickname")
                    {
                        PopulateInternationalString((XElement)orgName, item.Nickname);
                    }
                    else if (context == "Abbreviation")
                    {
                    }
                    else if (isFormal || context == "LegalName")
                    {
                        PopulateInternationalString((XElement)orgName, item.LegalName);
                    }
                    else
                    {
                        PopulateInternationalString((XElement)orgName, item.ItemName);
                    }

                    // This runs for every name, whatever its context. Abbreviations from several
                    // names all merge into the same item.Abbreviation.
                    if (abbr != null)
                    {
                        PopulateInternationalString((XElement)abbr, item.Abbreviation);
                    }
                }


                // If there are several agency IDs, the last one overwrites the earlier ones.
                foreach (var agencyId in orgId.Elements(NamespaceArchive + "DDIMaintenanceAgencyID"))
                {
                    item.OrganizationId= (String)agencyId;
                    item.OrganizationIDRegistryId = (String)agencyId.Attribute("registryID");
                }

                // Only one image URI is kept. The last one that parses wins, and image locations
                // that do not parse are skipped.
                foreach (var image in orgId.Elements(NamespaceArchive + "OrganizationImage"))
                {
                    var uriString = (string)image.Element(NamespaceReusable + "ImageLocation");
                    Uri uri = null;
                    if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri))
                    {
                        item.OrganizationImageUri = uri;
                    }
                }
            }

            #endregion

            #region description

            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            #endregion

            #region keywords

            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            #endregion

            #region contact Info

            foreach (var contact in element.Elements(NamespaceArchive + "ContactInformation"))
            {
                var loc = GetContactInformation(contact);
                if (loc != null)
                {
                    item.Locations.Add(loc);
                }
            }

            #endregion

            // IsPopulated is set last. Any later GetOrganization call for this identifier then
            // returns the item without reading it again.
            item.IsPopulated = true;

        }

        #endregion


        #region  agents

        /// <summary>
        /// Returns the cached item for this identifier. If none exists yet, it creates and caches
        /// an unpopulated placeholder. This is how references that appear before their definition,
        /// or more than once, resolve to the same object. A null triple gives null.
        /// </summary>
        protected Individual GetIndividual(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<Individual>(triple, out Individual item))
            {
                return item;
            }

            item = new Individual { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;

        }

        /// <summary>
        /// A cached item that is already populated is returned unchanged, so the first definition
        /// read wins. Property events are suspended while it is filled, so listeners see no partial
        /// state.
        /// </summary>
        public Individual GetIndividual(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetIndividual(triple);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate(XElement element, Individual item)
        {
            AddVersionInfo(element, item);


            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                // Affiliation holds a URN. It resolves through GetOrganization, so it may point to
                // a placeholder that is filled later. If the attribute appears more than once, the
                // last one wins.
                if (ua.Key != null && ua.Key.Value == "extension:Affiliation") 
                {
                    var triple = ParseItemUrn( ua.Value.Value);
                    item.Affiliation = GetOrganization(triple);
                }
                else
                {
                    item.UserAttributes.Add(ua);
                }

            }

            #endregion

            #region IndividualIdentification

            var individualId = element.Element(NamespaceArchive + "IndividualIdentification");

            if (individualId != null)
            {
                foreach (var nameElement in individualId.Elements(NamespaceArchive + "IndividualName"))
                {
                    var name = GetIndividualName(nameElement);
                    if (name != null)
                    {
                        item.Names.Add(name);
                    }
                }

                foreach (var researcherIdElement in individualId.Elements(NamespaceArchive + "ResearcherID"))
                {
                    var type = GetCodeValueType(researcherIdElement.Element(NamespaceArchive + "TypeOfID"));
                    var idString = (string)researcherIdElement.Element(NamespaceArchive + "ResearcherIdentification");

                    // An ID matched by type value to the ORCID type goes into the ORCID property,
                    // and the last such ID wins. All other IDs, including those with no type, are
                    // added to ResearcherIds.
                    if (type != null && type.Value == Individual.ORCIDType.Value)
                    {
                        item.ORCID = idString;
                    }
                    else
                    {
                        var researchId = new ResearcherId();
                        researchId.TypeOfId = type;
                        researchId.Id = idString;
                        item.ResearcherIds.Add(researchId);
                    }
                    
                }

                // As with organizations, only the last image URI that parses is kept.
                foreach (var image in individualId.Elements(NamespaceArchive + "IndividualImage"))
                {
                    var uriString = (string)image.Element(NamespaceReusable + "ImageLocation");
                    Uri uri = null;
                    if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri))
                    {
                        item.ImageUri = uri;
                    }
                }
            }

            #endregion


            #region description

            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            #endregion

            #region keywords

            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            #endregion

            #region contacts

            foreach (var contact in element.Elements(NamespaceArchive + "ContactInformation"))
            {
                var loc = GetContactInformation(contact);
                if(loc != null)
                {
                    item.Locations.Add(loc);
                }
            }

            #endregion

            item.IsPopulated = true;
        }

        /// <summary>
        /// Builds a Location from one ContactInformation element. It always returns a Location,
        /// even when the element is empty.
        /// </summary>
        private Location GetContactInformation(XElement contact)
        {
            var loc = new Location();
            foreach(var locNameElement in contact.Elements(NamespaceArchive + "LocationName"))
            {
                var name = GetName(locNameElement);
                // A name with no context goes to Name, and a name with context "Nickname" goes to
                // Nickname. Names with any other context are dropped.
                if (string.IsNullOrWhiteSpace(name.Item2))
                {
                    loc.Name.Merge(name.Item1);
                }
                else if(name.Item2 == "Nickname")
                {
                    loc.Nickame.Merge(name.Item1);
                }
            }

            foreach (var address in contact.Elements(NamespaceArchive + "Address"))
            {
                var add = new Address();
                add.AddressType = GetCodeValueType( address.Element(NamespaceArchive + "TypeOfAddress"));
                add.Line = (string)address.Element(NamespaceArchive + "Line");
                add.City = (string)address.Element(NamespaceArchive + "CityPlaceLocal");
                add.State = (string)address.Element(NamespaceArchive + "StateProvince");
                add.Postal = (string)address.Element(NamespaceArchive + "PostalCode");
                // The country element has a different name in the two schema versions. Under any
                // other SchemaVersion, Country stays null.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    add.Country = (string)address.Element(NamespaceReusable + "Country");
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    add.Country = (string)address.Element(NamespaceReusable + "CountryCode");
                }
                loc.Addresses.Add(add);
            }

            foreach (var tel in contact.Elements(NamespaceArchive + "Telephone"))
            {
                var telephone = new Telephone();
                telephone.Type = GetCodeValueType(tel.Element(NamespaceArchive + "TypeOfTelephone"));
                telephone.TelephoneNumber = (string)tel.Element(NamespaceArchive + "TelephoneNumber");
                loc.TelephoneNumbers.Add(telephone);
            }

            foreach (var url in contact.Elements(NamespaceArchive + "URL"))
            {
                Uri uri = null;
                // URLs that do not parse as a URI are skipped.
                if (Uri.TryCreate((string)url, UriKind.RelativeOrAbsolute, out uri))
                {
                    loc.Urls.Add(uri);
                }
            }

            foreach (var e in contact.Elements(NamespaceArchive + "Email"))
            {
                var address =  (string)e.Element(NamespaceReusable + "InternetEmail");
                // Email entries with no InternetEmail child are skipped. Telephones and IMs, by
                // contrast, are always added, even with null fields.
                if(address != null)
                {
                    loc.Emails.Add(address);
                }
            }

            foreach (var im in contact.Elements(NamespaceArchive + "InstantMessaging"))
            {
                var instantMessage = new InstantMessaging();
                instantMessage.Address = (string)im.Element(NamespaceArchive + "IMIdentification");
                instantMessage.Type = GetCodeValueType((XElement)im.Element(NamespaceArchive + "TypeOfInstantMessaging"));
                loc.IMs.Add(instantMessage);
            }

            return loc;
        }


        /// <summary>
        /// Returns null for a null element. Child elements that are missing become null strings.
        /// </summary>
        private IndividualName GetIndividualName(XElement element)
        {
            if (element == null) return null;

            var name = new IndividualName();

            name.Prefix = (string)element.Element(NamespaceArchive + "Prefix");
            name.First = (string)element.Element(NamespaceArchive + "FirstGiven");
            name.Middle = (string)element.Element(NamespaceArchive + "Middle");
            name.Last = (string)element.Element(NamespaceArchive + "LastFamily");
            name.Suffix = (string)element.Element(NamespaceArchive + "Suffix");
            PopulateInternationalString(element, NamespaceArchive + "FullName", name.FullName);

            name.EffectivePeriod = GetDateType(element.Element(NamespaceReusable + "EffectivePeriod"));

            PopulateInternationalString(element, NamespaceReusable + "Abbreviation", name.Abbreviation);

            name.TypeOfName = GetCodeValueType(element.Element(NamespaceArchive + "TypeOfIndividualName"));

            // The flags are nullable, so an absent attribute stays null. Organization names
            // instead read an absent attribute as false.
            name.IsPreferred = (bool?)element.Attribute("isPreferred");
            name.IsFormal = (bool?)element.Attribute("isFormal");

            return name;
        }

        #endregion

        #region organization group

        /// <summary>
        /// This follows the same placeholder-caching rule as GetIndividual(IdentifierTriple).
        /// </summary>
        private OrganizationGroup GetOrganizationGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<OrganizationGroup>(triple, out OrganizationGroup item))
            {
                return item;
            }

            item = new OrganizationGroup { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }


        /// <summary>
        /// The first definition that is read wins. Events are suspended while the group is
        /// populated.
        /// </summary>
        public OrganizationGroup GetOrganizationGroup(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetOrganizationGroup(triple);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }


        internal void Populate(XElement element, OrganizationGroup item)
        {
            AddVersionInfo(element, item);

            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }


            #endregion

            item.TypeOfGroup = GetCodeValueType(element.Element(NamespaceArchive + "TypeOfOrganizationGroup"));
            PopulateInternationalString(element, NamespaceArchive + "OrganizationGroupName",item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label",item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);


            foreach (var universeRef in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                var universeId = GetReference(universeRef);
                item.Universes.Add(GetUniverse(universeId));
            }

            // Only the first ConceptReference is used. Any further ones are ignored.
            var conceptRef = element.Elements(NamespaceReusable + "ConceptReference").FirstOrDefault();
            var conceptId = GetReference(conceptRef);
            if (conceptId != null)
            {
                item.Concept = GetConcept(conceptId);
            }

            item.Subjects.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Subject")));
            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            // The walk goes over all children in a single pass, so that Items and ChildGroups keep
            // document order. Each AddReference call acts only on an element with its own name, so
            // at most one of the three calls matches a given element.
            foreach (var e in element.Elements())
            {
                AddReference<Agent, Organization>(item.Items, e,
                    (NamespaceArchive + "OrganizationReference"),
                    id =>  { return GetOrganization(id); });
      

                AddReference<Agent,Individual>(item.Items, e,
                       (NamespaceArchive + "IndividualReference"),
                       id =>  {  return GetIndividual(id); });

                // Child groups resolve through the triple overload, which returns a cached or
                // placeholder group without populating it. Because of this, a group that refers to
                // itself or to an ancestor does not recurse.
                AddReference<OrganizationGroup>(item.ChildGroups, e,
                       (NamespaceArchive + "OrganizationGroupReference"),
                       id =>  { return GetOrganizationGroup(id); });
            }


            item.IsPopulated = true;
        }

        #endregion

        #region organization scheme

        /// <summary>
        /// This follows the same placeholder-caching rule as the other triple lookups.
        /// </summary>
        protected OrganizationScheme GetOrganizationScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<OrganizationScheme>(triple, out OrganizationScheme item))
            {
                return item;
            }

            item = new OrganizationScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }


        /// <summary>
        /// The first definition that is read wins. Events are suspended while the scheme is
        /// populated.
        /// </summary>
        public OrganizationScheme GetOrganizationScheme(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetOrganizationScheme(triple);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate(XElement element, OrganizationScheme item)
        {
            AddVersionInfo(element, item);


            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }


            #endregion

            PopulateInternationalString(element, NamespaceArchive + "OrganizationSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // A scheme can hold either references or inline definitions. Walking children in order
            // keeps both kinds together in document order within each collection.
            foreach (var e in element.Elements())
            {
                if (e.Name == NamespaceArchive + "OrganizationReference")  
                {
                    var id =  GetReference((XElement)e);
                    // References whose identifier cannot be read are skipped.
                    if (id != null)
                        item.Organizations.Add(GetOrganization(id));
                }
                else if (e.Name == NamespaceArchive + "Organization")  
                {
                    // An inline definition is populated only if no earlier definition of the same
                    // identifier already populated the cached item.
                    var org =  GetOrganization((XElement)e);
                    item.Organizations.Add(org);
                }
                else if (e.Name == NamespaceArchive + "IndividualReference") 
                {
                    var id =  GetReference((XElement)e);
                    if (id != null)
                        item.Individuals.Add(GetIndividual(id));
                }
                else if (e.Name == NamespaceArchive + "Individual")
                {
                    var individual =  GetIndividual((XElement)e);
                    item.Individuals.Add(individual);
                }
                else if (e.Name == NamespaceArchive + "OrganizationGroupReference")
                {
                    var id =  GetReference((XElement)e);
                    if (id != null)
                        item.OrganizationGroups.Add(GetOrganizationGroup(id));
                }
                else if (e.Name == NamespaceArchive + "OrganizationGroup")
                {
                    var group =  GetOrganizationGroup((XElement)e);
                    item.OrganizationGroups.Add(group);
                }
            }
          
            
            item.IsPopulated = true;
        }
        #endregion

        #region Physical Data Product

        /// <summary>
        /// This follows the same placeholder-caching rule as the other triple lookups.
        /// </summary>
        protected PhysicalProduct GetPhysicalDataProduct(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<PhysicalProduct>(triple, out PhysicalProduct item))
            {
                return item;
            }

            item = new PhysicalProduct { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;

        }

        /// <summary>
        /// The first definition that is read wins. Events are suspended while the product is
        /// populated.
        /// </summary>
        public PhysicalProduct GetPhysicalDataProduct(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetPhysicalDataProduct(triple);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate(XElement element, PhysicalProduct item)
        {
            AddVersionInfo(element, item);

            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }


            #endregion

            PopulateInternationalString(element, NamespacePhysicalDataProduct + "PhysicalDataProductName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            item.OtherMaterials.Merge(GetOtherMaterials32(element.Elements(NamespaceReusable + "OtherMaterial")));


            // Each scheme may appear as a reference or inline. The walk goes over every child in a
            // single pass so that document order is preserved.
            foreach (var e in element.Elements())
            {
                AddReferenceOrInline(item.PhysicalStructureSchemes, e, NamespaceReusable + "PhysicalStructureSchemeReference",
                    (id) => GetPhysicalStructureScheme(id),
                    NamespacePhysicalDataProduct + "PhysicalStructureScheme",
                    (x) => GetPhysicalStructureScheme(x));     
              
                AddReferenceOrInline(item.RecordLayoutSchemes, e, NamespaceReusable + "RecordLayoutSchemeReference",
                    (id) => GetRecordLayoutScheme(id) ,
                    NamespacePhysicalDataProduct +"RecordLayoutScheme",
                    (x) => GetRecordLayoutScheme(x));
                
            }

            item.IsPopulated = true;


        }
        #endregion

        #region Physical Instance
        /// <summary>
        /// This follows the same placeholder-caching rule as the other triple lookups.
        /// </summary>
        protected PhysicalInstance GetPhysicalInstance(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out PhysicalInstance item))
            {
                return item;
            }

            item = new PhysicalInstance { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;

        }

        /// <summary>
        /// The first definition that is read wins. Events are suspended while the instance is
        /// populated.
        /// </summary>
        public PhysicalInstance GetPhysicalInstance(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetPhysicalInstance(triple);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        #endregion
    }
}
