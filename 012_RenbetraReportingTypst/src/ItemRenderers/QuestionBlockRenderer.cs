/*
 * Writes a question block: a name-only header, version details and interviewer instructions. Each
 * member follows in order, then the concepts as references and finally the question intent.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class QuestionBlockRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        QuestionBlock block = (QuestionBlock)item;
        writer.ItemHeader(block, DisplayLabelType.NameOnly);
        await writer.VersionableInformationAsync(block).ConfigureAwait(false);
        writer.KeyValue(ReportingStrings.Instructions, block.InterviewerInstructions);
        // Within each member, the stimulus title comes before the question, and the question
        // before the grid. A member may carry any combination of these, and parts that are null
        // are skipped.
        foreach (QuestionBlockMember member in block.Items)
        {
            if (member.StimulusMaterial != null)
            {
                writer.SectionTitle(member.StimulusMaterial.DisplayLabel);
            }
            if (member.Question != null)
            {
                await writer.ChildItemAsync(member.Question).ConfigureAwait(false);
            }
            if (member.QuestionGrid != null)
            {
                await writer.ChildItemAsync(member.QuestionGrid).ConfigureAwait(false);
            }
        }
        // Concepts are written as references after all members, not beside the questions they
        // might relate to.
        foreach (Concept concept in block.Concepts)
        {
            writer.ReferenceItem(concept);
        }
        writer.KeyValue(ReportingStrings.QuestionIntent, block.QuestionIntent);
        writer.FlushPending();
    }
}
