/*
 * Reads a question group element into a cached QuestionGroup. The lookup by identifier registers
 * an unpopulated instance, and the XElement overload fills it once. PopulateGroupBase supplies the
 * shared group fields, and each child element may add a question, grid, block or nested group,
 * either by reference or inline.
 */
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    private QuestionGroup? GetQuestionGroup(IdentifierTriple? triple)
    {
        if (triple == null) return null;

        if (ItemCache.TryGetItem<QuestionGroup>(triple, out var item))
        {
            return item;
        }

        item = new QuestionGroup { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;

        return item;
    }

    public QuestionGroup GetQuestionGroup(XElement element)
    {
        var triple = GetVersionInfo(element)!;
        var item = GetQuestionGroup(triple)!;

        if (item.IsPopulated)
        {
            return item;
        }

        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    internal void Populate(XElement element, QuestionGroup item)
    {
        PopulateGroupBase(element, item, NamespaceDataCollection, "Question");

        // Every child element is offered to all four calls, and each call is given the reference
        // name and the inline name for its own collection.
        foreach (var child in element.Elements())
        {
            AddReferenceOrInline(item.Items, child,
                NamespaceDataCollection + "QuestionItemReference", (id) => GetQuestion(id),
                NamespaceDataCollection + "QuestionItem", (x) => GetQuestion(x));

            AddReferenceOrInline(item.QuestionGrids, child,
                NamespaceDataCollection + "QuestionGridReference", (id) => GetQuestionGrid(id),
                NamespaceDataCollection + "QuestionGrid", (x) => GetQuestionGrid(x));

            AddReferenceOrInline(item.QuestionBlocks, child,
                NamespaceDataCollection + "QuestionBlockReference", (id) => GetQuestionBlock(id),
                NamespaceDataCollection + "QuestionBlock", (x) => GetQuestionBlock(x));

            // Nested groups resolve through the same cache, so a reference to itself or to an
            // ancestor returns the existing instance instead of reading it again.
            AddReferenceOrInline(item.ChildGroups, child,
                NamespaceDataCollection + "QuestionGroupReference", (id) => GetQuestionGroup(id),
                NamespaceDataCollection + "QuestionGroup", (x) => GetQuestionGroup(x));
        }

        // The flag is set only after all children are read.
        item.IsPopulated = true;
    }
}
