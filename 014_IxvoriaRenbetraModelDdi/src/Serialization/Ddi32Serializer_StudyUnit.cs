/*
 * Builds a DDI StudyUnit element from a study unit. It writes identity elements, then several
 * optional extension user attributes, then custom fields and the version description, and finally
 * hands the element to SerializeCommon. Because SerializeCommon runs last, whatever it appends
 * comes after the extension attributes. GeneralDataFormat and TypeOfItem are written only when
 * SchemaVersion is DDI32.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Newtonsoft.Json;

public partial class Ddi32Serializer
{
    public XElement Serialize(StudyUnit item)
    {
        var element = new XElement(NamespaceStudyUnit + "StudyUnit", this.GetIdentityElements(item));

        // The attribute is added only when the collection has entries, so an empty list writes
        // nothing.
        if (item.PhysicalInstanceTypes.Count > 0)
        {
            element.Add(GetUserAttributeType(new UserAttribute()
            {
                Key = "extension:PhysicalInstanceTypes",
                Value = JsonConvert.SerializeObject(item.PhysicalInstanceTypes, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    Converters = { new IdentifierConverter()}
                })
            }));
        }

        // Both classification attributes are written only when their value is not null.
        if (item.InformationClassificationType is not null)
        {
            element.Add(GetUserAttributeType(new UserAttribute()
            {
                Key = "extension:InformationClassificationType",
                Value = item.InformationClassificationType,
            }));
        }

        if (item.LevelOfInformationClassification is not null)
        {
            element.Add(GetUserAttributeType(new UserAttribute()
            {
                Key = "extension:LevelOfInformationClassification",
                Value = item.LevelOfInformationClassification,
            }));
        }

        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // Each format gets its own user attribute, so the key extension:GeneralDataFormat may
            // appear several times. An empty list writes none.
            foreach (var gdf in item.GeneralDataFormat)
            {
                element.Add(GetUserAttributeType(new UserAttribute()
                {
                    Key = "extension:GeneralDataFormat",
                    Value = gdf,
                })); 
            }

            if (item.TypeOfItem is not null)
            {
                element.Add(GetUserAttributeType(new UserAttribute()
                {
                    Key = "extension:TypeOfItem",
                    Value = item.TypeOfItem,
                }));
            }
        }
        
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        // SerializeCommon receives the element after the extension attributes and version
        // description have been added.
        SerializeCommon(item, element);

        return element;
    }
}
