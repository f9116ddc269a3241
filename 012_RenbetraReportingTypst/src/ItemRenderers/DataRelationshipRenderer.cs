/*
 * Writes a data relationship: header and version blocks with no descriptive block, then a section
 * per logical record listing its variables as nested items. A record relationships section follows
 * when relationships exist.
 */
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a DataRelationship as Typst markup.
/// </summary>
public class DataRelationshipRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        DataRelationship dataRelationship = (DataRelationship)item;
        writer.ItemHeader(dataRelationship, DisplayLabelType.NameAndLabel);
        await writer.VersionableInformationAsync(dataRelationship).ConfigureAwait(false);

        foreach (LogicalRecord record in dataRelationship.LogicalRecords)
        {
            // Each record heading is its display label, and the variables under it are rendered in
            // record order as nested items.
            writer.SectionTitle(record.DisplayLabel);
            foreach (Variable variableInRecord in record.VariablesInRecord)
                await writer.NestedItemAsync(variableInRecord).ConfigureAwait(false);
        }

        if (dataRelationship.RecordRelationships.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.RecordRelationships);
            foreach (RecordRelationship relationship in dataRelationship.RecordRelationships)
            {
                // Source and target records are resolved by matching the reference identifier
                // against this relationship's own logical records. A null reference, or an
                // identifier matching none of them, leaves the label null, which is still passed
                // to KeyValue.
                string? sourceRecord = null;
                if (relationship.SourceRecordReference != null)
                    sourceRecord = dataRelationship.LogicalRecords.FirstOrDefault(x => x.Identifier == relationship.SourceRecordReference.Identifier)?.DisplayLabel;
                string? targetRecord = null;
                if (relationship.TargetRecordReference != null)
                    targetRecord = dataRelationship.LogicalRecords.FirstOrDefault(x => x.Identifier == relationship.TargetRecordReference.Identifier)?.DisplayLabel;

                writer.KeyValue(ReportingStrings.Name, relationship.ItemName);
                writer.KeyValue(ReportingStrings.Label, relationship.Label);
                writer.KeyValue(ReportingStrings.Description, relationship.Description);
                writer.KeyValue(ReportingStrings.Type, relationship.RelationshipType.ToString());
                writer.KeyValue(ReportingStrings.SourceRecord, sourceRecord);
                // Variables use their own display label through a null-conditional read, so a
                // missing variable also passes null.
                writer.KeyValue(ReportingStrings.SourceVariable, relationship.SourceVariable?.DisplayLabel);
                writer.KeyValue(ReportingStrings.TargetRecord, targetRecord);
                writer.KeyValue(ReportingStrings.TargetVariable, relationship.TargetVariable?.DisplayLabel);
            }
        }

        writer.FlushPending();
    }
}
