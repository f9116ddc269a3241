/*
 * Reads processing instruction groups and schemes from DDI XML into model objects. Each scheme
 * goes through two getters. The identifier overload returns the ItemCache entry for that triple,
 * or caches a new unpopulated one. The element overload fills that object only while IsPopulated
 * is false. Because a reference creates the cached placeholder first, a later read of the element
 * fills the very object the reference already holds.
 */
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    #region Processing instruction groups

    /// <summary>
    /// Fills a group from its element. PopulateGroupBase reads the shared group fields. Then each
    /// child element is passed to all three AddReference calls, each with its own reference element
    /// name and its own lookup by id.
    /// </summary>
    internal void Populate(XElement element, ProcessingInstructionGroup item)
    {
        PopulateGroupBase(element, item, NamespaceDataCollection, "ProcessingInstruction");

        foreach (var child in element.Elements())
        {
            AddReference<GeneralInstructionCoding>(item.Items, child,
                NamespaceDataCollection + "GeneralInstructionReference", id => GetGeneralInstructionCoding(id));

            AddReference<GenerationInstructionCoding>(item.GenerationInstructions, child,
                NamespaceDataCollection + "GenerationInstructionReference", id => GetGenerationInstructionCoding(id));

            AddReference<ProcessingInstructionGroup>(item.ChildGroups, child,
                NamespaceDataCollection + "ProcessingInstructionGroupReference", id => GetProcessingInstructionGroup(id));
        }

        item.IsPopulated = true;
    }

    #endregion

    #region Processing instruction schemes

    protected ProcessingInstructionScheme GetProcessingInstructionScheme(IdentifierTriple triple)
    {
        // A null triple yields null rather than a placeholder.
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<ProcessingInstructionScheme>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        // An unseen identifier gets an empty placeholder. It is cached before it is returned, so
        // every later reference with the same triple shares this object.
        var item = new ProcessingInstructionScheme { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public ProcessingInstructionScheme GetProcessingInstructionScheme(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetProcessingInstructionScheme(tripleId);
        if (item.IsPopulated) { return item; }
        // Property events stay suspended while Populate fills the fields and are resumed only
        // after it returns.
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal void Populate(XElement element, ProcessingInstructionScheme item)
    {
        AddVersionInfo(element, item);

        foreach (var userAttribute in GetItemUserAttributes(element, item))
        {
            item.UserAttributes.Add(userAttribute);
        }

        PopulateInternationalString(element, NamespaceDataCollection + "ProcessingInstructionSchemeName", item.ItemName);
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

        var elements = element.Elements();
        // A child may be a reference, resolved by id through the cache getter, or an inline
        // element parsed through the element overload. Every child is offered to all three kinds.
        foreach (var child in elements)
        {
            AddReferenceOrInline<GeneralInstructionCoding>(item.GeneralInstructions, child,
                NamespaceDataCollection + "GeneralInstructionReference", id => GetGeneralInstructionCoding(id),
                NamespaceDataCollection + "GeneralInstruction", x => GetGeneralInstructionCoding(x));

            AddReferenceOrInline<GenerationInstructionCoding>(item.GenerationInstructions, child,
                NamespaceDataCollection + "GenerationInstructionReference", id => GetGenerationInstructionCoding(id),
                NamespaceDataCollection + "GenerationInstruction", x => GetGenerationInstructionCoding(x));

            AddReferenceOrInline<ProcessingInstructionGroup>(item.ProcessingInstructionGroups, child,
                NamespaceDataCollection + "ProcessingInstructionGroupReference", id => GetProcessingInstructionGroup(id),
                NamespaceDataCollection + "ProcessingInstructionGroup", x => GetProcessingInstructionGroup(x));
        }

        item.IsPopulated = true;
    }

    #endregion
}
