using System.Threading.Tasks;
using Ixvoria.Renbetra.Model;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renderer for one Renbetra item type.
/// </summary>
public interface IItemRenderer
{
    /// <summary>
    /// Writes Typst markup for an item.
    /// </summary>
    /// <param name="item">Item to render.</param>
    /// <param name="writer">Typst markup writer.</param>
    Task RenderAsync(IVersionable item, ItemMarkupWriter writer);
}
