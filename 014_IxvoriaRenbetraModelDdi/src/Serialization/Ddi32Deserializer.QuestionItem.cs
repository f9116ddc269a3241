/*
 * Reads a question block element into a cached QuestionBlock, using the same cache placeholder and
 * single fill as the other readers. Populate first consumes the extension attributes that carry
 * JSON. It then reads timing, parameters and text fields, and builds one member per stimulus
 * material, question reference or grid reference child, in document order. It finishes with the
 * sequence order, concepts and external aids.
 */
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    private QuestionBlock? GetQuestionBlock(IdentifierTriple? triple)
    {
        if (triple == null) return null;

        if (ItemCache.TryGetItem<QuestionBlock>(triple, out var item))
        {
            return item;
        }

        // The block is registered before it is filled, so references to it met while reading other
        // elements resolve to this same instance.
        item = new QuestionBlock { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;

        return item;
    }

    public QuestionBlock GetQuestionBlock(XElement element)
    {
        var triple = GetVersionInfo(element)!;
        var item = GetQuestionBlock(triple)!;

        if (item.IsPopulated)
        {
            return item;
        }

        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    internal void Populate(XElement element, QuestionBlock item)
    {
        AddVersionInfo(element, item);

        var userAttributes = GetItemUserAttributes(element, item);

        // Some UserAttributes represent serialized objects. If they exist, populate the object and then remove the attribute.

        foreach (var ua in userAttributes
            .Where(x => x.Key.Value == "extension:QuestionInstruction")
            .ToList())
        {
            // ToList copied the matches first, so removing each consumed entry from userAttributes
            // does not disturb the loop.
            item.InterviewerInstructions.FromJson(ua.Value!.Value!);
            userAttributes.Remove(ua);
        }
        var label = userAttributes.Where(x => x.Key.Value == "extension:Label").FirstOrDefault();
        if (label != null)
        {
            item.Label.FromJson(label.Value!.Value!);
            userAttributes.Remove(label);
        }

        var description = userAttributes.Where(x => x.Key.Value == "extension:Description").FirstOrDefault();
        if (description != null)
        {
            item.Description.FromJson(description.Value!.Value!);
            userAttributes.Remove(description);
        }

        // Whatever was not consumed as an extension entry is kept as a user attribute.
        foreach (var ua in userAttributes)
        {
            item.UserAttributes.Add(ua);
        }

        var estimatedSecondsResponseTime = GetDoubleSafe(element.Attribute("estimatedSecondsResponseTime"));
        if (estimatedSecondsResponseTime != null)
        {
            // A value of 45 gives a 45-second EstimatedTime.
            item.EstimatedTime = TimeSpan.FromSeconds((double)estimatedSecondsResponseTime);
        }

        item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
        item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
        item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

        // QuestionBlockName
        PopulateInternationalString(element, NamespaceDataCollection + "QuestionBlockName", item.ItemName);

        // Label
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);

        // Description
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

        // QuestionIntent
        PopulateStructuredString(element, NamespaceDataCollection + "QuestionBlockIntent", item.QuestionIntent);

        // ResponseCardinality
        var RCelement = element.Elements(NamespaceReusable + "ResponseCardinality");
        // RCelement is a sequence, so Attributes gathers from every ResponseCardinality child and
        // FirstOrDefault takes the first match. A missing attribute gives null.
        int? minimumResponses = (int?)RCelement.Attributes("minimumResponses").FirstOrDefault();
        int? maximumResponses = (int?)RCelement.Attributes("maximumResponses").FirstOrDefault();

        // Various Question[Block|Grid|Group|Item] elements
        foreach (var el in element.Elements())
        {
            // A fresh member is created for each child, but only the three recognised kinds reach
            // item.Items. Every other child is skipped by the continue.
            QuestionBlockMember member = new QuestionBlockMember();

            if (el.Name == NamespaceDataCollection + "StimulusMaterial")
            {
                // Add OtherMaterial item to QuestionGridBlock
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    // Under a schema version other than DDI32 or DDI33, the member is still added,
                    // with no stimulus material set.
                    member.StimulusMaterial = GetOtherMaterial32(el);
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    member.StimulusMaterial = GetOtherMaterialsFromWrapper(el);
                }
            }
            else if (el.Name == NamespaceDataCollection + "QuestionItemReference")
            {
                member.Question = GetQuestion(GetReference(el));
            }
            else if(el.Name == NamespaceDataCollection + "QuestionGridReference")
            {
                // If the reference yields no identifier, GetQuestionGrid returns null and the
                // member is added without a grid.
                member.QuestionGrid = GetQuestionGrid(GetReference(el));
            }
            else
            {
                continue;
            }

            item.Items.Add(member);
        }

        var seq = element.Element(NamespaceDataCollection + "QuestionSequence");
        if (seq != null)
        {
            // The explicit string conversion gives null when ItemSequenceType is absent, so no
            // branch matches. Matching is exact and case sensitive, and an unknown value leaves
            // QuestionOrder unchanged.
            var executionOrder = (string)seq.Element(NamespaceDataCollection + "ItemSequenceType")!;
            if (executionOrder == "InOrderOfAppearance")
            {
                item.QuestionOrder = SequenceExecutionOrder.InOrderOfAppearance;
            }
            else if (executionOrder == "Random")
            {
                item.QuestionOrder = SequenceExecutionOrder.Random;
            }
            else if (executionOrder == "Rotate")
            {
                item.QuestionOrder = SequenceExecutionOrder.Rotate;
            }
            else if (executionOrder == "Other")
            {
                item.QuestionOrder = SequenceExecutionOrder.Other;
            }
        }

        // Concepts
        foreach (var triple in GetReferences(element.Elements(NamespaceReusable + "ConceptReference")))
        {
            // Unlike the concept loop in the grid reader, a null lookup result is filtered out
            // here.
            var concept = GetConcept(triple);
            if (concept != null)
            {
                item.Concepts.Add(concept);
            }
        }

        // External aids
        foreach (var child in element.Elements(NamespaceDataCollection + "ExternalAid"))
        {
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                // Aids are read with the reader for the active schema version, and other versions
                // add none.
                item.ExternalAids.Add(GetOtherMaterial32(child));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.ExternalAids.Add(GetOtherMaterialsFromWrapper(child));
            }
        }

        item.IsPopulated = true;
    }
}
