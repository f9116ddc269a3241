using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer : Ddi32Base
  {
    /// <summary>
    /// Builds a DDI QuestionGrid; the element order below follows the schema sequence, so
    /// attributes first, then extensions, name, parameters, text, dimensions, response domains and
    /// references.
    /// </summary>
    public XElement Serialize(QuestionGrid item)
    {
      var rtn = new XElement(NamespaceDataCollection + "QuestionGrid", GetIdentityElements(item));
      // A zero or sub-millisecond time would print as 0.000 with "F3", so it is left out; for
      // example 90 seconds is written as "90.000".
      if (item.EstimatedTime.Ticks != 0 && item.EstimatedTime.TotalSeconds >= 0.001)
      {
        rtn.Add(new XAttribute("estimatedSecondsResponseTime", (item.EstimatedTime.TotalSeconds).ToString("F3", CultureInfo.InvariantCulture)));
      }
      if (item.InterviewerInstructions.HasValue)
      {
        var custom = new UserAttribute();
        custom.Key = new CodeValue() { Value = "extension:QuestionInstruction" };
        custom.Value = new CodeValue() { Value = item.InterviewerInstructions.ToJson() };
        rtn.Add(GetUserAttributeType(custom));
      }
      if (item.QuestionGridType is not null)
      {
        UserAttribute attribute = new UserAttribute()
        {
          Key = new CodeValue() { Value = QuestionGrid.QuestionGridTypeKey },
          Value = new CodeValue() { Value = item.QuestionGridType.Value.ToString() },
        };
        rtn.Add(GetUserAttributeType(attribute));
      }
      // Under DDI 3.3 the label, description and represented variables are written as real
      // elements further down, so these extension copies exist only for 3.2.
      if (SchemaVersion == DdiSchemaVersion.DDI32)
      {
        // DDI 3.2 does not support the labels, descriptions or represented variables on a grid.

        // These are added to extended attributes to support roundtrips
        if (item.RepresentedVariables.Count > 0)
        {
          var extension = new UserAttribute();
          extension.Key = new CodeValue() { Value = "extension:RepresentedVariables" };
          extension.Value = new CodeValue() { Value = JsonConvert.SerializeObject(item.RepresentedVariables.ToUrns()) };
          rtn.Add(GetUserAttributeType(extension));
        }

        if (!item.Label.IsEmpty)
        {
          var extension = new UserAttribute();
          extension.Key = new CodeValue() { Value = "extension:Label" };
          extension.Value = new CodeValue() { Value = item.Label.ToJson() };
          rtn.Add(GetUserAttributeType(extension));
        }

        if (!item.Description.IsEmpty)
        {
          var extension = new UserAttribute();
          extension.Key = new CodeValue() { Value = "extension:Description" };
          extension.Value = new CodeValue() { Value = item.Description.ToJson() };
          rtn.Add(GetUserAttributeType(extension));
        }
      }

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(GetInternationalString(NamespaceDataCollection + "QuestionGridName", item.ItemName));

      if (SchemaVersion == DdiSchemaVersion.DDI33)
      {
        rtn.Add(
          GetStructuredString(NamespaceReusable + "Label", item.Label),
          GetStructuredString(NamespaceReusable + "Description", item.Description)
        );
      }

      rtn.Add(GetParameters(NamespaceReusable + "InParameter", item.InParameters, item));
      rtn.Add(GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));
      rtn.Add(GetBindings(item.Bindings));

      rtn.Add(GetDynamicText(NamespaceDataCollection + "QuestionText", item.QuestionText));
      rtn.Add(GetStructuredString(NamespaceDataCollection + "QuestionIntent", item.QuestionIntent));

      // Rank is one-based, so the first dimension in the list is written with rank 1.
      for (int i = 1; i <= item.Dimensions.Count; i++)
      {
        QuestionGridDimension d = item.Dimensions[i - 1];
        XElement dim = new XElement(NamespaceDataCollection + "GridDimension",
          // Roster xsi:type="Roster" or CodeDomain xsi:type="CodeDomain"
          new XAttribute("rank", i),
          d.ShouldCodeBeDisplayed ? null : new XAttribute("displayCode", d.ShouldCodeBeDisplayed), // Only add when exceptional
          d.ShouldLabelBeDisplayed ? null : new XAttribute("displayLabel", d.ShouldLabelBeDisplayed) // Only add when exceptional
        );
        // A dimension with no code domain is treated as a roster, so Roster must be set whenever
        // CodeDomain is null.
        if (d.CodeDomain is not null)
        {
          dim.Add(GetCodeDomainType(d.CodeDomain));
        }
        else
        {
          XElement roster = new XElement(NamespaceDataCollection + "Roster",
            new XAttribute("baseCodeValue", d.Roster.FirstValue),
            new XAttribute("codeIterationValue", d.Roster.IterationValue),
            new XAttribute("minimumRequired", d.Roster.MinimumRequired),
            d.Roster.MaximumAllowed is null ? null : new XAttribute("maximumAllowed", d.Roster.MaximumAllowed.Value)
            );
          roster.Add(GetStructuredString(NamespaceReusable + "Label", d.Roster.Label));
          dim.Add(roster);
        }

        rtn.Add(dim);
      }

      // Serialize NoDataByDefinition and one or more response domains
      if (item.ResponseDomains.Count > 1 || item.ResponseDomains.Any(x => x.GridAttachments.Any()))
      {
        var smr = new XElement(NamespaceDataCollection + "StructuredMixedGridResponseDomain");
        foreach (var cell in item.ResponseDomains)
        {
          // A NoDataByDefinition cell has no domain of its own, so each of its attachments becomes
          // a separate NoDataByDefinition element.
          if (cell is NoDataByDefinition)
          {
            foreach (var attachment in cell.GridAttachments)
            {
              var ga = GetGridAttachment(attachment, NamespaceDataCollection + "NoDataByDefinition");
              smr.Add(ga);
            }
          }
          else
          {
            XElement rdInMixed;
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
              rdInMixed = new XElement(NamespaceDataCollection + "GridResponseDomain", GetResponseDomainType(cell, item));
            }
            else
            {
              rdInMixed = new XElement(NamespaceDataCollection + "GridResponseDomainInMixed", GetResponseDomainType(cell, item));
            }
            foreach (var attachment in cell.GridAttachments)
            {
              var ga = GetGridAttachment(attachment, NamespaceDataCollection + "GridAttachment");
              rdInMixed.Add(ga);
            }
            smr.Add(rdInMixed);
          }
        }

        // Under 3.3 the mixed domain is padded with empty NoDataByDefinition elements up to two
        // entries; one domain with attachments gets one pad.
        if (SchemaVersion == DdiSchemaVersion.DDI33 && item.ResponseDomains.Count < 2)
        {
          for (int i = item.ResponseDomains.Count; i < 2; i++)
          {
            XElement rdInMixed = new XElement(NamespaceDataCollection + "NoDataByDefinition");
            smr.Add(rdInMixed);
          }

        }
        rtn.Add(smr);

      }
      else if (item.ResponseDomains.Count == 1)
      {
        rtn.Add(GetResponseDomainType(item.ResponseDomains[0], item));
      }

      foreach (var concept in item.Concepts)
      {
        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptReference", concept, null));
      }

      foreach (var material in item.ExternalAids)
      {
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
          rtn.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
        }
        else if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
          var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
          externalAid.Add(GetReferenceOrInline(material,
            (x) => GetReferenceType(Ddi32Base.NamespaceReusable + "OtherMaterialReference", x),
            (x) => Serialize33(x)
          ));

          rtn.Add(externalAid);
        }
      }

      foreach (var instruction in item.InterviewerInstructionReferences)
      {
        rtn.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", instruction, null));
      }

      // Represented variables go here only for 3.3; under 3.2 they were already stored as an
      // extension of URNs.
      if (SchemaVersion == DdiSchemaVersion.DDI33)
      {
        foreach (var variable in item.RepresentedVariables)
        {
          rtn.Add(GetReferenceOrInline(variable,
            (x) => GetReferenceType(Ddi32Base.NamespaceReusable + "RepresentedVariableReference", x),
            (x) => Serialize(x)
          ));
        }
      }

      return rtn;
    }

    /// <summary>
    /// Writes one attachment as coordinate sets; each SelectDimension always carries rank and
    /// allValues, while blank or whitespace-only specific values and range bounds are omitted.
    /// </summary>
    private XElement GetGridAttachment(QuestionGridAttachment gridAttachment, XName rootElementName)
    {
      var e = new XElement(rootElementName);
      foreach (CellCoordinatesAsDefined cellCoordinate in gridAttachment.CellCoordinatesAsDefined)
      {
        var element = new XElement(Ddi32Base.NamespaceDataCollection + "CellCoordinatesAsDefined");
        foreach (SelectDimension selectDimension in cellCoordinate.SelectDimensions)
        {
          var select = new XElement(NamespaceDataCollection + "SelectDimension");
          select.Add(new XAttribute("rank", selectDimension.Rank));
          select.Add(new XAttribute("allValues", selectDimension.AllValues));
          if (!String.IsNullOrWhiteSpace(selectDimension.SpecificValue))
          {
            select.Add(new XAttribute("specificValue", selectDimension.SpecificValue));
          }

          if (!String.IsNullOrWhiteSpace(selectDimension.RangeMinimum))
          {
            select.Add(new XAttribute("rangeMinimum", selectDimension.RangeMinimum));
          }

          if (!String.IsNullOrWhiteSpace(selectDimension.RangeMaximum))
          {
            select.Add(new XAttribute("rangeMaximum", selectDimension.RangeMaximum));
          }
          element.Add(select);
        }

        e.Add(element);
      }

      return e;
    }

  }
}
