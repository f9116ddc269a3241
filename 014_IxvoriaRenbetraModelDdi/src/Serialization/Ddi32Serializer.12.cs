using Ixvoria.Renbetra.Model.Ddi.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Serializer : Ddi32Base
{
    #region Data Collection

    public XElement Serialize(DataCollection item)
    {
        var x = new XElement(NamespaceDataCollection + "DataCollection",
            GetIdentityElements(item));

        // Under 3.2, instrument links travel only as this user attribute, a JSON array of URNs;
        // under 3.3 they are written as InstrumentReference elements further down instead. Nothing
        // is added when there are no instruments.
        if (SchemaVersion == DdiSchemaVersion.DDI32 && item.Instruments.Count > 0)
        {
            var userAttribute = new UserAttribute();
            userAttribute.Key = "extension:InstrumentReferences";
            userAttribute.Value = Newtonsoft.Json.JsonConvert.SerializeObject(item.Instruments.ToUrns());

            x.Add(GetUserAttributeType(userAttribute));
        }

        // Processing event links use a user attribute under every schema version, again as a JSON
        // array of URNs, and only when at least one exists.
        if (item.ProcessingEvents.Count > 0)
        {
            var userAttribute = new UserAttribute();
            userAttribute.Key = "extension:ProcessingEventReferences";
            userAttribute.Value = Newtonsoft.Json.JsonConvert.SerializeObject(item.ProcessingEvents.ToUrns());

            x.Add(GetUserAttributeType(userAttribute));
        }

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        // Children are appended in call order, and that order is the order they appear in the
        // output. Keep the sequence when adding or moving any step.
        x.Add(
            GetInternationalString(NamespaceDataCollection + "DataCollectionModuleName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        x.Add(GetCoverage(item.Coverage, item));

        // Other materials are written inline here only for 3.2. Under 3.3 they are handled by
        // Serialize33.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            x.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
        }

        if (item.Methodology != null)
        {
            // Each helper decides per item whether to emit a reference element or the full inline
            // serialization.
            x.Add(GetReferenceOrInline(item.Methodology,
                x => GetReferenceType(NamespaceDataCollection + "MethodologyReference", x),
                x => this.Serialize(x)));
        }

        x.Add(GetCollectionEventTypes(item.CollectionEvents, item));

        x.Add(GetReferenceOrInline(item.QuestionSchemes,
            x => GetReferenceType(NamespaceReusable + "QuestionSchemeReference", x),
            x => this.Serialize(x)));

        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            // Measurement schemes are written only by a Ddi33Serializer. Any other serializer set
            // to 3.3 leaves them out without an error.
            if (this is Ddi33Serializer ddi33Serializer)
            {
                x.Add(GetReferenceOrInline(item.MeasurementSchemes,
                    x => GetReferenceType(NamespaceReusable + "MeasurementSchemeReference", x),
                    x => ddi33Serializer.Serialize(x)));
            }
        }

        x.Add(GetReferenceOrInline(item.ControlConstructSchemes,
            x => GetReferenceType(NamespaceReusable + "ControlConstructSchemeReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.InstrumentSchemes,
            x => GetReferenceType(NamespaceReusable + "InstrumentSchemeReference", x),
            x => this.Serialize(x)));

        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            x.Add(GetReferenceOrInline(item.Instruments,
                x => GetReferenceType(NamespaceDataCollection + "InstrumentReference", x),
                x => this.Serialize(x)));
        }

        x.Add(GetReferenceOrInline(item.ProcessingEventSchemes,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingEventSchemeReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.ProcessingInstructionSchemes,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingInstructionSchemeReference", x),
            x => this.Serialize(x)));

        return x;
    }

    #endregion

    #region Processing Instructions

    public XElement Serialize(ProcessingInstructionGroup item)
    {
        var sc = "ProcessingInstruction";

        // The group reference element name is built from sc, so here it becomes
        // "ProcessingInstructionGroupReference". Changing sc changes both the group element and
        // this name.
        var x = SerializeGroupBase(item, NamespaceDataCollection, sc);

        x.Add(GetReferenceTypes(NamespaceDataCollection + "GeneralInstructionReference", item.Items));
        x.Add(GetReferenceTypes(NamespaceDataCollection + "GenerationInstructionReference", item.GenerationInstructions));
        x.Add(GetReferenceTypes(NamespaceDataCollection + $"{sc}GroupReference", item.ChildGroups));

        return x;
    }

    public XElement Serialize(ProcessingInstructionScheme item)
    {
        var x = new XElement(NamespaceDataCollection + "ProcessingInstructionScheme",
            GetIdentityElements(item));

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        x.Add(
            GetInternationalString(NamespaceDataCollection + "ProcessingInstructionSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        x.Add(GetReferenceOrInline(item.GeneralInstructions,
            x => GetReferenceType(NamespaceDataCollection + "GeneralInstructionReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.GenerationInstructions,
            x => GetReferenceType(NamespaceDataCollection + "GenerationInstructionReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.ProcessingInstructionGroups,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingInstructionGroupReference", x),
            x => this.Serialize(x)));

        return x;
    }

    #endregion

    #region Variable

    public XElement Serialize(VariableGroup item)
    {
        var sc = "Variable";

        var x = SerializeGroupBase(item, NamespaceLogical, sc);

        // Variable references use the reusable namespace, while nested group references use the
        // logical namespace.
        x.Add(GetReferenceTypes(NamespaceReusable + $"{sc}Reference", item.Items));
        x.Add(GetReferenceTypes(NamespaceLogical + $"{sc}GroupReference", item.ChildGroups));

        return x;
    }

    #endregion

    #region Weighting Methodology

    public XElement Serialize(WeightingMethodology item)
    {
        var x = new XElement(NamespaceDataCollection + "WeightingMethodology",
            GetIdentityElements(item));

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        // The weighting type is passed with false for the final flag, the same way as
        // TypeOfMaterial.
        x.Add(GetCodeValueType(NamespaceDataCollection + "TypeOfWeightingMethodology", item.TypeOfWeightingMethodology, false));
        x.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

        return x;
    }

    #endregion

    #region Physical Instance

    public XElement Serialize33(PhysicalInstanceGroup item)
    {
        var sc = "PhysicalInstance";

        var x = SerializeGroupBase(item, NamespacePhysicalInstance, sc);

        x.Add(GetReferenceTypes(NamespaceReusable + $"{sc}Reference", item.Items));
        // Unlike variable groups, physical instance group references sit in the reusable
        // namespace.
        x.Add(GetReferenceTypes(NamespaceReusable + $"{sc}GroupReference", item.ChildGroups));

        return x;
    }

    #endregion

    #region OtherMaterial

    public XElement Serialize33(OtherMaterial item)
    {
        var x = new XElement(NamespaceReusable + "OtherMaterial",
            GetIdentityElements(item));

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        // LINQ to XML ignores null content in Add, so each absent optional field simply produces
        // no element.
        x.Add(item.MaterialType == null ? null : GetCodeValueType(NamespaceReusable + "TypeOfMaterial", item.MaterialType, false));
        x.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
        // Citation output is produced only when the Dublin Core metadata has a value.
        x.Add(item.DublinCoreMetadata.HasValue ? GetCitationType(item.DublinCoreMetadata) : null);
        x.Add(item.UrlReference == null ? null : new XElement(NamespaceReusable + "ExternalURLReference", item.UrlReference.ToString()));
        x.Add(item.UrnReference == null ? null : new XElement(NamespaceReusable + "ExternalURNReference", item.UrnReference.ToString()));
        // Blank or whitespace-only MIME types are treated as absent.
        x.Add(string.IsNullOrWhiteSpace(item.MimeType) ? null : new XElement(NamespaceReusable + "MIMEType", item.MimeType));
        // The element holds the raw numeric byte count. For example, 2048 is written as 2048, with
        // no unit conversion.
        x.Add(item.SizeInBytes == null ? null : new XElement(NamespaceReusable + "SizeInBytes", item.SizeInBytes.Value));

        return x;
    }

    #endregion

}
