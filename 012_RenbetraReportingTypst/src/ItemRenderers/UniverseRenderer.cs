/*
 * Renders a Universe with its header and its descriptive and version information. Each
 * sub-universe then follows as a child item, in collection order, before pending output is
 * flushed.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System.Threading.Tasks;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class UniverseRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        // Throws InvalidCastException when given anything other than a Universe.
        var universe = (Universe)item;

        writer.ItemHeader(universe);
        await writer.DescriptiveInformationAsync(universe).ConfigureAwait(false);
        await writer.VersionableInformationAsync(universe).ConfigureAwait(false);

        foreach (var subUniverse in universe.SubUniverses)
        {
            await writer.ChildItemAsync(subUniverse).ConfigureAwait(false);
        }

        writer.FlushPending();
    }
}
