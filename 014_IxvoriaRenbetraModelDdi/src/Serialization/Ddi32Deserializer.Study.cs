/*
 * Reads study-level DDI content into the model: shared helpers for URNs, series statements,
 * authorization sources, funding and embargoes, plus the common body of StudyBase. Embargoes,
 * funding entries and similar parts are built fresh for each element. Versionable items such as
 * physical instance groups and subgroups go through ItemCache instead: an identifier getter hands
 * out an unpopulated placeholder, and an element getter fills it once. PopulateStudyBase uses the
 * AddReference helpers to route each child element either to a lookup by reference or to inline
 * parsing. Several fields are read only when SchemaVersion is DDI 3.3.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer
    {

        #region Utilities

        /// <summary>
        /// Splits the URN on ColonSeperator, dropping empty pieces, and needs exactly five pieces:
        /// the third is the agency, the fourth a Guid and the fifth a numeric version. The first
        /// two are not inspected. For example, pieces {p0, p1, "ag", a valid Guid, "3"} give a
        /// triple with that Guid, version 3 and agency "ag". A version of "x", or a sixth piece,
        /// gives null, as does a blank URN.
        /// </summary>
        public static IdentifierTriple ParseItemUrn(string urn)
        {
            if (string.IsNullOrWhiteSpace(urn)) return null;

            var parts = urn.Split(ColonSeperator, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 5) return null;

            string agency = parts[2];
            if (agency != null)
            {
                // Interning makes equal agency strings from many URNs share one instance.
                agency = string.Intern(agency);
            }
            Guid uuid;
            long version;
            if (Guid.TryParse(parts[3], out uuid)
                && long.TryParse(parts[4], out version))
            {
                return new IdentifierTriple(uuid, version, agency);
            }

            return null;
        }

        #endregion

        #region SeriesStatement

        /// <summary>
        /// Builds a series statement from its children and returns it only when item.HasValue is
        /// true. An element with nothing usable therefore becomes null, just like a missing one.
        /// </summary>
        private SeriesStatement GetSeriesStatement(XElement element)
        {
            if (element == null) return null;
            var item = new SeriesStatement();

            var repo = (string)element.Element(NamespaceReusable + "SeriesRepositoryLocation");
            Uri uri;
            // A location that is not a valid relative or absolute URI is left unset without any
            // error.
            if (!string.IsNullOrWhiteSpace(repo) && Uri.TryCreate(repo, UriKind.RelativeOrAbsolute, out uri))
            {
                item.SeriesRepositoryLocation = uri;
            }

            PopulateInternationalString(element, NamespaceReusable + "SeriesName", item.SeriesName);
            item.Abbreviations.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "SeriesAbbreviation")));
            PopulateStructuredString(element, NamespaceReusable + "SeriesDescription", item.Description);

            if (item.HasValue)
            {
                return item;
            }
            return null;
        }

        #endregion

        #region AuthorizationSource

        /// <summary>
        /// Lazy iterator: nothing is parsed until the caller enumerates it, which happens here
        /// through Merge.
        /// </summary>
        private IEnumerable<AuthorizationSource> GetAuthorizationSources(IEnumerable<XElement> elements)
        {
            foreach (var element in elements)
            {
                yield return GetAuthorizationSource(element);
            }
        }

        private AuthorizationSource GetAuthorizationSource(XElement element)
        {
            if (element == null) return null;
            var item = new AuthorizationSource();

            // Each agency reference is resolved to an organization. References for which
            // GetReference gives null are skipped.
            foreach (var agencyElement in element.Elements(NamespaceReusable + "AuthorizingAgencyReference"))
            {
                var triple = GetReference(agencyElement);
                if (triple == null) continue;

                var agency = GetOrganization(triple);
                item.AuthorizingAgencies.Add(agency);
            }

            // The authorization date is stored as its raw attribute text in Date.StringValue and
            // is not parsed.
            var date = (string)element.Attribute("authorizationDate");
            if (!string.IsNullOrWhiteSpace(date))
            {
                item.AuthorizationDate = new Date { StringValue = date };
            }

            item.LegalMandate = (string)element.Element(NamespaceReusable + "LegalMandate");

            PopulateStructuredString(element, NamespaceReusable + "StatementOfAuthorization", item.StatementOfAuthorization);

            return item;
        }

        #endregion

        #region FundingInformation

        private IEnumerable<FundingInformation> GetFundingInformations(IEnumerable<XElement> elements)
        {
            foreach (var element in elements)
            {
                yield return GetFundingInformation(element);
            }
        }

        protected FundingInformation GetFundingInformation(XElement element)
        {
            if (element == null) return null;

            var item = new FundingInformation();

            // Funders may be organizations or individuals. A typed reference of any other item
            // type is ignored, as is one that fails to resolve.
            foreach (var agencyElement in element.Elements(NamespaceReusable + "AgencyOrganizationReference"))
            {
                var triple = GetTypedReference(agencyElement);
                if (triple == null) continue;

                if (triple.ItemType == DdiItemType.Organization)
                {
                    var organization = GetOrganization(triple.CompositeId);
                    item.Funders.Add(organization);
                }
                else if (triple.ItemType == DdiItemType.Individual)
                {
                    var individual = GetIndividual(triple.CompositeId);
                    item.Funders.Add(individual);
                }
            }

            item.Role = GetCodeValueType(element.Element(NamespaceReusable + "FunderRole"));
            item.GrantNumber = (string)element.Element(NamespaceReusable + "GrantNumber");
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            // FundingPeriod is read only for DDI 3.3 documents.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.FundingPeriod = GetDateType(element.Element(NamespaceReusable + "FundingPeriod"));
            }

            return item;
        }

        #endregion

        #region Embargo

        private IEnumerable<Embargo> GetEmbargos(IEnumerable<XElement> elements)
        {
            foreach (var element in elements)
            {
                yield return GetEmbargo(element);
            }
        }

        /// <summary>
        /// Unlike versionable items, an embargo is neither looked up in nor stored to ItemCache, so
        /// every call creates a new object. Its identity comes from AddIdentifiableInfo rather than
        /// AddVersionInfo.
        /// </summary>
        private Embargo GetEmbargo(XElement element)
        {
            if (element == null) return null;

            var item = new Embargo();

            AddIdentifiableInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            // All user attributes are kept; no extension keys are handled specially for embargoes.
            foreach (var att in attributes)
            {
                item.UserAttributes.Add(att);
            }

            PopulateInternationalString(element, NamespaceReusable + "EmbargoName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            item.Date = GetDateType(element.Element(NamespaceReusable + "Date"));
            PopulateStructuredString(element, NamespaceReusable + "Rationale", item.Rationale);
            item.Agency = GetOrganization(GetReference(element.Element(NamespaceReusable + "AgencyOrganizationReference")));
            item.EnforcementAgency = GetOrganization(GetReference(element.Element(NamespaceReusable + "EnforcementAgencyOrganizationReference")));

            return item;
        }

        #endregion

        #region StudyBase

        /// <summary>
        /// Adds the item referenced by element to items when three conditions hold: element carries
        /// the given reference name, the reference resolves, and getById returns non-null. The
        /// result reports whether an item was added. The priority attribute makes the compiler
        /// choose this overload over the two-type-parameter one when a call fits both.
        /// </summary>
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal bool AddReference<T>(ICollection<T> items, XElement element, XName reference, Func<IdentifierTriple, T> getById)
            where T : class, IVersionable
        {
            if (element.Name == reference)
            {
                var triple = GetReference(element);
                if (triple != null)
                {
                    var item = getById(triple);
                    if (item != null)
                    {
                        items.Add(item);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same as the overload above, but getById may return a more derived type C, which is cast
        /// up to the collection's element type T.
        /// </summary>
        internal bool AddReference<T, C>(ICollection<T> items, XElement element, XName reference, Func<IdentifierTriple, C> getById)
            where T : class, IVersionable
            where C : T
        {
            if (element.Name == reference)
            {
                var triple = GetReference(element);
                if (triple != null)
                {
                    var item = (T)getById(triple);
                    if (item != null)
                    {
                        items.Add(item);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Handles a child that may be either a reference or the full inline item. A reference name
        /// goes to getById and the inline name goes to populate. Any other name adds nothing and
        /// returns false.
        /// </summary>
        internal bool AddReferenceOrInline<T>(ICollection<T> items, XElement element, XName reference, Func<IdentifierTriple, T> getById, XName inline, Func<XElement, T> populate)
            where T : class, IVersionable
        {
            if (element.Name == reference)
            {
                var triple = GetReference(element);
                if (triple != null)
                {
                    var item = getById(triple);
                    if (item != null)
                    {
                        items.Add(item);
                        return true;
                    }
                }
            }
            else if (element.Name == inline)
            {
                var item = populate(element);
                if (item != null)
                {
                    items.Add(item);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the parts shared by study units and groups from element. Schema-specific reads are
        /// guarded by SchemaVersion, and the common descriptive blocks are read in between. Last
        /// comes a single pass over all child elements that collects product and archive items.
        /// </summary>
        internal void PopulateStudyBase(StudyBase item, XElement element)
        {
            // Under DDI 3.3 the type is read from TypeOfGroup for a Group and from TypeOfStudyUnit
            // for a StudyUnit. A Group is tested first, and any other StudyBase gets neither.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var group = item as Group;
                if (group != null)
                {
                    group.TypeOfItem = GetCodeValueType(element.Element(NamespaceGroup + "TypeOfGroup"));
                }
                else
                {
                    var studyUnit = item as StudyUnit;
                    if (studyUnit != null)
                    {
                        studyUnit.TypeOfItem = GetCodeValueType(element.Element(NamespaceStudyUnit + "TypeOfStudyUnit"));
                    }
                }
            }

            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);
            PopulateStructuredString(element, NamespaceReusable + "Abstract", item.StudyAbstract);
            item.AuthorizationSources.Merge(GetAuthorizationSources(element.Elements(NamespaceReusable + "AuthorizationSource")));
            // DefiningConcept and information classifications are read only for the DDI 3.3
            // schema.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.DefiningConcept = GetConcept(GetReference(element.Element(NamespaceReusable + "DefiningConceptReference")));
            }
            item.StudyUniverse = GetUniverse(GetReference(element.Element(NamespaceReusable + "UniverseReference")));
            item.SeriesStatement = GetSeriesStatement(element.Element(NamespaceReusable + "SeriesStatement"));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                foreach (var triple in GetReferences(element.Elements(NamespaceReusable + "InformationClassificationReference")))
                {
                    var inClass = GetInformationClassification(triple);
                    item.InformationClassifications.Add(inClass);
                }
            }
            foreach (var triple in GetReferences(element.Elements(NamespaceReusable + "QualityStatementReference")))
            {
                var quality = GetQualityStatement(triple);
                item.QualityStatements.Add(quality);
            }
            item.FundingSources.Merge(GetFundingInformations(element.Elements(NamespaceReusable + "FundingInformation")));
            PopulateStructuredString(element, NamespaceReusable + "Purpose", item.Purpose);
            PopulateCoverage(element.Element(NamespaceReusable + "Coverage"), item.Coverage);
            foreach (var elem in element.Elements(NamespaceReusable + "AnalysisUnit"))
            {
                var cv = GetCodeValueType(elem);
                item.AnalysisUnits.Add(cv);
            }
            PopulateInternationalString(element, NamespaceReusable + "AnalysisUnitsCovered", item.AnalysisUnitsCovered);
            foreach (var elem in element.Elements(NamespaceReusable + "KindOfData"))
            {
                var cv = GetCodeValueType(elem);
                item.KindsOfData.Add(cv);
            }
            foreach (var elem in element.Elements(NamespaceReusable + "GeneralDataFormat"))
            {
                var cv = GetCodeValueType(elem);
                item.GeneralDataFormat.Add(cv);
            }
            item.OtherMaterials.Merge(GetOtherMaterials32(element.Elements(NamespaceReusable + "OtherMaterial")));

            # region ResourcePackages
            // Resource package references sit inside a RequiredResourcePackages wrapper. A
            // reference whose lookup returns null is left out.
            var requiredResources = element.Element(NamespaceReusable + "RequiredResourcePackages");
            if (requiredResources != null)
            {
                foreach (var resEl in requiredResources.Elements(NamespaceReusable + "ResourcePackageReference"))
                {
                    var triple = GetReference(resEl);
                    var res = GetResourcePackage(triple);
                    if (res != null)
                    {
                        item.ResourcePackages.Add(res);
                    }
                }
            }
            # endregion

            item.Embargos.Merge(GetEmbargos(element.Elements(NamespaceReusable + "Embargo")));

            // Each child is offered to all seven reference/inline pairs. Every pair has its own
            // names, so a child lands in at most one collection, and children that match none are
            // ignored. Items are appended in document order, and the helpers' return values are
            // not needed here.
            foreach (var elem in element.Elements())
            {
                // Conceptual Components
                AddReferenceOrInline(item.ConceptualComponents, elem,
                    NamespaceReusable + "ConceptualComponentReference", id => GetConceptualComponent(id),
                    NamespaceConcept + "ConceptualComponent", x => GetConceptualComponent(x));

                // Data Collections
                AddReferenceOrInline(item.DataCollections, elem,
                    NamespaceReusable + "DataCollectionReference", id => GetDataCollection(id),
                    NamespaceDataCollection + "DataCollection", x => GetDataCollection(x));

                // Logical Products
                AddReferenceOrInline(item.LogicalProducts, elem,
                    NamespaceReusable + "LogicalProductReference", id => GetLogicalProduct(id),
                    NamespaceLogical + "LogicalProduct", x => GetLogicalProduct(x));

                // Physical Data Products
                AddReferenceOrInline(item.PhysicalProducts, elem,
                    NamespaceReusable + "PhysicalDataProductReference", id => GetPhysicalDataProduct(id),
                    NamespacePhysicalDataProduct + "PhysicalDataProduct", x => GetPhysicalDataProduct(x));

                // Physical Instances
                AddReferenceOrInline(item.PhysicalInstances, elem,
                    NamespaceReusable + "PhysicalInstanceReference", id => GetPhysicalInstance(id),
                    NamespacePhysicalInstance + "PhysicalInstance", x => GetPhysicalInstance(x));

                // Physical Instance Groups
                AddReferenceOrInline(item.PhysicalInstanceGroups, elem,
                    NamespaceReusable + "PhysicalInstanceGroupReference", id => GetPhysicalInstanceGroup33(id),
                    NamespacePhysicalInstance + "PhysicalInstanceGroup", x => GetPhysicalInstanceGroup33(x));

                // Archives
                AddReferenceOrInline(item.Archives, elem,
                    NamespaceReusable + "ArchiveReference", id => GetArchive(id),
                    NamespaceArchive + "Archive", x => GetArchive(x));
            }
        }
        #endregion

        #region PhysicalInstanceGroup

        /// <summary>
        /// Returns the cached group for triple, or caches a new unpopulated placeholder. This lets
        /// a group be referenced before, or while, its own element is parsed.
        /// </summary>
        internal PhysicalInstanceGroup GetPhysicalInstanceGroup33(IdentifierTriple triple)
        {
            if (triple == null) return null;

            PhysicalInstanceGroup item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            item = new PhysicalInstanceGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };
            ItemCache[triple] = item;
            return item;
        }

        public PhysicalInstanceGroup GetPhysicalInstanceGroup33(XElement element)
        {
            // Check if we've already processed this item
            var triple = GetVersionInfo(element);
            var item = GetPhysicalInstanceGroup33(triple);
            // Already-populated groups are returned directly, so a second parse does not add
            // members twice.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate33(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// After the shared group fields, child references are resolved in document order into
        /// member instances and nested groups. Nested groups are fetched by identifier only, which
        /// returns placeholders without parsing. A group that refers to itself or to an ancestor
        /// therefore does not recurse.
        /// </summary>
        internal void Populate33(XElement element, PhysicalInstanceGroup item)
        {
            PopulateGroupBase(element, item, NamespacePhysicalInstance, "PhysicalInstance");
            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "PhysicalInstanceReference")
                {
                    var reference = GetReference(child);
                    item.Items.Add(GetPhysicalInstance(reference));
                }
                else if (child.Name == NamespaceReusable + "PhysicalInstanceGroupReference")
                {
                    var reference = GetReference(child);
                    item.ChildGroups.Add(GetPhysicalInstanceGroup33(reference));
                }
            }

            // Marked populated only after all children were added.
            item.IsPopulated = true;
        }

        #endregion

        #region SubGroup

        /// <summary>
        /// Same cache-or-placeholder pattern as the other identifier getters, applied to subgroups.
        /// </summary>
        private SubGroup GetSubGroup(IdentifierTriple triple)
        {
            if (triple == null) return null;

            SubGroup item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            item = new SubGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };
            ItemCache[triple] = item;
            return item;
        }

        /// <summary>
        /// Fills the cached subgroup once through the SubGroup overload of Populate, with property
        /// events suspended meanwhile.
        /// </summary>
        public SubGroup GetSubGroup(XElement element)
        {
            // Check if we've already processed this item
            var triple = GetVersionInfo(element);
            var item = GetSubGroup(triple);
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
