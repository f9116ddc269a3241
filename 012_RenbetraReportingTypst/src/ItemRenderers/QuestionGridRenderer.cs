/*
 * Writes a question grid: header, descriptive and version details, question text and instructions.
 * One titled section follows for each roster or code-list part of each dimension, then a responses
 * section and the question intent. FlushPending is called last.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class QuestionGridRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        QuestionGrid grid = (QuestionGrid)item;
        writer.ItemHeader(grid);
        await writer.DescriptiveInformationAsync(grid).ConfigureAwait(false);
        await writer.VersionableInformationAsync(grid).ConfigureAwait(false);
        writer.BodyText(grid.QuestionText);
        writer.KeyValue(ReportingStrings.Instructions, grid.InterviewerInstructions);
        // A dimension can carry both a roster and a code domain, and each gets its own titled
        // section. A dimension with neither writes nothing.
        foreach (var dimension in grid.Dimensions)
        {
            if (dimension.Roster != null)
            {
                writer.SectionTitle(ReportingStrings.RosterDimension);
                writer.KeyValue(ReportingStrings.Label, dimension.Roster.Label);
                // Roster bounds and values are passed to KeyValue as they stand, with no check
                // between minimum and maximum.
                writer.KeyValue(ReportingStrings.MinimumRequired, dimension.Roster.MinimumRequired);
                writer.KeyValue(ReportingStrings.MaximumAllowed, dimension.Roster.MaximumAllowed);
                writer.KeyValue(ReportingStrings.FirstValue, dimension.Roster.FirstValue);
                writer.KeyValue(ReportingStrings.IterationValue, dimension.Roster.IterationValue);
            }
            if (dimension.CodeDomain != null)
            {
                writer.SectionTitle(ReportingStrings.CodeListDimension);
                writer.CodeDomainDetails(dimension.CodeDomain);
            }
        }
        // The Responses title is written only when at least one response domain exists, so an
        // empty grid shows no orphan heading.
        if (grid.ResponseDomains.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.Responses);
            foreach (ResponseDomain domain in grid.ResponseDomains)
            {
                writer.ResponseDomain(domain);
            }
        }
        writer.KeyValue(ReportingStrings.QuestionIntent, grid.QuestionIntent);
        writer.FlushPending();
    }
}
