/*
 * Builds a DDI Sequence element from a custom sequence activity. The order of children is
 * identity, custom fields, version description, name/label/description, parameters and bindings,
 * external aids, an optional interviewer instruction reference, sequence types and child construct
 * references, and last a ConstructSequence. External aids depend on SchemaVersion. DDI32 writes
 * each aid as an other-material element. DDI33 wraps each aid in its own ExternalAid element. Any
 * other version writes no aids.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System;
using System.Xml.Linq;

public partial class Ddi32Serializer
{
    public XElement Serialize(CustomSequenceActivity item)
    {
        var element = new XElement(NamespaceDataCollection + "Sequence", this.GetIdentityElements(item));
        
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        
        element.Add(this.GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
            this.GetStructuredString(NamespaceReusable + "Label", item.Label),
            this.GetStructuredString(NamespaceReusable + "Description", item.Description),
            this.GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
            this.GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item),
            this.GetBindings(item.Bindings));
        
        // The loop emits one element per external aid, or nothing if the collection is empty.
        foreach (OtherMaterial material in item.ExternalAids)
        {
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(this.GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                // Under DDI33 the wrapper carries either an OtherMaterialReference or the aid
                // serialized inline by Serialize33, depending on what GetReferenceOrInline
                // chooses.
                var innerElement = new XElement(NamespaceDataCollection + "ExternalAid");
                innerElement.Add(this.GetReferenceOrInline<OtherMaterial>(material, x => this.GetReferenceType(NamespaceReusable + "OtherMaterialReference", x), x => this.Serialize33(x)));
                element.Add(innerElement);
            }
        }

        // The instruction reference is written only when one is set. A null value adds no element.
        if (item.OtherInterviewerInstruction is not null)
        {
            element.Add(this.GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
        }
        
        element.Add(
            this.GetCodeValueTypes(NamespaceDataCollection + "TypeOfSequence", item.TypeOfSequence),
            this.GetReferenceTypes(NamespaceDataCollection + "ControlConstructReference", item.Activities));

        // ConstructSequence is always appended. If ExecutionOrder matches none of the four
        // branches, it stays empty with no ItemSequenceType.
        var sequenceElement = new XElement(NamespaceDataCollection + "ConstructSequence");
        // Each branch writes the enum member's name as the ItemSequenceType text, for example
        // Rotate gives "Rotate".
        if (item.ExecutionOrder == SequenceExecutionOrder.InOrderOfAppearance)
        {
            sequenceElement.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "InOrderOfAppearance"));
        }
        else if (item.ExecutionOrder == SequenceExecutionOrder.Random)
        {
            sequenceElement.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Random"));
        }
        else if (item.ExecutionOrder == SequenceExecutionOrder.Rotate)
        {
            sequenceElement.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Rotate"));
        }
        else if (item.ExecutionOrder == SequenceExecutionOrder.Other)
        {
            sequenceElement.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Other"));
        }

        element.Add(sequenceElement);
        return element;
    }
}
