/*
 * Builds a DDI StatementItem element from a statement activity. It writes an instruction user
 * attribute, then the same construct children as the Sequence element does: name, label,
 * description, parameters, bindings, external aids and the optional instruction reference. It
 * finishes with the statement's display text.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;

public partial class Ddi32Serializer
{
    public XElement Serialize(StatementActivity item)
    {
        var element = new XElement(NamespaceDataCollection + "StatementItem", GetIdentityElements(item));
        // This user attribute is added every time, with no empty check. InterviewerInstructions is
        // stored as JSON text through the ToJson extension under the key
        // extension:StatementInstruction.
        element.Add(GetUserAttributeType(new UserAttribute()
        {
            Key = "extension:StatementInstruction",
            Value = item.InterviewerInstructions.ToJson(),
        }));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(this.GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
            this.GetStructuredString(NamespaceReusable + "Label", item.Label),
            this.GetStructuredString(NamespaceReusable + "Description", item.Description),
            this.GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
            this.GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item),
            this.GetBindings(item.Bindings));
        
        // External aids follow the same version rules as Sequence. DDI32 writes them inline, DDI33
        // wraps each in an ExternalAid element, and any other version writes none.
        foreach (OtherMaterial material in item.ExternalAids)
        {
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(this.GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var innerElement = new XElement(NamespaceDataCollection + "ExternalAid");
                innerElement.Add(this.GetReferenceOrInline<OtherMaterial>(material, x => this.GetReferenceType(NamespaceReusable + "OtherMaterialReference", x), x => this.Serialize33(x)));
                element.Add(innerElement);
            }
        }

        if (item.OtherInterviewerInstruction is not null)
        {
            element.Add(this.GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
        }
        
        // DisplayText is appended last, after every other child.
        element.Add(this.GetDynamicText(NamespaceDataCollection + "DisplayText", item.StatementText));
        return element;
    }
}
