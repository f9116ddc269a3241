/*
 * Writes one concept: standard header blocks, a list of parent concepts when any exist, and a list
 * of external source identifiers when at least one is set. Each list is closed with FlushList
 * before the next section starts.
 */
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="Concept"/> as Typst markup.
/// </summary>
public class ConceptRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        Concept concept = (Concept)item;
        writer.ItemHeader(concept, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(concept).ConfigureAwait(false);
        await writer.VersionableInformationAsync(concept).ConfigureAwait(false);

        if (concept.SubclassOf.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.ParentConcepts);
            foreach (Concept parent in concept.SubclassOf)
                writer.ListItem(parent.DisplayLabel, null);
            writer.FlushList();
        }

        // This condition must name the same five identifiers as the checks inside. Otherwise the
        // heading can appear over no entries, or an identifier can be dropped.
        if (!string.IsNullOrEmpty(concept.WikipediaId)
            || !string.IsNullOrEmpty(concept.OpenCycId)
            || !string.IsNullOrEmpty(concept.DBpediaId)
            || !string.IsNullOrEmpty(concept.WordNet20Id)
            || !string.IsNullOrEmpty(concept.UmbleId))
        {
            writer.SectionTitle(ReportingStrings.ConceptSources);
            if (!string.IsNullOrEmpty(concept.WikipediaId))
                writer.ListItem("Wikipedia", Concept.WikipediaPrefix + concept.WikipediaId);
            if (!string.IsNullOrEmpty(concept.OpenCycId))
                writer.ListItem("OpenCyc", Concept.OpenCycPrefix + concept.OpenCycId);
            if (!string.IsNullOrEmpty(concept.DBpediaId))
                writer.ListItem("DBpedia", Concept.DBpediaPrefix + concept.DBpediaId);
            if (!string.IsNullOrEmpty(concept.WordNet20Id))
                writer.ListItem("WordNet", Concept.WordNet20Prefix + concept.WordNet20Id);
            if (!string.IsNullOrEmpty(concept.UmbleId))
                writer.ListItem("Umble", Concept.UmblePrefix + concept.UmbleId);
            writer.FlushList();
        }

        writer.FlushPending();
    }
}
