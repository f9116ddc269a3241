/*
 * Writes a physical instance: header, description, version details, one file-name line per file
 * identification, formats, case count, variable count and coverage. Then it branches on the
 * context setting. With SummarizeDatasets on, the instance is handed to the context for a combined
 * dataset summary. Otherwise its variable blocks are appended straight after, in HTML or Typst
 * form depending on the output target.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using System.Linq;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class PhysicalInstanceRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        PhysicalInstance instance = (PhysicalInstance)item;
        writer.ItemHeader(instance);
        await writer.DescriptiveInformationAsync(instance).ConfigureAwait(false);
        writer.BodyText(instance.Description);
        await writer.VersionableInformationAsync(instance).ConfigureAwait(false);
        foreach (DataFileIdentification file in instance.FileIdentifications)
        {
            string name = DataDictionaryTypstRenderer.GetFileName(file);
            // When GetFileName yields null or whitespace, the best human-readable location is used
            // as the name instead.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = writer.Context.Best(file.HumanReadableLocation);
            }
            writer.LiteralKeyValue(ReportingStrings.FileName, name);
        }
        writer.KeyValueJoined(ReportingStrings.FileFormat, instance.Formats);
        if (instance.FileStructure?.CaseQuantity != null)
        {
            writer.KeyValue(ReportingStrings.Cases, instance.FileStructure.CaseQuantity);
        }
        // Counts variables across every logical record of every data relationship. For example,
        // relationships whose records hold 3 and 5, and 4 variables, give 12. A total of zero
        // suppresses the line.
        int variablesQuantity = instance.DataRelationships.SelectMany(x => x.LogicalRecords).Sum(x => x.VariablesInRecord.Count);
        if (variablesQuantity > 0)
        {
            writer.LiteralKeyValue(ReportingStrings.Variables, RenderFormat.Count(variablesQuantity));
        }
        writer.Coverage(instance.Coverage);
        writer.FlushPending();

        // When datasets are summarized, no variable blocks are written for this instance here.
        if (writer.Context.SummarizeDatasets)
        {
            writer.Context.CollectDataset(instance);
        }
        else
        {
            var variables = DataDictionaryTypstRenderer.BuildVariableInfos(instance, writer.Context);
            // An instance with no variable infos gets no raw block at all.
            if (variables.Count > 0)
            {
                bool isHtml = writer.Context.Options.Target == TypstOutputFormat.Html;
                // Variable blocks are placed one level deeper than the context's ClampedLevel.
                int level = writer.Context.ClampedLevel + 1;
                // Raw takes a callback that writes directly into the output. isHtml and level are
                // computed beforehand, and writer.T is used only on the Typst path.
                writer.Raw(output =>
                {
                    if (isHtml)
                    {
                        DataDictionaryTypstRenderer.AppendVariableBlocksHtml(output, variables, level);
                    }
                    else
                    {
                        DataDictionaryTypstRenderer.AppendVariableBlocks(output, writer.T, variables, level);
                    }
                });
            }
        }
    }
}
