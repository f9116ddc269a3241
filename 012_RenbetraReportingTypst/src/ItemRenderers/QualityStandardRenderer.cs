/*
 * Writes a quality standard: header, version details, a citation from its other material, and its
 * concept scheme as a child item. Each compliance definition follows with its concept, the first
 * response domain of a linked question when one can be resolved, and its requirements text.
 * Questions are resolved only from the context's related items.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Rendering;
using System.Linq;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class QualityStandardRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        QualityStandard standard = (QualityStandard)item;
        writer.ItemHeader(standard);
        await writer.VersionableInformationAsync(standard).ConfigureAwait(false);
        // The citation is written only when other material is attached.
        if (standard.OtherMaterial != null)
        {
            writer.Citation(standard.OtherMaterial.DublinCoreMetadata);
        }
        if (standard.ConceptScheme != null)
        {
            await writer.ChildItemAsync(standard.ConceptScheme).ConfigureAwait(false);
        }
        foreach (ComplianceDefinition cd in standard.Definitions)
        {
            if (cd.ComplianceConcept != null)
            {
                await writer.ChildItemAsync(cd.ComplianceConcept).ConfigureAwait(false);
                // Only the first custom field that is an item reference targeting a question item
                // is used; any later ones are ignored.
                CustomField? questionField = cd.ComplianceConcept.CustomFields.FirstOrDefault(x => x.ValueType == CustomFieldType.Item && x.RelationshipTargetType == DdiItemType.QuestionItem);
                if (questionField?.RelatedItemIdValue != null)
                {
                    // The question is matched by composite id within Context.RelatedItems. If that
                    // list is null, lacks the item, or holds a non-Question, the result is null
                    // and no domain is written.
                    Question? question = writer.Context.RelatedItems?.FirstOrDefault(x => x?.CompositeId == questionField.RelatedItemIdValue.CompositeId) as Question;
                    // Only the question's first response domain is shown.
                    ResponseDomain? domain = question?.ResponseDomains.FirstOrDefault();
                    if (domain != null)
                    {
                        writer.ResponseDomain(domain);
                    }
                }
            }
            // Requirements are written for every definition, including those without a compliance
            // concept.
            writer.BodyText(cd.ComplianceRequirements);
        }
        writer.FlushPending();
    }
}
