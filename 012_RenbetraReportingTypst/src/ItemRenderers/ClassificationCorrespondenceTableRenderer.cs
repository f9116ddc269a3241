/*
 * Writes a classification correspondence table item. It emits the standard header blocks, the
 * source and target classification and level, the relationship mapping and publications. When maps
 * exist, it then writes one raw Typst table with a row per map. The table is assembled as a string
 * and passed to Raw, so its cell text is escaped or converted here rather than by the writer's
 * keyed helpers.
 */
using System.Text;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a ClassificationCorrespondenceTable as Typst markup.
/// </summary>
public class ClassificationCorrespondenceTableRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        ClassificationCorrespondenceTable table = (ClassificationCorrespondenceTable)item;
        writer.ItemHeader(table, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(table).ConfigureAwait(false);
        await writer.VersionableInformationAsync(table).ConfigureAwait(false);

        writer.KeyValue(ReportingStrings.SourceClassification, table.SourceClassification);
        writer.KeyValue(ReportingStrings.TargetClassification, table.TargetClassification);
        writer.KeyValue(ReportingStrings.SourceLevel, table.SourceLevel);
        writer.KeyValue(ReportingStrings.TargetLevel, table.TargetLevel);
        writer.KeyValue(ReportingStrings.Mapping, table.RelationshipMapping);
        await writer.OtherMaterialsAsync(table.Publications, ReportingStrings.Publications).ConfigureAwait(false);

        if (table.Maps.Count > 0)
        {
            writer.FlushPending();
            StringBuilder content = new();
            foreach (ClassificationMap map in table.Maps)
            {
                // Each map adds exactly five cells, matching the five columns declared below, so
                // Typst wraps them into one row per map; two maps give ten cells and two rows.
                // Labels go through TypstRichText.Inline, with html set only when the output
                // target is Html.
                content.Append("[#text(size: 10.5pt)[" + TypstRichText.Inline(map.SourceItem?.DisplayLabel, html: writer.Context.Options.Target == global::Renbetra.Reporting.Typst.DocumentGeneration.TypstOutputFormat.Html) + "]], ");
                content.Append("[#text(size: 10.5pt)[" + TypstRichText.Inline(map.TargetItem?.DisplayLabel, html: writer.Context.Options.Target == global::Renbetra.Reporting.Typst.DocumentGeneration.TypstOutputFormat.Html) + "]], ");
                // IsComplete prints through bool.ToString, so a complete map shows True; a null
                // ValidFrom or ValidTo passes null to Escape.
                content.Append("[#text(size: 10.5pt)[" + TypstWriter.Escape(map.IsComplete.ToString()) + "]], ");
                content.Append("[#text(size: 10.5pt)[" + TypstWriter.Escape(map.ValidFrom?.ToString()) + "]], ");
                content.Append("[#text(size: 10.5pt)[" + TypstWriter.Escape(map.ValidTo?.ToString()) + "]],\n");
            }
            writer.Raw($"#table(columns: (1fr, 1fr, auto, auto, auto), stroke: 0.5pt + {writer.T.RuleColor}, inset: (x: 10pt, y: 5pt), {content})");
        }

        writer.FlushPending();
    }
}
