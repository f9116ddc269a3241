#region

using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model.Ddi.Classifications;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Utility.Extensions;
using Ixvoria.Renbetra.Model.Utility.Functional;
using Serilog;
using XName = System.Xml.Linq.XName;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Serialization;

#endregion

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    ///     Serializes objects to XML in the format of the DDI 3.2 standard.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         This class is intended to be a loose collection of individual methods, each of which can be used to output a
    ///         specific part of a DDI XML document.
    ///         The individual parts could then be somehow assembled into an actual DDI document, which brings us to:
    ///     </para>
    ///     <para>
    ///         This is all very much a work-in-progress, and "more to come".
    ///         Please don't build anything that depends on these APIs until this disclaimer is removed.
    ///     </para>
    /// </remarks>
    public partial class Ddi32Serializer : Ddi32Base
    {
        /// <summary>
        ///     Serializes an <see cref="VariableScheme" />.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public XElement Serialize(VariableScheme item)
        {
            var result = new XElement(NamespaceLogical + "VariableScheme",
                GetIdentityElements(item));
            // Custom fields and the version description are added right after the identity
            // elements and before the name, label and description, so the element order follows
            // the schema sequence.
            AddCustomFields(result, item);
            AddVersionDescription(result, item);
            result.Add(
                GetInternationalString(NamespaceLogical + "VariableSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );


            // Variables and groups are written after the names and descriptions, each as a
            // reference or inline according to UseConciseBoundedDescription.
            result.Add(GetReferenceOrInline(item.Variables, x =>
                GetReferenceType(NamespaceReusable + "VariableReference", x),
                x => Serialize(x)
            ));


            result.Add(
                GetReferenceOrInline(item.VariableGroups, x =>
                    GetReferenceType(NamespaceLogical + "VariableGroupReference", x),
                    x => Serialize(x)
                ));

            return result;
        }


        // ReSharper disable once InconsistentNaming
        /// <summary>
        ///     Serializes a <see cref="CustomWhileActivity" />
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public XElement Serialize(CustomWhileActivity item)
        {
            var result = new XElement(NamespaceDataCollection + "RepeatWhile",
                GetIdentityElements(item));
            AddCustomFields(result, item);
            AddVersionDescription(result, item);
            result.Add(
                GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            result.Add(
                GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
                GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item),
                GetBindings(item.Bindings)
            );


            foreach (var aid in item.ExternalAids)
            {
                // Version 3.2 writes each aid inline as an OtherMaterial-style element named
                // ExternalAid, while 3.3 wraps it in an ExternalAid container holding either a
                // reference or an inline item. Any other schema version writes no aids at all.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    result.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", aid, item));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    var ext = new XElement(NamespaceDataCollection + "ExternalAid");
                    // Inside the 3.3 wrapper the reference-or-inline choice follows the same
                    // global flag as everywhere else.
                    ext.Add(GetReferenceOrInline(aid,
                        x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                        x => Serialize33(x)));
                    result.Add(ext);
                }
            }

            if (item.OtherInterviewerInstruction != null)
            {
                result.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference",
                    item.OtherInterviewerInstruction));
            }

            // The condition is written before the construct reference, so the loop's condition
            // comes before the sequence it guards in the output; keep this order when adding
            // elements.
            result.Add(GetCommandCode(NamespaceDataCollection + "WhileCondition", item.Condition, item));
            result.Add(GetReferenceType(NamespaceDataCollection + "WhileConstructReference", item.ChildSequence));

            return result;
        }

        /// <summary>
        /// Wraps a single item in a one-element sequence so one code path handles both cases; a
        /// null item therefore produces a single null element and adds nothing.
        /// </summary>
        protected IEnumerable<XElement> GetReferenceOrInline<T>(T item,
            Func<T, XElement> reference,
            Func<T, XElement> inline)
            where T : class, IVersionable =>
            GetReferenceOrInline(item.Yield(), reference, inline);

        /// <summary>
        /// This is an iterator, so nothing is serialized until the caller enumerates the result,
        /// which here happens when the sequence is passed to XElement.Add.
        /// </summary>
        protected IEnumerable<XElement> GetReferenceOrInline<T>(IEnumerable<T> items,
            Func<T, XElement> reference,
            Func<T, XElement> inline)
            where T : class, IVersionable
        {
            foreach (var item in items)
            {
                // A null item yields a null element instead of being skipped; XElement.Add ignores
                // null content, so the slot simply vanishes from the output rather than throwing.
                if (item == null)
                {
                    yield return null;
                    continue;
                }

                // The choice between reference and inline is the serializer-wide
                // UseConciseBoundedDescription flag, read afresh for each item, so one call never
                // mixes both forms unless the flag changes while the sequence is being enumerated.
                var useRef = UseConciseBoundedDescription;

                yield return useRef ? reference(item) : inline(item);
            }
        }


        #region Internal Member Serializers

        private XElement GetGrossFileStructure(GrossFileStructure item, IVersionable parent)
        {
            // Both a null structure and one with no values are dropped, so an empty
            // GrossFileStructure never shows up as an empty element.
            if (item == null || !item.HasValue)
            {
                return null;
            }

            // Nested members have no agency or version of their own here; identity takes the
            // parent's AgencyId and Version, so the parent must not be null.
            var result = new XElement(NamespacePhysicalInstance + "GrossFileStructure",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            // Custom fields on nested members are written only for 3.3; for 3.2 they are left out
            // entirely.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(
                string.IsNullOrWhiteSpace(item.PlaceOfProduction)
                    ? null
                    : new XElement(NamespacePhysicalInstance + "PlaceOfProduction", item.PlaceOfProduction),
                GetStructuredString(NamespacePhysicalInstance + "ProcessingCheck", item.ProcessingCheck),
                GetCodeValueType(NamespacePhysicalInstance + "ProcessingStatus", item.ProcessingStatus),
                GetSoftware(NamespacePhysicalInstance + "CreationSoftware", item.CreationSoftware),
                item.CaseQuantity.HasValue
                    ? new XElement(NamespacePhysicalInstance + "CaseQuantity", item.CaseQuantity.Value)
                    : null
            );
            return result;
        }


        private XElement GetLifecycleEvent(LifecycleEvent item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "LifecycleEvent",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetCodeValueType(NamespaceReusable + "EventType", item.EventType),
                GetDate(NamespaceReusable + "Date", item.EventDate),
                GetReferenceTypes(NamespaceReusable + "AgencyOrganizationReference", item.ResponsibleAgencies),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            return result;
        }


        private XElement GetSoftware(XName name, Software item)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(name);
            result.Add(
                GetInternationalString(NamespaceReusable + "SoftwareName", item.Name),
                GetCodeValueType(NamespaceReusable + "SoftwarePackage", item.SoftwarePackage),
                string.IsNullOrWhiteSpace(item.Version)
                    ? null
                    : new XElement(NamespaceReusable + "SoftwareVersion", item.Version),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
                GetDate(NamespaceReusable + "Date", item.Date),
                GetCodeValueType(NamespaceReusable + "Function", item.Function)
            );
            return result;
        }


        /// <summary>
        /// The code list argument is never read in this method.
        /// </summary>
        private XElement GetLevel(Level level, CodeList item)
        {
            var result = new XElement(NamespaceLogical + "Level");
            // levelNumber goes in as an attribute before any child element is added.
            result.Add(new XAttribute("levelNumber", level.LevelNumber));

            result.Add(
                GetInternationalString(NamespaceLogical + "LevelName", level.Name),
                GetStructuredString(NamespaceReusable + "Description", level.Description),
                new XElement(NamespaceLogical + "CategoryRelationship", level.RelationshipType)
            );
            return result;
        }

        private XElement GetLogicalCodeType(Code item, CodeList parentCodeList)
        {
            var result = new XElement(
                NamespaceLogical + "Code", GetIdentityElements(item, parentCodeList.AgencyId,
                    parentCodeList.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            if (item.Category != null)
            {
                result.Add(GetReferenceType(NamespaceReusable + "CategoryReference", item.Category));
            }

            // Value is always written, even when null or empty, because XElement treats null
            // content as none and yields an empty Value element.
            result.Add(new XElement(NamespaceReusable + "Value", item.Value));

            foreach (var childItem in item.ChildCodes)
            {
                result.Add(GetLogicalCodeType(childItem, parentCodeList));
            }

            return result;
        }


        private XElement GetCoverage(Coverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "Coverage");

            // Each sub-coverage returns null when it is empty, so a Coverage may end up with only
            // some of the three parts, or with none once HasValue is true.
            result.Add(GetTopicalCoverage(item.TopicalCoverage, parent));
            result.Add(GetSpatialCoverage(item.SpatialCoverage, parent));
            result.Add(GetTemporalCoverage(item.TemporalCoverage, parent));

            return result;
        }


        private XElement GetTemporalCoverage(TemporalCoverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "TemporalCoverage",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            foreach (var date in item.Dates)
            {
                result.Add(GetDate(NamespaceReusable + "ReferenceDate", date));
            }

            return result;
        }

        private XElement GetLocationValue(LocationValue item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "LocationValue",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(GetInternationalString(NamespaceReusable + "LocationValueName", item.Name));

            if (!string.IsNullOrWhiteSpace(item.GeographicLocationIdentifierCode))
            {
                result.Add(new XElement(NamespaceReusable + "GeographicLocationIdentifier",
                    new XElement(NamespaceReusable + "GeographicCode",
                        item.GeographicLocationIdentifierCode)));
            }

            return result;
        }


        private XElement GetDate(XName elementName, DateSpecification item)
        {
            if (item == null || item.IsEmpty)
            {
                return null;
            }

            var result = new XElement(elementName);

            // A range writes only the ends it has; a range with neither start nor end yields an
            // empty wrapper unless IsEmpty already caught that case.
            if (item.IsRange)
            {
                result.Add(
                    item.DateRange.StartDate.HasValue
                        ? new XElement(NamespaceReusable + "StartDate", item.DateRange.StartDate.StringValue)
                        : null,
                    item.DateRange.EndDate.HasValue
                        ? new XElement(NamespaceReusable + "EndDate", item.DateRange.EndDate.StringValue)
                        : null);
            }
            else
            {
                result.Add(item.Date.HasValue
                    ? new XElement(NamespaceReusable + "SimpleDate", item.Date.StringValue)
                    : null);
            }

            return result;
        }


        private IEnumerable<XElement> GetLogicalRecords(IEnumerable<LogicalRecord> items, IVersionable parent) =>
            items.Select(x => GetLogicalRecord(x, parent));


        private XElement GetLogicalRecord(LogicalRecord item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceLogical + "LogicalRecord",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            // hasLocator is set only when true; when it is false the attribute is left out rather
            // than written as false.
            result.Add(
                item.HasLocator ? new XAttribute("hasLocator", true) : null,
                GetInternationalString(NamespaceLogical + "LogicalRecordName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            if (item.LocatorVariableValue != null)
            {
                result.Add(new XElement(NamespaceLogical + "VariableValueReference",
                    GetReferenceType(NamespaceReusable + "VariableReference", item.LocatorVariableValue.Variable),
                    new XElement(NamespaceLogical + "RelatedValue",
                        item.LocatorVariableValue.Value,
                        new XAttribute("type", item.LocatorVariableValue.EqualityType))
                ));
            }

            if (item.CaseIdentifiers.Count > 0)
            {
                result.Add(new XElement(NamespaceLogical + "CaseIdentification",
                    new XElement(NamespaceLogical + "FixedIdentifier",
                        GetReferenceTypes(NamespaceReusable + "VariableReference", item.CaseIdentifiers))));
            }

            // Variables and an n-cube are mutually exclusive here: when any variable schemes or
            // variables are present, NCubeInRecord is ignored even if it is set.
            if (item.VariableSchemesInRecord.Count > 0 || item.VariablesInRecord.Count > 0)
            {
                result.Add(new XElement(NamespaceLogical + "VariablesInRecord",
                    GetReferenceTypes(NamespaceReusable + "VariableSchemeReference",
                        item.VariableSchemesInRecord),
                    GetReferenceTypes(NamespaceLogical + "VariableUsedReference", item.VariablesInRecord)
                ));
            }
            else if (item.NCubeInRecord != null)
            {
                result.Add(new XElement(NamespaceLogical + "NCubesInRecord",
                    GetReferenceType(NamespaceReusable + "NCubeReference", item.NCubeInRecord)));
            }

            return result;
        }

        private IEnumerable<XElement> GetRecordRelationships(IEnumerable<RecordRelationship> items,
            IVersionable parent) => items.Select(x => GetRecordRelationship(x, parent));


        private XElement GetRecordRelationship(RecordRelationship item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceLogical + "RecordRelationship",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(new XAttribute("relationToTarget", item.RelationshipType.ToString()));
            result.Add(
                GetInternationalString(NamespaceLogical + "RecordRelationshipName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            if (item.SourceRecordReference != null)
            {
                // The record reference is built from the parent's agency and version plus only the
                // record's identifier, so the target record must share both with the parent for
                // the reference to resolve.
                result.Add(GetCustomReferenceType(NamespaceLogical + "SourceLogicalRecordReference",
                    parent.AgencyId, item.SourceRecordReference.Identifier, parent.Version, "LogicalRecord", true));
            }

            if (item.TargetRecordReference != null)
            {
                result.Add(GetCustomReferenceType(NamespaceLogical + "TargetLogicalRecordReference",
                    parent.AgencyId, item.TargetRecordReference.Identifier, parent.Version, "LogicalRecord", true));
            }

            // The link is written only when both ends are present; a lone source or target
            // variable is dropped without notice.
            if (item.SourceVariable != null && item.TargetVariable != null)
            {
                result.Add(new XElement(NamespaceLogical + "SourceTargetLink",
                    GetReferenceType(NamespaceLogical + "SourceLinkVariableReference", item.SourceVariable),
                    GetReferenceType(NamespaceLogical + "TargetLinkVariableReference", item.TargetVariable)
                ));
            }

            return result;
        }

        private IEnumerable<XElement> GetEmbargos(XName elementName, IEnumerable<Embargo> items,
            IVersionable parent) => items.Select(x => GetEmbargo(elementName, x, parent));

        internal XElement GetEmbargo(XName elementName, Embargo item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(elementName, GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(
                GetInternationalString(NamespaceReusable + "EmbargoName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );
            result.Add(GetDate(NamespaceReusable + "Date", item.Date));
            result.Add(GetStructuredString(NamespaceReusable + "Rationale", item.Rationale));
            result.Add(GetReferenceType(NamespaceReusable + "AgencyOrganizationReference", item.Agency));
            result.Add(GetReferenceType(NamespaceReusable + "EnforcementAgencyOrganizationReference",
                item.EnforcementAgency));

            return result;
        }


        private XElement GetSpatialCoverage(SpatialCoverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "SpatialCoverage",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(item.BoundingBox != null && item.BoundingBox.HasValue
                ? new XElement(NamespaceReusable + "BoundingBox",
                    new XElement(NamespaceReusable + "WestLongitude", item.BoundingBox.WestLongitude),
                    new XElement(NamespaceReusable + "EastLongitude", item.BoundingBox.EastLongitude),
                    new XElement(NamespaceReusable + "SouthLatitude", item.BoundingBox.SouthLatitude),
                    new XElement(NamespaceReusable + "NorthLatitude", item.BoundingBox.NorthLatitude))
                : null);

            result.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            // 3.3 writes countries as CountryCode code values and skips null ones, while 3.2
            // writes a plain Country element, which comes out empty when the value is null.
            foreach (var country in item.CountryCodes)
            {
                if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    result.Add(country.Value == null
                        ? null
                        : GetCodeValueType(NamespaceReusable + "CountryCode", country.Value));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    result.Add(new XElement(NamespaceReusable + "Country", country.Value));
                }
            }

            result.Add(GetReferenceTypes(NamespaceReusable + "GeographicLocationReference",
                item.GeographicLocations));

            // The two versions differ both in element names and in tests: 3.2 drops only null or
            // empty levels, 3.3 also drops whitespace-only ones, and in 3.3 each level name is
            // tagged with the language "en".
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                result.Add(string.IsNullOrEmpty(item.HighestLevel)
                    ? null
                    : new XElement(NamespaceReusable + "TopLevelReference",
                        new XElement(NamespaceReusable + "LevelName", item.HighestLevel)));

                result.Add(string.IsNullOrEmpty(item.LowestLevel)
                    ? null
                    : new XElement(NamespaceReusable + "LowestLevelReference",
                        new XElement(NamespaceReusable + "LevelName", item.LowestLevel)));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                if (!string.IsNullOrWhiteSpace(item.HighestLevel))
                {
                    result.Add(new XElement(NamespaceReusable + "HighestLevelReference",
                        GetInternationalString(NamespaceReusable + "GeographicLevelName",
                            new MultilingualString(item.HighestLevel, "en"))));
                }

                if (!string.IsNullOrWhiteSpace(item.LowestLevel))
                {
                    result.Add(new XElement(NamespaceReusable + "LowestLevelReference",
                        GetInternationalString(NamespaceReusable + "GeographicLevelName",
                            new MultilingualString(item.LowestLevel, "en"))));
                }
            }

            return result;
        }


        private XElement GetTopicalCoverage(TopicalCoverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "TopicalCoverage",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            // Subjects and keywords pass true as the last argument, while series abbreviations
            // pass false, so both forms of that flag are in use here.
            result.Add(GetCodeValueTypes(NamespaceReusable + "Subject", item.Subjects, true));
            result.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords, true));

            return result;
        }

        private IEnumerable<XElement> GetAuthorizationSources(IEnumerable<AuthorizationSource> items) =>
            items.Select(x => GetAuthorizationSource(x));


        private XElement GetAuthorizationSource(AuthorizationSource item)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "AuthorizationSource");

            // The date attribute is added only when a date is set and has a value; otherwise the
            // attribute is left out instead of being written empty.
            if (item.AuthorizationDate != null && item.AuthorizationDate.HasValue)
            {
                result.Add(new XAttribute("authorizationDate", item.AuthorizationDate.StringValue));
            }

            result.Add(GetReferenceTypes(NamespaceReusable + "AuthorizingAgencyReference",
                item.AuthorizingAgencies));
            result.Add(
                GetStructuredString(NamespaceReusable + "StatementOfAuthorization", item.StatementOfAuthorization));
            result.Add(string.IsNullOrEmpty(item.LegalMandate)
                ? null
                : new XElement(NamespaceReusable + "LegalMandate", item.LegalMandate));

            return result;
        }


        protected IEnumerable<XElement> GetFundingInformations(IEnumerable<FundingInformation> items) =>
            items.Select(x => GetFundingInformation(x));


        private XElement GetFundingInformation(FundingInformation item)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "FundingInformation");

            // One AgencyOrganizationReference is written for each funder, in list order, ahead of
            // role, grant and description.
            foreach (var funder in item.Funders)
            {
                result.Add(GetReferenceType(NamespaceReusable + "AgencyOrganizationReference", funder));
            }

            result.Add(GetCodeValueType(NamespaceReusable + "FunderRole", item.Role));
            result.Add(string.IsNullOrEmpty(item.GrantNumber)
                ? null
                : new XElement(NamespaceReusable + "GrantNumber", item.GrantNumber));
            result.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            // FundingPeriod exists only for 3.3; under 3.2 a funding period is silently left out.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                result.Add(GetDate(NamespaceReusable + "FundingPeriod", item.FundingPeriod));
            }

            return result;
        }


        private XElement GetSeriesStatement(SeriesStatement item)
        {
            if (item == null)
            {
                return null;
            }

            // A statement with no values is left out, just like a null one.
            if (!item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "SeriesStatement");

            result.Add(item.SeriesRepositoryLocation != null
                ? new XElement(NamespaceReusable + "SeriesRepositoryLocation",
                    item.SeriesRepositoryLocation.ToString())
                : null);

            result.Add(GetInternationalString(NamespaceReusable + "SeriesName", item.SeriesName));
            result.Add(GetCodeValueTypes(NamespaceReusable + "SeriesAbbreviation", item.Abbreviations, false));
            result.Add(GetStructuredString(NamespaceReusable + "SeriesDescription", item.Description));

            return result;
        }


        protected IEnumerable<XElement> GetOtherMaterialTypes(XName elementName, IEnumerable<OtherMaterial> items,
            IVersionable parent) => items.Select(x => GetOtherMaterialType(elementName, x, parent));


        internal XElement GetOtherMaterialType(XName elementName, OtherMaterial item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            // Unlike its sibling members, OtherMaterial never gets custom fields, whatever the
            // schema version.
            var result = new XElement(elementName, GetIdentityElements(item, parent.AgencyId, parent.Version));
            result.Add(item.MaterialType == null
                ? null
                : GetCodeValueType(NamespaceReusable + "TypeOfMaterial", item.MaterialType));
            result.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            // DublinCoreMetadata is read without a null check, so it must never be null; only its
            // HasValue decides whether a citation is written.
            result.Add(item.DublinCoreMetadata.HasValue ? GetCitationType(item.DublinCoreMetadata) : null);
            result.Add(item.UrlReference != null
                ? new XElement(NamespaceReusable + "ExternalURLReference", item.UrlReference.ToString())
                : null);
            result.Add(item.UrnReference != null
                ? new XElement(NamespaceReusable + "ExternalURNReference", item.UrnReference.ToString())
                : null);
            result.Add(string.IsNullOrWhiteSpace(item.MimeType)
                ? null
                : new XElement(NamespaceReusable + "MIMEType", item.MimeType));

            return result;
        }

        #endregion
    }
}
