using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer
  {
    /// <summary>
    /// Shared body for the group types; the element names are built from the prefix, so "Question"
    /// gives QuestionGroup, TypeOfQuestionGroup and QuestionGroupName in the given namespace.
    /// </summary>
    protected XElement SerializeGroupBase(IVersionableGroup item, XNamespace xname, string groupNamePrefix)
    {
      XElement rtn = new XElement(xname + groupNamePrefix + "Group", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(item.TypeOfGroup is null ? null : GetCodeValueType(xname + "TypeOf" + groupNamePrefix + "Group", item.TypeOfGroup));
      rtn.Add(
        GetInternationalString(xname + groupNamePrefix + "GroupName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );

      // The cast assumes an item reporting CategoryGroup really is a CategoryGroup; otherwise the
      // cast yields null.
      if (item.ItemType == DdiItemType.CategoryGroup)
      {
        rtn.Add(GetReferenceType(NamespaceLogical + "DefiningCategoryReference", (item as CategoryGroup).DefiningCategory));
      }

      // Universe and concept groups use the grouping reference names from the concept namespace
      // instead of the reusable ones.
      if (item.ItemType == DdiItemType.UniverseGroup || item.ItemType == DdiItemType.ConceptGroup)
      {
        rtn.Add(GetReferenceTypes(NamespaceConcept + "GroupingUniverseReference", item.Universes));
        rtn.Add(GetReferenceType(NamespaceConcept + "GroupingConceptReference", item.Concept));
      }
      else
      {
        rtn.Add(GetReferenceTypes(NamespaceReusable + "UniverseReference", item.Universes));
        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptReference", item.Concept));
      }

      rtn.Add(GetCodeValueTypes(NamespaceReusable + "Subject", item.Subjects, true));
      rtn.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords, true));

      return rtn;
    }

    /// <summary>
    /// Child references follow the base content in this order: items, grids, blocks, then child
    /// groups.
    /// </summary>
    public XElement Serialize(QuestionGroup item)
    {
      string groupNamePrefix = "Question";
      XElement rtn = SerializeGroupBase(item, NamespaceDataCollection, groupNamePrefix);

      
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "ItemReference", item.Items));
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "GridReference", item.QuestionGrids));
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "BlockReference", item.QuestionBlocks));
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "GroupReference", item.ChildGroups));
      
      return rtn;
    }
  }
}
