/*
 * Writes a data collection: header and descriptive blocks, an optional methodology section,
 * collection and processing events, and coverage. It then writes every instrument and instrument
 * scheme as nested items. Two private helpers format a single collection event or processing
 * event, and a third writes an operation block only when it has something to show. Version
 * information is written for the methodology holder, not for the data collection itself.
 */
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="DataCollection"/> as Typst markup.
/// </summary>
public class DataCollectionRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        DataCollection dataCollection = (DataCollection)item;
        writer.ItemHeader(dataCollection, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(dataCollection).ConfigureAwait(false);

        DataCollectionMethodology? methodologyHolder = dataCollection.Methodology;
        // The methodology section is skipped when the holder is missing or reports IsEmpty, so no
        // bare Methodology heading appears.
        if (methodologyHolder is not null && !methodologyHolder.IsEmpty)
        {
            writer.SectionTitle(ReportingStrings.Methodology);
            writer.KeyValue(ReportingStrings.Name, methodologyHolder.ItemName);
            writer.KeyValue(ReportingStrings.Label, methodologyHolder.Label);
            writer.BodyText(methodologyHolder.Description);
            await writer.VersionableInformationAsync(methodologyHolder).ConfigureAwait(false);

            // General methodology items print as plain paragraphs, while the other lists print one
            // labelled row per entry, so two sampling procedures give two Sampling Procedure rows.
            foreach (MethodologyItem methodologyItem in methodologyHolder.Methodology)
                writer.BodyText(methodologyItem.Description);
            foreach (MethodologyItem methodologyItem in methodologyHolder.TimeMethod)
                writer.KeyValue(ReportingStrings.TimeMethod, methodologyItem.Description);
            foreach (MethodologyItem methodologyItem in methodologyHolder.SamplingProcedure)
                writer.KeyValue(ReportingStrings.SamplingProcedure, methodologyItem.Description);
            foreach (MethodologyItem methodologyItem in methodologyHolder.DeviationFromSampleDesign)
                writer.KeyValue(ReportingStrings.DeviationFromSampleDesign, methodologyItem.Description);
            foreach (WeightingMethodology weightingMethodology in methodologyHolder.WeightingMethodologies)
                writer.KeyValue(ReportingStrings.Weighting, weightingMethodology.Description);
        }

        // Event sections get their heading only when their list is non-empty; each event is then
        // written by its helper with no further wrapper.
        if (dataCollection.CollectionEvents.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.CollectionEvents);
            foreach (CollectionEvent collectionEvent in dataCollection.CollectionEvents)
                AddCollectionEvent(collectionEvent, writer);
        }

        if (dataCollection.ProcessingEvents.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.ProcessingEvents);
            foreach (ProcessingEvent processingEvent in dataCollection.ProcessingEvents)
                AddProcessingEvent(processingEvent, writer);
        }

        writer.Coverage(dataCollection.Coverage);

        foreach (Instrument instrument in dataCollection.Instruments)
            await writer.NestedItemAsync(instrument).ConfigureAwait(false);
        foreach (InstrumentScheme scheme in dataCollection.InstrumentSchemes)
            await writer.NestedItemAsync(scheme).ConfigureAwait(false);

        writer.FlushPending();
    }

    /// <summary>
    /// Writes one collection event. Its date, when set, becomes a heading of its own. Name, label
    /// and description follow as paragraphs, then one labelled row per collector organization,
    /// mode, situation and loss-reduction action.
    /// </summary>
    private void AddCollectionEvent(CollectionEvent collectionEvent, ItemMarkupWriter writer)
    {
        if (collectionEvent.DataCollectionDate is not null)
            writer.SectionTitle(collectionEvent.DataCollectionDate.ToString());
        writer.BodyText(collectionEvent.ItemName);
        writer.BodyText(collectionEvent.Label);
        writer.BodyText(collectionEvent.Description);
        foreach (Organization organization in collectionEvent.DataCollectorOrganizations)
            writer.KeyValue(ReportingStrings.CollectionOrganization, organization.DisplayLabel);
        // Frequency is null-checked because IntendedFrequency is read from it directly.
        if (collectionEvent.DataCollectionFrequency is not null)
            writer.KeyValue(ReportingStrings.IntendedFrequency, collectionEvent.DataCollectionFrequency.IntendedFrequency);
        foreach (DataCollectionItem mode in collectionEvent.ModesOfCollection)
            writer.KeyValue(ReportingStrings.ModeOfCollection, mode.Description);
        foreach (DataCollectionItem situation in collectionEvent.CollectionSituations)
            writer.KeyValue(ReportingStrings.CollectionSituation, situation.Description);
        foreach (DataCollectionItem action in collectionEvent.ActionsToMinimizeLosses)
            writer.KeyValue(ReportingStrings.ActionToMinimizeLosses, action.Description);

        if (collectionEvent.DataSources.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.DataSources);
            foreach (DataSource dataSource in collectionEvent.DataSources)
            {
                // A data source with a citation gets the citation title as a heading before the
                // citation itself; without one, its details follow the Data Sources heading
                // directly.
                if (dataSource.Citation is not null)
                {
                    writer.SectionTitle(writer.Context.Best(dataSource.Citation.Title));
                    writer.Citation(dataSource.Citation, true);
                }
                writer.BodyText(dataSource.Description);
                // Location is checked before ToString, which would throw on null.
                if (dataSource.Location != null)
                    writer.LiteralKeyValue(ReportingStrings.Location, dataSource.Location.ToString());
                writer.KeyValue(ReportingStrings.Type, dataSource.SourceType);
                writer.HeaderedText(ReportingStrings.Characteristic, dataSource.Characteristic);
            }
        }
    }

    /// <summary>
    /// Writes one processing event: the control and cleaning operations through AddOperation, then
    /// four headed text blocks for weighting, response rate, sampling error and other appraisal.
    /// </summary>
    private void AddProcessingEvent(ProcessingEvent processingEvent, ItemMarkupWriter writer)
    {
        AddOperation(processingEvent.ControlOperation, ReportingStrings.ControlOperation, writer);
        AddOperation(processingEvent.CleaningOperation, ReportingStrings.CleaningOperation, writer);
        writer.HeaderedText(ReportingStrings.Weighting, processingEvent.Weighting);
        writer.HeaderedText(ReportingStrings.ResponseRate, processingEvent.ResponseRateDescription);
        writer.HeaderedText(ReportingStrings.SamplingError, processingEvent.SamplingError);
        writer.HeaderedText(ReportingStrings.OtherAppraisalInformation, processingEvent.OtherAppraisalProcess);
    }

    /// <summary>
    /// Skips a null operation, and one with an empty description and no organizations, so no header
    /// is left without content. A cleaning operation with an empty description and one organization
    /// still prints its header, body text and one Contact Organization row.
    /// </summary>
    private void AddOperation(Operation? operation, string header, ItemMarkupWriter writer)
    {
        if (operation is null)
            return;
        if (operation.Description.IsEmpty && operation.Organizations.Count == 0)
            return;
        writer.SectionTitle(header);
        writer.BodyText(operation.Description);
        foreach (Organization organization in operation.Organizations)
            writer.KeyValue(ReportingStrings.ContactOrganization, organization.DisplayLabel);
    }
}
