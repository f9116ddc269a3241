using System;
using System.Globalization;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer
  {
    public XElement Serialize(RecordLayout item)
    {
      XElement rtn = new XElement(NamespacePhysicalDataProduct + "RecordLayout", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      // The header-row flag is always written, false included.
      rtn.Add(new XAttribute("namesOnFirstRow", item.IsFirstRowHeader));

      XElement physicalStructureReference = null;
      if (item.PhysicalStructure is not null)
      {
        physicalStructureReference = GetReferenceType(NamespacePhysicalDataProduct + "PhysicalStructureLinkReference", item.PhysicalStructure);
      }
      else
      {
        // This is not a required reference, but in order to make the XML conform to the schema, we
        //   must emit something for this reference (see a similar pattern in SerializeGrid)
        physicalStructureReference = GetCustomReferenceType(NamespacePhysicalDataProduct + "PhysicalStructureLinkReference", "unknown.unknown", Guid.Empty, 0, "PhysicalStructure", false);
      }

      // The schema requires that PhysicalRecordSegmentUsedReference be present in the
      // PhysicalStructureLinkReference; see similar pattern in SerializeGrid
      physicalStructureReference.Add(new XElement(NamespacePhysicalDataProduct + "PhysicalRecordSegmentUsed", Guid.Empty.ToString()));

      rtn.Add(physicalStructureReference);

      rtn.Add(GetCodeValueType(NamespaceReusable + "CharacterSet", item.CharacterSet));
      // ArrayBase is always written, including zero.
      rtn.Add(new XElement(NamespaceReusable + "ArrayBase", item.ArrayBase));

      // Each data item becomes a DataItem with its variable reference and, when any detail is
      // present, a PhysicalLocation.
      foreach (var dataItem in item.DataItems)
      {
        var variableRef = new XElement(NamespacePhysicalDataProduct + "DataItem");

        variableRef.Add(GetReferenceType(NamespaceReusable + "VariableReference", dataItem.Variable));

        var physicalLocation = new XElement(NamespacePhysicalDataProduct + "PhysicalLocation",
          GetCodeValueType(NamespacePhysicalDataProduct + "StorageFormat", dataItem.StorageFormat),
          !dataItem.Delimiter.HasValue || dataItem.Delimiter.Value == DelimiterType.None ? null : new XElement(NamespacePhysicalDataProduct + "Delimiter", dataItem.Delimiter.Value.ToString().ToLowerInvariant()),
          dataItem.StartPosition.HasValue ? new XElement(NamespacePhysicalDataProduct + "StartPosition", dataItem.StartPosition.Value) : null,
          dataItem.ArrayPosition.HasValue ? new XElement(NamespacePhysicalDataProduct + "ArrayPosition", dataItem.ArrayPosition.Value) : null,
          dataItem.EndPosition.HasValue ? new XElement(NamespacePhysicalDataProduct + "EndPosition", dataItem.EndPosition.Value) : null,
          dataItem.Width.HasValue ? new XElement(NamespacePhysicalDataProduct + "Width", dataItem.Width.Value) : null,
          dataItem.DecimalPositions.HasValue ? new XElement(NamespacePhysicalDataProduct + "DecimalPositions", dataItem.DecimalPositions.Value) : null,
          dataItem.DecimalSeparator == '\0' ? null : new XElement(NamespacePhysicalDataProduct + "DecimalSeparator", dataItem.DecimalSeparator),
          dataItem.DigitGroupSeparator == '\0' ? null : new XElement(NamespacePhysicalDataProduct + "DigitGroupSeparator", dataItem.DigitGroupSeparator)
        );


        if (dataItem.CultureOfData is not null)
        {
          physicalLocation.Add(new XElement(NamespacePhysicalDataProduct + "LanguageOfData", dataItem.CultureOfData.TwoLetterISOLanguageName));
          // A neutral culture has no region, so only a specific culture also gives a LocaleOfData
          // region code.
          if (!dataItem.CultureOfData.IsNeutralCulture)
          {
            RegionInfo region = new RegionInfo(dataItem.CultureOfData.LCID);
            physicalLocation.Add(new XElement(NamespacePhysicalDataProduct + "LocaleOfData", region.TwoLetterISORegionName));
          }
        }

        // An empty PhysicalLocation is dropped rather than written with no children.
        if (physicalLocation.HasElements)
        {
          variableRef.Add(physicalLocation);
        }
        rtn.Add(variableRef);
      }

      return rtn;
    }

    public XElement Serialize(RecordLayoutScheme item)
    {
      XElement rtn = new XElement(NamespacePhysicalDataProduct + "RecordLayoutScheme", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(
        GetInternationalString(NamespacePhysicalDataProduct + "RecordLayoutSchemeName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );

      rtn.Add(GetReferenceOrInline(item.RecordLayouts,
        (x) => GetReferenceType(NamespaceReusable + "RecordLayoutReference", x),
        (x) => Serialize(x)
      ));

      return rtn;
    }
  }
}
