using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Ddi.Model;
using Extensions = Ixvoria.Renbetra.Model.Ddi.Utility.Extensions;
using CoreIdfExtensions = Ixvoria.Renbetra.Model.Utility.Extensions;
using Ddi32Base = Ixvoria.Renbetra.Model.Ddi.Serialization.Ddi32Base;
using ResponseDomain = Ixvoria.Renbetra.Model.Ddi.Model.ResponseDomain;
using OtherMaterial = Ixvoria.Renbetra.Model.OtherMaterial;
using System.Collections.Generic;
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Serializer : Ddi32Base
{

    public XElement Serialize(QualityStatementScheme item)
    {
        // The element name differs by version: DDI 3.2 uses QualityStatementScheme and every other
        // version uses QualityScheme. The name element follows the same choice, e.g.
        // QualitySchemeName.
        var type = "QualityScheme";
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            type = nameof(QualityStatementScheme);
        }

        var element = new XElement(
            NamespaceReusable + type,
            GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceReusable + type + "Name", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        element.Add(
            GetReferenceOrInline(
            item.QualityStatements,
            x => GetReferenceType(NamespaceReusable + "QualityStatementReference", x),
            x => Serialize(x)));

        // Quality standards are written only for DDI 3.3. For DDI 3.2 they are dropped from the
        // output.
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(
               GetReferenceOrInline(
               item.QualityStandards,
               // First, try serialize as a reference. If the id is the same as the schema this will fail.
               x => GetReferenceType(NamespaceReusable + "QualityStandardReference", x),
               x => Serialize(x)));
        }

        element.Add(
            GetReferenceOrInline(
            item.QualityStatementGroups,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceReusable + "QualityStatementGroupReference", x),
            x => Serialize(x)));

        return element;
    }

    public XElement Serialize(QualityStatementGroup item)
    {
        // Group items and child groups are written only as references, never inline.
        var type = nameof(QualityStatement);
        var element = SerializeGroupBase(item, NamespaceReusable, type);
        element.Add(GetReferenceTypes(NamespaceReusable + type + "Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceReusable + type + "GroupReference", item.ChildGroups));
        return element;
    }

    public virtual XElement Serialize(QualityStandard item)
    {
        // This is written in the extensions namespace rather than the reusable one, unlike the
        // other quality items.
        var element = new XElement(NamespaceExtensions + "QualityStandard", GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(GetOtherMaterialType(NamespaceReusable + "OtherMaterial", item.OtherMaterial, item));
        // A null third argument is passed here, whereas other reference calls omit it.
        element.Add(GetReferenceType(NamespaceReusable + "ConceptSchemeReference", item.ConceptScheme, null));

        return element;
    }

    public XElement Serialize(QuestionScheme item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionScheme", GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceDataCollection + "QuestionSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        // Questions, either as free-floating or in blocks or tables.
        element.Add(GetReferenceOrInline(
            item.Questions,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionItemReference", x),
            x => Serialize(x)));

        // Grids
        element.Add(GetReferenceOrInline(
            item.QuestionGrids,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionGridReference", x),
            x => Serialize(x)));

        // Blocks
        element.Add(GetReferenceOrInline(
            item.QuestionBlocks,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionBlockReference", x),
            x => Serialize(x)));

        // Groups
        element.Add(GetReferenceOrInline(
            item.QuestionGroups,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionGroupReference", x),
            x => Serialize(x)));

        return element;
    }

    /// <summary>
    /// This is for the "Question" element, not the "QuestionItem"
    /// </summary>
    public XElement Serialize(Question item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionItem", GetIdentityElements(item));
        // Serialized as element in 3.3, extension in 3.2
        if (item.InterviewerInstructions.HasValue)
        {
            var attr = new UserAttribute { Key = (CodeValue)"extension:QuestionInstruction", Value = (CodeValue)item.InterviewerInstructions.ToJson() };
            element.Add(GetUserAttributeType(attr));
        }

        // For DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // Represented variables
            if (item.RepresentedVariables.Count > 0)
            {
                // The represented variables are stored as a JSON array of their URNs, not as
                // inline content.
                var attr = new UserAttribute { Key = (CodeValue)"extension:RepresentedVariables", Value = (CodeValue)JsonConvert.SerializeObject(item.RepresentedVariables.ToUrns()) };
                element.Add(GetUserAttributeType(attr));
            }

            if (!item.Label.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Label", Value = (CodeValue)item.Label.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }

            if (!item.Description.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Description", Value = (CodeValue)item.Description.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        // The attribute is written only when the estimated time is non-zero and at least one
        // millisecond. Anything smaller would print as "0.000" in F3 format. Negative durations
        // are also skipped. Invariant culture keeps the decimal point as "." whatever the machine
        // locale, so 90.5 seconds becomes "90.500".
        if (item.EstimatedTime.Ticks != 0)
        {
            if (item.EstimatedTime.TotalSeconds >= 0.001)
            {
                element.Add(new XAttribute("estimatedSecondsResponseTime",
                    item.EstimatedTime.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        element.Add(
            GetInternationalString(NamespaceDataCollection + "QuestionItemName", item.ItemName));

        // Label and description not present in DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
        }

        element.Add(
            GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
            GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

        element.Add(GetBindings(item.Bindings));

        element.Add(
            GetDynamicText(NamespaceDataCollection + "QuestionText", item.QuestionText),

            // Question Intent
            GetStructuredString(NamespaceDataCollection + "QuestionIntent", item.QuestionIntent)
            );

        // Individual response domains
        if (item.ResponseDomains.Count > 1)
        {
            var domains = new XElement(NamespaceDataCollection + "StructuredMixedResponseDomain");
            foreach (var domain in item.ResponseDomains)
            {
                var inMixed = new XElement(NamespaceDataCollection + "ResponseDomainInMixed");

                var domainElement = GetResponseDomainType(domain, item);
                // A ResponseText domain is added directly to StructuredMixedResponseDomain rather
                // than wrapped in ResponseDomainInMixed, so the inMixed element built above is
                // left unused for it, and any attachment location built below for a text domain is
                // attached to that unused wrapper and never reaches the output.
                if (domain is ResponseText)
                {
                    // From the DDI spec: The ResponseDomainInMixed must be an external reference,
                    // and must not be an in-line ResponseText domain, however, the system always does this.
                    domains.Add(domainElement!);
                }
                else
                {
                    inMixed.Add(domainElement!);
                    domains.Add(inMixed);
                }

                // Process attachemnt locations. These are part of ResponseDomainInMixed.
                if (domain.AttachedToCodes.Count > 0 ||
                    (domain.AttachedToValues is not null && domain.AttachedToValues.Count > 0))
                {
                    var location = new XElement(NamespaceDataCollection + "AttachmentLocation");

                    // Code List
                    if (domain.AttachedToCodes.Count > 0)
                    {
                        foreach (var code in domain.AttachedToCodes)
                        {
                            location.Add(GetCustomReferenceType(NamespaceReusable + "CodeReference",
                                code.AgencyId, code.Identifier, code.Version, "Code", true));
                        }
                    }

                    // Specific Values
                    if (domain.AttachedToValues is not null && domain.AttachedToValues.Count > 0)
                    {
                        foreach (var val in domain.AttachedToValues)
                        {
                            location.Add(new XElement(NamespaceDataCollection + "DomainSpecificValue",
                                val.AttachmentDomain.HasValue
                                    ? new XAttribute("attachmentDomain", val.AttachmentDomain.Value)
                                    : null,
                                // Values are grouped together into one "DomainSpecificValue" element. 
                                val.Values.Select(x => new XElement(NamespaceReusable + "Value", x))
                                )
                            );
                        }
                    }

                    inMixed.Add(location);
                }
            }

            element.Add(domains);
        }
        else if (item.ResponseDomains.Count == 1)
        {
            element.Add(GetResponseDomainType(item.ResponseDomains[0], item));
        }

        // Response cardinality
        var notTextResponseCount = item.ResponseDomains.Where(x => x is not ResponseText).Count();
        if (item.MultipleResponseDomainType == MultipleResponseDomainType.MultipleResponse)
        {
            // MultipleResponse always writes a fixed cardinality of 1..1 regardless of how many
            // domains exist. Any other MultipleResponseDomainType value writes no cardinality
            // element at all.
            element.Add(GetResponseCardinalityType(1, 1));
        }
        else if (item.MultipleResponseDomainType == MultipleResponseDomainType.All)
        {
            element.Add(GetResponseCardinalityType(notTextResponseCount, notTextResponseCount));
        }
        else if (item.MultipleResponseDomainType == MultipleResponseDomainType.Some)
        {
            element.Add(GetResponseCardinalityType(1, notTextResponseCount));
        }

        foreach (var concept in item.Concepts)
        {
            element.Add(GetReferenceType(NamespaceReusable + "ConceptReference", concept));
        }
        // DDI 3.2 always inlines each aid as an OtherMaterial element. DDI 3.3 wraps each aid in
        // its own ExternalAid element holding either a reference or inline content. Any other
        // schema version writes nothing for aids.
        foreach (var material in item.ExternalAids)
        {
            // In DDI 3.2, this element may appear multiple times, and contains an inline other material element.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
                externalAid.Add(GetReferenceOrInline(
                    material,
                    // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => Serialize33(x)));
                element.Add(externalAid);
            }
        }

        if (item.OtherInterviewerInstruction is not null)
        {
            element.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
        }

        // Represented variables appear as references or inline elements only in DDI 3.3; for 3.2
        // they were already written as a user attribute above.
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            foreach (var rv in item.RepresentedVariables)
            {
                element.Add(
                    GetReferenceOrInline(
                    rv,
                    // First, try serialize as a reference. If the id is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "RepresentedVariableReference", x),
                    x => Serialize(x)));
            }
        }

        return element;
    }

    public XElement Serialize(QuestionActivity item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionConstruct", GetIdentityElements(item));

        // The layout is stored as a user attribute, using the enum name as its value.
        if (item.MultipleChoiceLayout != null)
        {
            var attr = new UserAttribute
            {
                Key = (CodeValue)QuestionActivity.MultipleChoiceLayoutKey,
                Value = (CodeValue)item.MultipleChoiceLayout.Value.ToString()
            };
            element.Add(GetUserAttributeType(attr));
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        element.Add(
            GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
            GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

        element.Add(GetBindings(item.Bindings));

        foreach (var material in item.ExternalAids)
        {
            // In DDI 3.2, this element may appear multiple times, and contains an inline other material element.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
                externalAid.Add(GetReferenceOrInline(
                    material,
                    // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => Serialize33(x)));
                element.Add(externalAid);
            }
        }
        if (item.OtherInterviewerInstruction is not null)
        {
            element.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
        }

        // This is the "construct" or wave-specific version of the question.
        if (item.Question is not null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "QuestionReference", item.Question));
        }
        else if (item.QuestionGrid is not null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "QuestionReference", item.QuestionGrid));
        }
        else if (item.QuestionBlock is not null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "QuestionReference", item.QuestionBlock));
        }

        // The false flag is passed through for both unit code values.
        element.Add(GetCodeValueType(NamespaceDataCollection + "ResponseUnit", item.ResponseUnit, false));
        element.Add(GetCodeValueType(NamespaceReusable + "AnalysisUnit", item.AnalysisUnit, false));

        return element;
    }

    public XElement Serialize(QuestionBlock item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionBlock", GetIdentityElements(item));

        // Same rule as for questions: only non-zero durations of at least one millisecond are
        // written, formatted with three decimals in invariant culture.
        if (item.EstimatedTime.Ticks != 0)
        {
            if (item.EstimatedTime.TotalSeconds >= 0.001)
            {
                element.Add(new XAttribute("estimatedSecondsResponseTime",
                    item.EstimatedTime.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        // Serialized as element in 3.3, extension in 3.2
        if (item.InterviewerInstructions.HasValue)
        {
            var attr = new UserAttribute { Key = (CodeValue)"extension:QuestionInstruction", Value = (CodeValue)item.InterviewerInstructions.ToJson() };
            element.Add(GetUserAttributeType(attr));
        }

        // For DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            if (!item.Label.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Label", Value = (CodeValue)item.Label.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }

            if (!item.Description.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Description", Value = (CodeValue)item.Description.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceDataCollection + "QuestionBlockName", item.ItemName));

        // Label and description not present in DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
        }

        element.Add(
                GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
                GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

        element.Add(GetBindings(item.Bindings));

        element.Add(
            GetStructuredString(NamespaceDataCollection + "QuestionBlockIntent", item.QuestionIntent)
            );

        foreach (var member in item.Items)
        {
            // Stimulus material takes precedence over a question or grid on the same member, and a
            // member with none of the three writes nothing. For DDI 3.2 the material is inlined;
            // for every other version it is wrapped in StimulusMaterial with a reference or inline
            // content.
            if (member.StimulusMaterial is not null)
            {
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    element.Add(GetOtherMaterialType(NamespaceDataCollection + "StimulusMaterial", member.StimulusMaterial, item));
                }
                else
                {
                    var externalAid = new XElement(NamespaceDataCollection + "StimulusMaterial");
                    externalAid.Add(GetReferenceOrInline(
                        member.StimulusMaterial,
                        // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                        x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                        x => Serialize33(x)));
                    element.Add(externalAid);
                }
            }
            else if (member.Question is not null)
            {
                element.Add(GetReferenceType(NamespaceDataCollection + "QuestionItemReference", member.Question));
            }
            else if (member.QuestionGrid is not null)
            {
                element.Add(GetReferenceType(NamespaceDataCollection + "QuestionGridReference", member.QuestionGrid));
            }
        }

        // The QuestionSequence element is always added. If QuestionOrder matches none of the
        // listed values, it is written empty.
        var sequence = new XElement(NamespaceDataCollection + "QuestionSequence");
        if (item.QuestionOrder == SequenceExecutionOrder.InOrder)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "InOrderOfAppearance"));
        }
        else if (item.QuestionOrder == SequenceExecutionOrder.Random)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Random"));
        }
        else if (item.QuestionOrder == SequenceExecutionOrder.Rotate)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Rotate"));
        }
        else if (item.QuestionOrder == SequenceExecutionOrder.Other)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Other"));
        }
        element.Add(sequence);

        element.Add(GetReferenceTypes(NamespaceReusable + "ConceptReference", item.Concepts));

        foreach (var material in item.ExternalAids)
        {
            // In DDI 3.2, this element may appear multiple times, and contains an inline other material element.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
                externalAid.Add(GetReferenceOrInline(
                    material,
                    // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => Serialize33(x)));
                element.Add(externalAid);
            }
        }

        return element;
    }
}
