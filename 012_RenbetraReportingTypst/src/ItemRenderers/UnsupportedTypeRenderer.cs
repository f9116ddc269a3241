/*
 * Renders any item minimally: the header, descriptive information and a not-supported note,
 * without version information.
 */
using Ixvoria.Renbetra.Model;
using System.Threading.Tasks;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class UnsupportedTypeRenderer : IItemRenderer
{
    /// <summary>
    /// One shared instance is enough because the renderer holds no state.
    /// </summary>
    public static readonly UnsupportedTypeRenderer Instance = new UnsupportedTypeRenderer();

    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        writer.ItemHeader(item);
        await writer.DescriptiveInformationAsync(item).ConfigureAwait(false);
        writer.NotSupportedNote();
    }
}
