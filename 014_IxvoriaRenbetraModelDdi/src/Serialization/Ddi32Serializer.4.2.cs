using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer
  {
    public XElement Serialize(RepresentedVariable item)
    {
      XElement rtn = new XElement(Ddi32Base.NamespaceLogical + "RepresentedVariable", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // Under 3.2 the universe is written as a UniverseReference below, so the extension URN is
      // needed only for 3.3, where that slot holds a unit type.
      if (SchemaVersion == DdiSchemaVersion.DDI33 && item.Universe is not null)
      {
        // Represented variable can have a universe when variablegroup provides back up universe
        var ua = new UserAttribute();
        ua.Key = new CodeValue() { Value = "extension:Universe" };
        ua.Value = new CodeValue() { Value = GetItemUrn(item.Universe.CompositeId) };
        rtn.Add(GetUserAttributeType(ua));
      }

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(
        GetInternationalString(NamespaceLogical + "RepresentedVariableName", item.ItemName),
        GetStructuredString(Ddi32Base.NamespaceReusable + "Label", item.Label),
        GetStructuredString(Ddi32Base.NamespaceReusable + "Description", item.Description)
      );

      // When a conceptual variable is referenced, universe, unit type and concept references are
      // not written.
      if (item.ConceptualVariable is not null)
      {
        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptualVariableReference", item.ConceptualVariable));
      }
      else
      {
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
          rtn.Add(GetReferenceType(NamespaceReusable + "UniverseReference", item.Universe));
        }
        else
        {
          rtn.Add(GetReferenceType(Ddi32Base.NamespaceReusable + "UnitTypeReference", item.UnitType));
        }

        rtn.Add(GetReferenceType(Ddi32Base.NamespaceReusable + "ConceptReference", item.Concept));
      }

      // A category scheme reference replaces the value representation; otherwise the first
      // matching domain type is written.
      if (item.CategoryScheme is not null)
      {
        rtn.Add(GetReferenceType(Ddi32Base.NamespaceReusable + "CategorySchemeReference", item.CategoryScheme));
      }
      else
      {
        var codeRep = item.ValueRepresentation as CodeDomain;
        if (codeRep is not null)
        {
          rtn.Add(GetCodeRepresentationType(codeRep));
        }

        var dtRep = item.ValueRepresentation as DateTimeDomain;
        if (dtRep is not null)
        {
          rtn.Add(GetDateTimeRepresentationType(dtRep));
        }

        var numRep = item.ValueRepresentation as NumericDomain;
        if (numRep is not null)
        {
          rtn.Add(GetNumericRepresentationType(numRep));
        }

        var textRep = item.ValueRepresentation as TextDomain;
        if (textRep is not null)
        {
          rtn.Add(GetTextRepresentationType(textRep));
        }
      }

      return rtn;
    }

    public XElement Serialize(RepresentedVariableGroup item)
    {
      string groupNamePrefix = "RepresentedVariable";
      XElement rtn = SerializeGroupBase(item, NamespaceLogical, groupNamePrefix);
      
      // The represented variable reference lives in the logical namespace under 3.2 and in the
      // reusable one under 3.3.
      if (SchemaVersion == DdiSchemaVersion.DDI32)
      {
        rtn.Add(GetReferenceTypes(NamespaceLogical + groupNamePrefix + "Reference", item.Items));
      }
      else
      {
        rtn.Add(GetReferenceTypes(NamespaceReusable + groupNamePrefix + "Reference", item.Items));
      }

      rtn.Add(GetReferenceTypes(NamespaceLogical + groupNamePrefix + "GroupReference", item.ChildGroups));
      
      return rtn;
    }

    public XElement Serialize(RepresentedVariableScheme item)
    {
      XElement rtn = new XElement(NamespaceLogical + "RepresentedVariableScheme", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(
        GetInternationalString(NamespaceLogical + "RepresentedVariableSchemeName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );
      // The same namespace split as in the group applies to scheme member references.
      if (SchemaVersion == DdiSchemaVersion.DDI32)
      {
        rtn.Add(GetReferenceOrInline(item.RepresentedVariables,
          (x) => GetReferenceType(NamespaceLogical + "RepresentedVariableReference", x),
          (x) => Serialize(x)
        ));
      }
      else
      {
        rtn.Add(GetReferenceOrInline(item.RepresentedVariables,
          (x) => GetReferenceType(NamespaceReusable + "RepresentedVariableReference", x),
          (x) => Serialize(x)
        ));
      }

      rtn.Add(GetReferenceOrInline(item.RepresentedVariableGroups,
        (x => GetReferenceType(Ddi32Base.NamespaceLogical + "RepresentedVariableGroupReference", x)),
        (x) => Serialize(x)
      ));

      return rtn;
    }


  }
}
