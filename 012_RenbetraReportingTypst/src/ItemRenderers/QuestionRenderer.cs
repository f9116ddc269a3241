/*
 * Renders a Question item as a report section. The shared header, descriptive and version
 * information come first, followed by the question text and interviewer instructions, each
 * response domain, external aids, linked concepts and finally the question intent, in that fixed
 * order.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System.Threading.Tasks;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class QuestionRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        // The cast throws InvalidCastException if the caller passes anything other than a
        // Question.
        var question = (Question)item;

        writer.ItemHeader(question);
        await writer.DescriptiveInformationAsync(question).ConfigureAwait(false);
        await writer.VersionableInformationAsync(question).ConfigureAwait(false);

        writer.KeyValue(ReportingStrings.Question, question.QuestionText);
        writer.KeyValue(ReportingStrings.Instructions, question.InterviewerInstructions);

        foreach (var responseDomain in question.ResponseDomains)
        {
            writer.ResponseDomain(responseDomain);
        }

        await writer.OtherMaterialsAsync(question.ExternalAids, ReportingStrings.ExternalAids).ConfigureAwait(false);
        foreach (var concept in question.Concepts)
        {
            writer.ReferenceItem(concept);
        }

        writer.KeyValue(ReportingStrings.QuestionIntent, question.QuestionIntent);

        // Pushes out any content the writer is still holding, which closes this item's output.
        writer.FlushPending();
    }
}
