/*
 * Builds the XML element for a resource package and returns it. It writes the identity elements
 * first, then an optional user attribute holding the code schemes, then custom fields, version
 * description, citation, type, abstract, funding and purpose. After that it adds one group of
 * child elements for each scheme or component collection. Each Add call appends, so the order of
 * the calls is the order of the children in the output, and any new child must go in at its
 * matching position. The output depends on SchemaVersion: other material is written only for
 * DDI32, and quality statement schemes get a different reference name in DDI32 and DDI33.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Xml.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Newtonsoft.Json;

public partial class Ddi32Serializer
{
    public virtual XElement Serialize(ResourcePackage item)
    {
        var element = new XElement(NamespaceGroup + "ResourcePackage", GetIdentityElements(item));
        // The attribute is added only when there is at least one code scheme, so an empty
        // collection leaves no CodeListReferences entry at all.
        if (item.CodeSchemes.Count != 0)
        {
            // Code schemes get no child element of their own here. Their URNs, from the ToUrns
            // extension, are stored as JSON text in a user attribute keyed
            // extension:CodeListReferences, so a reader must parse that key to get them back.
            element.Add(GetUserAttributeType(new UserAttribute()
            {
                Key = "extension:CodeListReferences",
                Value = JsonConvert.SerializeObject(item.CodeSchemes.ToUrns()),
            }));
        }
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(this.GetCitationType(item.DublinCoreMetadata));
        element.Add(GetCodeValueType(NamespaceGroup + "TypeOfResourcePackage", item.TypeOfResourcePackage, false));
        element.Add(GetStructuredString(NamespaceReusable + "Abstract", item.Abstract));
        element.Add(GetFundingInformations(item.FundingInformations));
        element.Add(GetStructuredString(NamespaceReusable + "Purpose", item.Purpose));
        // With DDI33 or any other schema version, OtherMaterials is left out of this element
        // entirely.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            element.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
        }
        // Each collection below goes to GetReferenceOrInline with two delegates. One builds a
        // reference element under the given name, and the other calls the matching Serialize
        // overload on this serializer.
        element.Add(this.GetReferenceOrInline<ConceptualComponent>(item.ConceptualComponents, x => this.GetReferenceType(NamespaceReusable + "ConceptualComponentReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<DataCollection>(item.DataCollections, x => this.GetReferenceType(NamespaceReusable + "DataCollectionReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<LogicalProduct>(item.LogicalProducts, x => this.GetReferenceType(NamespaceReusable + "LogicalProductReference", x), x => this.Serialize(x)));
        // The element name here is PhysicalDataProductReference, not a name taken from the
        // PhysicalProducts property.
        element.Add(this.GetReferenceOrInline<PhysicalProduct>(item.PhysicalProducts, x => this.GetReferenceType(NamespaceReusable + "PhysicalDataProductReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<PhysicalInstance>(item.PhysicalInstances, x => this.GetReferenceType(NamespaceReusable + "PhysicalInstanceReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<Archive>(item.Archives, x => this.GetReferenceType(NamespaceReusable + "ArchiveReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<OrganizationScheme>(item.OrganizationSchemes, x => this.GetReferenceType(NamespaceReusable + "OrganizationSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<ConceptScheme>(item.ConceptSchemes, x => this.GetReferenceType(NamespaceReusable + "ConceptSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<UniverseScheme>(item.UniverseSchemes, x => this.GetReferenceType(NamespaceReusable + "UniverseSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<ConceptualVariableScheme>(item.ConceptualVariableSchemes, x => this.GetReferenceType(NamespaceReusable + "ConceptualVariableSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<RepresentedVariableScheme>(item.RepresentedVariableSchemes, x => this.GetReferenceType(NamespaceReusable + "RepresentedVariableSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<GeographicLocationScheme>(item.GeographicLocationSchemes, x => this.GetReferenceType(NamespaceReusable + "GeographicLocationSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<InterviewerInstructionScheme>(item.InterviewerInstructionSchemes, x => this.GetReferenceType(NamespaceReusable + "InterviewerInstructionSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<ControlConstructScheme>(item.ControlConstructSchemes, x => this.GetReferenceType(NamespaceReusable + "ControlConstructSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<QuestionScheme>(item.QuestionSchemes, x => this.GetReferenceType(NamespaceReusable + "QuestionSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<CategoryScheme>(item.CategorySchemes, x => this.GetReferenceType(NamespaceReusable + "CategorySchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<CodeListScheme>(item.CodeListSchemes, x => this.GetReferenceType(NamespaceReusable + "CodeListSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<NCubeScheme>(item.NCubeSchemes, x => this.GetReferenceType(NamespaceReusable + "NCubeSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<VariableScheme>(item.VariableSchemes, x => this.GetReferenceType(NamespaceReusable + "VariableSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<PhysicalStructureScheme>(item.PhysicalStructureSchemes, x => this.GetReferenceType(NamespaceReusable + "PhysicalStructureSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<RecordLayoutScheme>(item.RecordLayoutSchemes, x => this.GetReferenceType(NamespaceReusable + "RecordLayoutSchemeReference", x), x => this.Serialize(x)));
        // QualityStatementSchemes is written as QualityStatementSchemeReference under DDI32 and as
        // QualitySchemeReference under DDI33. For any other schema version the collection is not
        // written at all.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            element.Add(this.GetReferenceOrInline<QualityStatementScheme>(item.QualityStatementSchemes, x => this.GetReferenceType(NamespaceReusable + "QualityStatementSchemeReference", x), x => this.Serialize(x)));
        }
        else if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(this.GetReferenceOrInline<QualityStatementScheme>(item.QualityStatementSchemes, x => this.GetReferenceType(NamespaceReusable + "QualitySchemeReference", x), x => this.Serialize(x)));
        }
        element.Add(this.GetReferenceOrInline<InstrumentScheme>(item.InstrumentSchemes, x => this.GetReferenceType(NamespaceReusable + "InstrumentSchemeReference", x), x => this.Serialize(x)));
        // The processing event and processing instruction scheme references use
        // NamespaceDataCollection, unlike the other references, which use NamespaceReusable.
        element.Add(this.GetReferenceOrInline<ProcessingEventScheme>(item.ProcessingEventSchemes, x => this.GetReferenceType(NamespaceDataCollection + "ProcessingEventSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<ProcessingInstructionScheme>(item.ProcessingInstructionSchemes, x => this.GetReferenceType(NamespaceDataCollection + "ProcessingInstructionSchemeReference", x), x => this.Serialize(x)));
        element.Add(this.GetReferenceOrInline<ManagedRepresentationScheme>(item.ManagedRepresentationSchemes, x => this.GetReferenceType(NamespaceReusable + "ManagedRepresentationSchemeReference", x), x => this.Serialize(x)));

        return element;
    }
}
