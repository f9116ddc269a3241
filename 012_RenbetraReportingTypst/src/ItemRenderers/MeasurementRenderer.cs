/*
 * Writes a measurement in a fixed order. It starts with the header and the descriptive and version
 * details. Then come the type, instructions, an optional extra instruction as a child item, and
 * each response domain inline. External aids, intent and a summary list of the represented
 * variables follow, and FlushPending is called last.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class MeasurementRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        Measurement measurement = (Measurement)item;
        writer.ItemHeader(measurement);
        await writer.DescriptiveInformationAsync(measurement).ConfigureAwait(false);
        await writer.VersionableInformationAsync(measurement).ConfigureAwait(false);
        writer.KeyValue(ReportingStrings.Type, measurement.TypeOfMeasurement);
        writer.KeyValue(ReportingStrings.Instructions, measurement.InterviewerInstructions);
        // The null check keeps ChildItemAsync from being called when there is no extra
        // instruction; in that case nothing is written.
        if (measurement.OtherInterviewerInstruction != null)
        {
            await writer.ChildItemAsync(measurement.OtherInterviewerInstruction).ConfigureAwait(false);
        }
        // ResponseDomains is enumerated without a null check, so the model must supply a non-null
        // collection. Domains appear in collection order.
        foreach (ResponseDomain domain in measurement.ResponseDomains)
        {
            writer.ResponseDomain(domain);
        }
        await writer.OtherMaterialsAsync(measurement.ExternalAids, ReportingStrings.ExternalAids).ConfigureAwait(false);
        writer.KeyValue(ReportingStrings.Intent, measurement.MeasureIntent);
        writer.ItemSummaryList(measurement.RepresentedVariables);
        writer.FlushPending();
    }
}
