using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Serializer : Ddi32Base
{
    /// <summary>
    /// Creates an xml element representing an OrganizationGroup
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(OrganizationGroup item)
    {
        var itemTypeName = "Organization";
        var xEle = SerializeGroupBase(item, NamespaceArchive, itemTypeName);

        foreach (var organization in item.Items)
        {
            // These are abstract and cannot be serialized directly.
            if (organization.ItemType == DdiItemType.Individual)
            {
                // Individuals and organizations are the only member kinds written. Items of any
                // other type are skipped without a reference.
                xEle.Add(GetReferenceType(NamespaceArchive + "IndividualReference",
                    organization));
            }
            else if (organization.ItemType == DdiItemType.Organization)
            {
                xEle.Add(GetReferenceType(NamespaceArchive + itemTypeName + "Reference", organization));
            }
        }

        xEle.Add(GetReferenceTypes(NamespaceArchive + itemTypeName + "GroupReference", item.ChildGroups));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalInstance
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalInstance item)
    {
        var xEle =
            new XElement(NamespacePhysicalInstance + "PhysicalInstance",
                GetIdentityElements(item));

        // 3.2 Specific Changes
        // There will be multiple of these. We put them in a dict where the index is the key.
        Dictionary<int, string> paths = null;
        for (var index = 0; index < item.FileIdentifications.Count; index++)
        {
            var f = item.FileIdentifications[index];
            if (f.Path == null)
            {
                continue;
            }

            // The dictionary is created only when at least one file identification has a path, so
            // no Paths attribute is written when every path is null.
            paths ??= new Dictionary<int, string>();

            // The key is the position in FileIdentifications, not a running count. For example,
            // with paths null, "a", null, "b" the JSON is {"1":"a","3":"b"}, which lines each path
            // up with the DataFileIdentification written at the same position below.
            paths.Add(index, f.Path);
        }

        if (paths != null)
        {
            var att = new UserAttribute
            {
                Key = "ddi31:Paths",
                Value = JsonConvert.SerializeObject(paths)
            };
            xEle.Add(GetUserAttributeType(att));
        }

        var allFormats = item.Formats
            .Where(x => !CodeValue.IsNullOrWhiteSpace(x))
            .ToList();

        // Format holds only the first non-blank format, as a plain value. Formats holds the full
        // list as JSON with null members left out.
        if (allFormats.Count > 0)
        {
            var formatSpecific = new UserAttribute
            {
                Key = "extension:Format",
                Value = allFormats[0].Value
            };
            xEle.Add(GetUserAttributeType(formatSpecific));
            var formatsAtt = new UserAttribute
            {
                Key = "extension:Formats",
                Value = JsonConvert.SerializeObject(allFormats, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                })
            };
            xEle.Add(GetUserAttributeType(formatsAtt));
        }

        if (!string.IsNullOrWhiteSpace(item.Delimiter))
        {
            var delimiterAtt = new UserAttribute
            {
                Key = "extension:Delimiter",
                Value = item.Delimiter
            };
            xEle.Add(GetUserAttributeType(delimiterAtt));
        }

        if (item.InformationClassificationType != null)
        {
            var icTypeAtt = new UserAttribute
            {
                Key = "extension:InformationClassificationType",
                Value = item.InformationClassificationType
            };
            xEle.Add(GetUserAttributeType(icTypeAtt));
        }

        if (item.LevelOfInformationClassification != null)
        {
            var icLevelAtt = new UserAttribute
            {
                Key = "extension:LevelOfInformationClassification",
                Value = item.LevelOfInformationClassification
            };
            xEle.Add(GetUserAttributeType(icLevelAtt));
        }

        // Entries with no dataset are dropped. Each remaining entry stores the dataset URN and
        // only the cultures whose description has a value.
        var srcDatasets = item.SourceDatasets
            .Where(x => x?.Dataset != null)
            .Select(x => new SourceDatasetSerialization
            {
                Dataset = x.Dataset.CompositeId.ToUrn(),
                Description = x.Description.KeysWithValues.ToDictionary(
                    culture => culture,
                    culture => x.Description[culture])
            })
            .ToList();
        if (srcDatasets.Count != 0)
        {
            var datasetAtt = new UserAttribute
            {
                Key = "extension:SourceDatasets",
                Value = JsonConvert.SerializeObject(srcDatasets)
            };
            xEle.Add(GetUserAttributeType(datasetAtt));
        }

        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // In 3.2, these are stored as CustomFields
            foreach (var id in item.VariableGroups)
            {
                // In 3.2 each variable group reference travels as a structured-reference custom
                // field with a fixed defined type id, because 3.2 has no VariableGroupReference
                // here. It must be added before AddCustomFields runs below, or it would not be
                // written.
                var cf = new CustomField
                {
                    RelationshipTargetType = DdiItemType.VariableGroup,
                    RelatedItemIdValue = new TypedIdTriple(id.CompositeId, DdiItemType.VariableGroup),
                    ValueType = CustomFieldType.StructuredReferenceValue,
                    DefinedTypeId = new Guid("6b3fdcc1-2049-4d29-a414-ad54bba3a7d6")
                };

                cf.Title["en"] = "VariableGroup";

                var isDirty = item.IsDirty;
                item.CustomFields.Add(cf);
                // Adding the generated custom field marks the item dirty; the flag is saved and
                // restored so that serializing never changes the item's dirty state. The field is
                // still added to item.CustomFields on every call, so serializing the same item
                // twice under 3.2 adds it again.
                item.IsDirty = isDirty;
            }
        }

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetCitationType(item.DublinCoreMetadata));

        foreach (var kv in item.Fingerprints)
        {
            xEle.Add(new XElement(NamespacePhysicalInstance + "DataFingerprint",
                new XElement(NamespacePhysicalInstance + "DigitalFingerprintValue", kv.FingerprintValue),
                string.IsNullOrWhiteSpace(kv.AlgorithmSpecification)
                    ? null
                    : new XElement(NamespacePhysicalInstance + "AlgorithmSpecification", kv.AlgorithmSpecification),
                string.IsNullOrWhiteSpace(kv.AlgorithmVersion)
                    ? null
                    : new XElement(NamespacePhysicalInstance + "AlgorithmVersion", kv.AlgorithmVersion),
                new XAttribute("type", kv.ContentType == Fingerprint.FingerprintContentType.Data ? "data" : "dataFile")
            ));
        }

        xEle.Add(GetCoverage(item.Coverage, item));

        // OtherMaterial is written only for 3.2 and VariableGroupReference only for 3.3, so each
        // version gets exactly one form of these details.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            xEle.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial",
                item.OtherMaterials, item));
        }

        xEle.Add(GetReferenceTypes(
            NamespaceReusable + "DataRelationshipReference",
            item.DataRelationships));

        // This doesn't exist in DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            xEle.Add(GetReferenceTypes(
                NamespaceReusable + "VariableGroupReference",
                item.VariableGroups));
        }

        xEle.Add(GetReferenceTypes(
            NamespaceReusable + "RecordLayoutReference",
            item.RecordLayouts));

        foreach (var id in item.FileIdentifications)
        {
            xEle.Add(new XElement(NamespacePhysicalInstance + "DataFileIdentification",
                new XAttribute("isMaster", id.IsMaster),
                GetInternationalString(NamespaceReusable + "Location", id.HumanReadableLocation),
                new XElement(NamespacePhysicalInstance + "DataFileURI",
                    new XAttribute("isPublic", id.IsPublic),
                    id.Uri)));
        }

        // DataFileVersion is written when number, date or type is set. A rationale on its own does
        // not cause it to be written.
        if (!string.IsNullOrWhiteSpace(item.DataFileVersionNumber)
            || item.DataFileVersionDate.HasValue
            || !string.IsNullOrWhiteSpace(item.DataFileVersionType))
        {
            var dfXEle = new XElement(NamespacePhysicalInstance + "DataFileVersion");
            // versionNumber is always emitted once the element exists, and falls back to an empty
            // string when no number is set.
            dfXEle.Add(new XAttribute("versionNumber", item.DataFileVersionNumber ?? ""));
            if (item.DataFileVersionDate != null && item.DataFileVersionDate.HasValue)
            {
                dfXEle.Add(new XAttribute("versionDate", item.DataFileVersionDate.StringValue));
            }

            if (!string.IsNullOrWhiteSpace(item.DataFileVersionType))
            {
                dfXEle.Add(new XElement(NamespacePhysicalInstance + "TypeOfVersionNumber",
                    item.DataFileVersionType));
            }

            if (item.DataFileVersionRationale != null && item.DataFileVersionRationale.HasValue)
            {
                dfXEle.Add(new XElement(NamespaceReusable + "VersionRationale",
                    GetInternationalString(NamespaceReusable + "RationaleDescription",
                        item.DataFileVersionRationale)));
            }

            xEle.Add(dfXEle);
        }

        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            xEle.Add(GetReferenceTypes(
                NamespaceReusable + "InformationClassificationReference",
                item.InformationClassifications));
        }

        xEle.Add(GetGrossFileStructure(item.FileStructure, item));

        // The StatisticalSummary wrapper is left out when there are no statistics, so no empty
        // element is written.
        if (item.Statistics.Count > 0)
        {
            xEle.Add(new XElement(NamespacePhysicalInstance + "StatisticalSummary",
                GetReferenceOrInline(item.Statistics,
                    x => GetReferenceType(NamespacePhysicalInstance + "VariableStatisticsReference", x),
                    x => Serialize(x))));
        }

        xEle.Add(GetCodeValueType(NamespacePhysicalInstance + "ByteOrder", item.ByteOrder));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalProduct
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalProduct item)
    {
        var xEle =
            new XElement(NamespacePhysicalDataProduct + "PhysicalDataProduct", GetIdentityElements(item));

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespacePhysicalDataProduct + "PhysicalDataProductName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        // Other Material is not a thing in 3.3.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            xEle.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial",
                item.OtherMaterials, item));
        }

        xEle.Add(GetReferenceOrInline(item.PhysicalStructureSchemes,
            x => GetReferenceType(NamespaceReusable + "PhysicalStructureSchemeReference",
                x), x => Serialize(x)));

        xEle.Add(GetReferenceOrInline(item.RecordLayoutSchemes,
            x => GetReferenceType(NamespaceReusable + "RecordLayoutSchemeReference", x),
            x => Serialize(x)));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalStructure.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalStructure item)
    {
        var xEle =
            new XElement(NamespacePhysicalDataProduct + "PhysicalStructure", GetIdentityElements(item));

        // 3.3 has renamed some fields, arguably in a better manner.
        // Rather than create a dummy element, we just use UserAttribute here.
        if (!item.ItemName.IsEmpty)
        {
            var nameAtt = new UserAttribute
            {
                Key = "extension:ItemName",
                Value = item.ItemName.ToJson()
            };
            xEle.Add(GetUserAttributeType(nameAtt));
        }

        if (!item.Label.IsEmpty)
        {
            var labelAtt = new UserAttribute
            {
                Key = "extension:Label",
                Value = item.Label.ToJson()
            };
            xEle.Add(GetUserAttributeType(labelAtt));
        }

        if (!item.Description.IsEmpty)
        {
            var labelAtt = new UserAttribute
            {
                Key = "extension:Description",
                Value = item.Description.ToJson()
            };
            xEle.Add(GetUserAttributeType(labelAtt));
        }

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetCodeValueType(NamespacePhysicalDataProduct + "FileFormat",item.Format));

        // DDI 3.3 considers these DefaultDelimiter values invalid, so we use the mixed content element instead.
        // <xs:restriction base="xs:string">
        //     <xs:enumeration value="commaSeparated"/>
        //     <xs:enumeration value="tabDelimited"/>
        //     <xs:enumeration value="whiteSpaceSeparated"/>
        // </xs:restriction>
        if (!string.IsNullOrWhiteSpace(item.DefaultDelimiter))
        {
            var dd = item.DefaultDelimiter;
            // Delimiters that are in the allowed list are written as they are. Anything else
            // becomes "other", with the real value kept in otherValue so it survives a round trip.
            if (PhysicalStructure.ValidDefaultDelimiters.Contains(dd))
            {
                xEle.Add(new XElement(NamespaceReusable + "DefaultDelimiter", item.DefaultDelimiter));
            }
            else
            {
                xEle.Add(new XElement(NamespaceReusable + "DefaultDelimiter",
                    "other",
                    new XAttribute("otherValue", dd)));
            }
        }

        xEle.Add(!item.DefaultDecimalPositions.HasValue
            ? null
            : new XElement(NamespaceReusable + "DefaultDecimalPositions", item.DefaultDecimalPositions.Value));
        // A NUL character means "not set", so the element is left out. Any other character,
        // including a space, is written.
        xEle.Add(item.DefaultDecimalSeparator == '\0'
            ? null
            : new XElement(NamespaceReusable + "DefaultDecimalSeparator", item.DefaultDecimalSeparator));
        xEle.Add(item.DefaultDigitGroupSeparator == '\0'
            ? null
            : new XElement(NamespaceReusable + "DefaultDigitGroupSeparator", item.DefaultDigitGroupSeparator));

        foreach (var recordStructure in item.RecordStructures)
        {
            var grsEle = new XElement(NamespacePhysicalDataProduct + "GrossRecordStructure",
                GetIdentityElements(recordStructure, item.AgencyId, item.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                // Under 3.3 each gross record structure repeats the custom fields of the parent
                // structure, not any of its own.
                AddCustomFields(grsEle, item);
            }

            // When a record structure has no logical record, the reference points to an empty-guid
            // placeholder with version 0 and agency "unknown.unknown", so the required reference
            // is still present.
            var unknownTriple = new IdentifierTriple(Guid.Empty, 0, "unknown.unknown");
            var irr = unknownTriple;
            if (recordStructure.LogicalRecordReference != null)
            {
                irr = recordStructure.LogicalRecordReference;
            }

            grsEle.Add(GetCustomReferenceType(NamespacePhysicalDataProduct + "LogicalRecordReference",
                irr.AgencyId, irr.Identifier, irr.Version, "LogicalRecord", true));

            // The segment always carries the placeholder identity, whether or not a logical record
            // is set.
            grsEle.Add(new XElement(NamespacePhysicalDataProduct + "PhysicalRecordSegment",
                new XElement(NamespaceReusable + "Agency", unknownTriple.AgencyId),
                new XElement(NamespaceReusable + "ID", unknownTriple.Identifier.ToString()),
                new XElement(NamespaceReusable + "Version", unknownTriple.Version)
            ));

            xEle.Add(grsEle);
        }

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalStructureScheme.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalStructureScheme item)
    {
        var xEle =
            new XElement(NamespacePhysicalDataProduct + "PhysicalStructureScheme", GetIdentityElements(item));

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespacePhysicalDataProduct + "PhysicalStructureSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        xEle.Add(GetReferenceOrInline(item.PhysicalStructures,
            x => GetReferenceType(NamespacePhysicalDataProduct + "PhysicalStructureReference",
                x), x => Serialize(x)));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a ProcessingEvent.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(ProcessingEvent item)
    {
        var xEle =
            new XElement(NamespaceDataCollection + "ProcessingEvent",
                GetIdentityElements(item));

        // Under 3.2 the name, label and description go into user attributes. Under 3.3 they are
        // written as elements further down, so each version gets them exactly once.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // In 3.3 these are directly nested in the ProcessingEvent.
            if (!item.ItemName.IsEmpty)
            {
                var nameAtt = new UserAttribute
                {
                    Key = "extension:ItemName",
                    Value = item.ItemName.ToJson()
                };
                xEle.Add(GetUserAttributeType(nameAtt));
            }

            if (!item.Label.IsEmpty)
            {
                var labelAtt = new UserAttribute
                {
                    Key = "extension:Label",
                    Value = item.Label.ToJson()
                };
                xEle.Add(GetUserAttributeType(labelAtt));
            }

            if (!item.Description.IsEmpty)
            {
                var labelAtt = new UserAttribute
                {
                    Key = "extension:Description",
                    Value = item.Description.ToJson()
                };
                xEle.Add(GetUserAttributeType(labelAtt));
            }
        }

        // Weighting is written as a user attribute under both schema versions.
        if (!item.Weighting.IsEmpty)
        {
            // There isn't a spot for this for 3.2, so we'll use a UserAttribute
            var weightAtt = new UserAttribute
            {
                Key = "extension:Weighting",
                Value = item.Weighting.ToJson()
            };
            xEle.Add(GetUserAttributeType(weightAtt));
        }

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        // In 3.3, these are written as elements
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            xEle.Add(GetInternationalString(NamespaceDataCollection + "ProcessingEventName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
        }

        xEle.Add(item.ControlOperation == null
            ? null
            : new XElement(NamespaceDataCollection + "ControlOperation",
                GetStructuredString(NamespaceReusable + "Description", item.ControlOperation.Description),
                GetReferenceTypes(
                    NamespaceReusable + "AgencyOrganizationReference",
                    item.ControlOperation.Organizations))
        );

        xEle.Add(item.CleaningOperation == null
            ? null
            : new XElement(NamespaceDataCollection + "CleaningOperation",
                GetStructuredString(NamespaceReusable + "Description", item.CleaningOperation.Description),
                GetReferenceTypes(
                    NamespaceReusable + "AgencyOrganizationReference",
                    item.CleaningOperation.Organizations))
        );

        // DataAppraisalInformation is written only when at least one of its three parts has a
        // value. ResponseRate is wrapped separately so that it is left out when it has no value.
        if (item.ResponseRateDescription.HasValue
            || item.SamplingError.HasValue
            || item.OtherAppraisalProcess.HasValue)
        {
            xEle.Add(new XElement(NamespaceDataCollection + "DataAppraisalInformation",
                item.ResponseRateDescription.HasValue
                    ? new XElement(NamespaceDataCollection + "ResponseRate",
                        GetStructuredString(NamespaceReusable + "Description", item.ResponseRateDescription))
                    : null,
                GetStructuredString(NamespaceDataCollection + "SamplingError", item.SamplingError),
                GetStructuredString(NamespaceDataCollection + "OtherAppraisalProcess", item.OtherAppraisalProcess)
            ));
        }

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a ProcessingEventScheme.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(ProcessingEventScheme item)
    {
        var xEle =
            new XElement(NamespaceDataCollection + "ProcessingEventScheme", GetIdentityElements(item));

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespaceDataCollection + "ProcessingEventSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        xEle.Add(GetReferenceOrInline(item.ProcessingEvents,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingEventReference", x),
            x => Serialize(x)));
        xEle.Add(GetReferenceOrInline(item.ProcessingEventGroups,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingEventGroupReference",
                x), x => Serialize(x)));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a ProcessingEventGroup
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(ProcessingEventGroup item)
    {
        var itemTypeName = "ProcessingEvent";
        var xEle = SerializeGroupBase(item, NamespaceDataCollection, itemTypeName);

        xEle.Add(GetReferenceTypes(NamespaceDataCollection + itemTypeName + "Reference", item.Items));
        xEle.Add(GetReferenceTypes(NamespaceDataCollection + itemTypeName + "GroupReference", item.ChildGroups));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a QualityStatement
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(QualityStatement item)
    {
        var xEle = new XElement(NamespaceReusable + "QualityStatement", GetIdentityElements(item));

        AddCustomFields(xEle, item);

        // GatheredQualityConceptIds and IncludedStatisticalConceptIds are serialized to UserAttributes
        var userAtt = new UserAttribute
        {
            Key = "extension:GatheredConceptIdentifiers",
            Value = JsonConvert.SerializeObject(item.GatheredQualityConceptIds.ToUrns())
        };
        xEle.Add(GetUserAttributeType(userAtt));
        userAtt = new UserAttribute
        {
            Key = "extension:IncludedStatisticalConceptIdentifiers",
            Value = JsonConvert.SerializeObject(item.IncludedStatisticalConceptIds.ToUrns())
        };
        xEle.Add(GetUserAttributeType(userAtt));

        // StandardUsed is written as a URN in a user attribute under 3.3 only. Under 3.2 it is
        // nested inline inside Standard further down.
        if (SchemaVersion == DdiSchemaVersion.DDI33 && item.StandardUsed != null)
        {
            // Use a UserAttribute instead to exclude from validation.
            userAtt = new UserAttribute
            {
                Key = "extension:StandardUsed",
                Value = GetItemUrn(item.StandardUsed.CompositeId)
            };
            xEle.Add(GetUserAttributeType(userAtt));
        }

        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespaceReusable + "QualityStatementName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // Under 3.2, Standard and OtherQualityStatement are exclusive. When there are
            // compliance items the other statement is not written, and StandardUsed with no items
            // is not written at all.
            if (item.Items.Count > 0)
            {
                xEle.Add(new XElement(NamespaceReusable + "Standard",
                    item.StandardUsed != null
                        ? GetOtherMaterialType(NamespaceReusable + "StandardUsed", item.StandardUsed, item)
                        : null,
                    GetCompliances(item.Items)
                ));
            }
            else if(item.OtherQualityStatement.HasValue)
            {
                xEle.Add(GetStructuredString(NamespaceReusable + "OtherQualityStatement",
                    item.OtherQualityStatement));
            }
        }
        else if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            // Under 3.3, a standard takes priority over the other statement. Compliances are
            // written whether or not either one is present.
            if (item.Standard != null)
            {
                xEle.Add(GetReferenceOrInline(item.Standard,
                    x => GetReferenceType(
                        NamespaceReusable + "QualityStandardReference", x),
                    x => Serialize(x)));
            }
            else if(item.OtherQualityStatement.HasValue)
            {
                xEle.Add(GetStructuredString(NamespaceReusable + "OtherStatementOfQuality",
                    item.OtherQualityStatement));
            }

            xEle.Add(GetCompliances(item.Items));
        }

        return xEle;
    }
}
