/*
 * Reads a question scheme element into a cached QuestionScheme, registering an unpopulated
 * placeholder per identifier and filling it once through the XElement overload. Populate copies
 * every user attribute as is and reads the name, label and description. It then passes each child
 * to four reference-or-inline readers that collect questions, grids, blocks and groups.
 */
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    protected QuestionScheme? GetQuestionScheme(IdentifierTriple? triple)
    {
        if (triple == null) return null;

        if (ItemCache.TryGetItem<QuestionScheme>(triple, out var item))
        {
            return item;
        }

        item = new() { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;

        return item;
    }

    public QuestionScheme GetQuestionScheme(XElement element)
    {
        var triple = GetVersionInfo(element)!;
        var item = GetQuestionScheme(triple)!;

        // A scheme that is already filled is returned as is, and a second element with the same
        // identifier is not read.
        if (item.IsPopulated)
        {
            return item;
        }

        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    internal void Populate(XElement element, QuestionScheme item)
    {
        AddVersionInfo(element, item);

        // UserAttributes
        var attributes = GetItemUserAttributes(element, item);
        // No extension entries are unpacked for schemes, so every user attribute is copied
        // unchanged.
        foreach (var attribute in attributes)
        {
            item.UserAttributes.Add(attribute);
        }

        // QuestionSchemeName
        PopulateInternationalString(element, NamespaceDataCollection + "QuestionSchemeName", item.ItemName);

        // Label
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);

        // Description
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

        foreach (var child in element.Elements())
        {
            // Inline questions are read and cached through their own XElement readers. References
            // only fetch or create placeholders, which are filled if their definitions are read.
            AddReferenceOrInline(item.Questions, child,
                NamespaceDataCollection + "QuestionItemReference", (id) => GetQuestion(id),
                NamespaceDataCollection + "QuestionItem", (x) => GetQuestion(x));

            AddReferenceOrInline(item.QuestionGrids, child,
                NamespaceDataCollection + "QuestionGridReference", (id) => GetQuestionGrid(id),
                NamespaceDataCollection + "QuestionGrid", (x) => GetQuestionGrid(x));

            AddReferenceOrInline(item.QuestionBlocks, child,
                NamespaceDataCollection + "QuestionBlockReference", (id) => GetQuestionBlock(id),
                NamespaceDataCollection + "QuestionBlock", (x) => GetQuestionBlock(x));

            AddReferenceOrInline(item.QuestionGroups, child,
                NamespaceDataCollection + "QuestionGroupReference", (id) => GetQuestionGroup(id),
                NamespaceDataCollection + "QuestionGroup", (x) => GetQuestionGroup(x));
        }

        // The flag is set only after every child has been offered to the readers.
        item.IsPopulated = true;
    }
}
