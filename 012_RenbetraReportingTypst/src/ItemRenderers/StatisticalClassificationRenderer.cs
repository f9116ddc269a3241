/*
 * Renders a StatisticalClassification. It writes the usual header and descriptive and version
 * information, then optional dates, administrative text fields, flags shown only when true,
 * update, variant and lineage fields, and publications. If the classification has any items, the
 * buffered content is flushed first. A three-column Typst table of code, item name and label is
 * then written raw, with one row per item in the order GetAllClassificationItems returns them.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System.Text;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class StatisticalClassificationRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        var classification = (StatisticalClassification)item;

        writer.ItemHeader(classification);
        await writer.DescriptiveInformationAsync(classification).ConfigureAwait(false);
        await writer.VersionableInformationAsync(classification).ConfigureAwait(false);

        // Dates are optional, so a line is written only when one is set, using the date's own
        // ToString.
        if (classification.ReleaseDate != null)
        {
            writer.LiteralKeyValue(ReportingStrings.ReleaseDate, classification.ReleaseDate.ToString());
        }

        if (classification.TerminationDate != null)
        {
            writer.LiteralKeyValue(ReportingStrings.TerminationDate, classification.TerminationDate.ToString());
        }

        writer.KeyValue(ReportingStrings.MaintenanceUnit, classification.MaintenanceUnit);
        writer.KeyValue(ReportingStrings.ContactPerson, classification.ContactPerson);
        writer.KeyValue(ReportingStrings.ClassificationIndex, classification.Index);
        writer.KeyValue(ReportingStrings.LegalBase, classification.LegalBase);
        writer.KeyValue(ReportingStrings.Copyright, classification.Copyright);
        writer.KeyValue(ReportingStrings.ChangesFromPreceding, classification.ChangesFromPreceding);

        // AddFlag writes only flags that are true, so a false flag produces no line at all rather
        // than a "No".
        AddFlag(ReportingStrings.IsCurrent, classification.IsCurrent, writer);
        AddFlag(ReportingStrings.IsDisseminationAllowed, classification.IsDisseminationAllowed, writer);
        AddFlag(ReportingStrings.IsVersion, classification.IsVersion, writer);
        AddFlag(ReportingStrings.IsUpdate, classification.IsUpdate, writer);
        AddFlag(ReportingStrings.IsFloating, classification.IsFloating, writer);
        AddFlag(ReportingStrings.UpdatesAllowed, classification.UpdatesAllowed, writer);

        writer.KeyValue(ReportingStrings.PermissibleUpdates, classification.PermissibleUpdates);
        writer.KeyValue(ReportingStrings.Updates, classification.Updates);
        writer.KeyValue(ReportingStrings.VariantOf, classification.VariantsOf);
        writer.KeyValue(ReportingStrings.VariantPurpose, classification.VariantPurpose);
        writer.KeyValue(ReportingStrings.VariantChangesFromBase, classification.VariantChangesFromBase);

        writer.KeyValue(ReportingStrings.Predecessor, classification.Predecessor);
        writer.KeyValue(ReportingStrings.Successor, classification.Successor);
        writer.KeyValue(ReportingStrings.DerivedFrom, classification.DerivedFrom);

        await writer.OtherMaterialsAsync(classification.Publications, ReportingStrings.Publications).ConfigureAwait(false);

        var allItems = classification.GetAllClassificationItems();
        if (allItems.Count > 0)
        {
            // The preceding content would otherwise be buffered and emitted AFTER the table.
            writer.FlushPending();

            // Cells are collected in one builder and laid out by the table's column count. With
            // two items, six cells fill two rows of three.
            var cells = new StringBuilder();
            foreach (var ci in allItems)
            {
                // A null code value becomes an empty string, so the monospaced cell still renders.
                cells.Append($"[{TypstWriter.Mono(writer.T, ci.Value ?? string.Empty, 10.5, writer.T.AccentColor)}], ");
                // Name and label go through writer.Context.Best and TypstRichText.Inline, with a
                // flag that is true only when the output target is HTML.
                cells.Append($"[#text(size: 10.5pt)[{TypstRichText.Inline(writer.Context.Best(ci.ItemName), null, writer.Context.Options.Target == DocumentGeneration.TypstOutputFormat.Html)}]], ");
                cells.Append($"[#text(size: 10.5pt)[{TypstRichText.Inline(writer.Context.Best(ci.Label), null, writer.Context.Options.Target == DocumentGeneration.TypstOutputFormat.Html)}]],\n");
            }

            // The column spec (auto, 1fr, 1fr) sizes the code column to its content and splits the
            // remaining width evenly between name and label.
            writer.Raw($"#table(columns: (auto, 1fr, 1fr), stroke: 0.5pt + {writer.T.RuleColor}, inset: (x: 10pt, y: 5pt), {cells})");
        }

        // When there are no classification items, this is the only flush for the item.
        writer.FlushPending();
    }

    /// <summary>
    /// The key is a localized label, and the value written is ReportingStrings.Yes.
    /// </summary>
    private void AddFlag(string key, bool value, ItemMarkupWriter writer)
    {
        if (value)
        {
            writer.KeyValue(key, ReportingStrings.Yes);
        }
    }
}
