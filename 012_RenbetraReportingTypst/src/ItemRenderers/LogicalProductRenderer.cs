/*
 * Renders a logical product as report markup: the item header, its descriptive and version
 * details, then one titled section for each scheme collection that has entries. RenderAsync goes
 * through eight collections in a fixed order and passes each one to AddCollectionAsync.
 * AddCollectionAsync writes a section title and then each member as a nested item. Everything is
 * written through the shared writer, and FlushPending is called last.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using System.Linq;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class LogicalProductRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        // A direct cast throws InvalidCastException for any other item type, so this renderer must
        // only be chosen for LogicalProduct items.
        LogicalProduct product = (LogicalProduct)item;
        writer.ItemHeader(product);
        await writer.DescriptiveInformationAsync(product).ConfigureAwait(false);
        await writer.VersionableInformationAsync(product).ConfigureAwait(false);
        // The order of these calls sets the order of the sections in the output.
        await AddCollectionAsync(DdiItemStrings.CategoryScheme_Plural, product.CategorySchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.CodeList_Plural, product.CodeLists, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.CodeListScheme_Plural, product.CodeListSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.DataRelationship_Plural, product.DataRelationships, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.VariableScheme_Plural, product.VariableSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.RepresentedVariableScheme_Plural, product.RepresentedVariableSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.NCubeScheme_Plural, product.NCubeSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(DdiItemStrings.ManagedRepresentationScheme_Plural, product.ManagedRepresentationSchemes, writer).ConfigureAwait(false);
        writer.FlushPending();
    }

    /// <summary>
    /// The non-generic IList lets every model collection type be passed through one helper.
    /// </summary>
    private async Task AddCollectionAsync(string header, System.Collections.IList list, ItemMarkupWriter writer)
    {
        // Null and empty lists both return before the title is written, so a missing collection
        // leaves no empty heading.
        if (list == null || list.Count == 0)
        {
            return;
        }

        writer.SectionTitle(header);
        // OfType drops nulls and any element that is not IVersionable. A list holding only such
        // elements still gets its title but no entries.
        foreach (IVersionable item in list.OfType<IVersionable>())
        {
            await writer.NestedItemAsync(item).ConfigureAwait(false);
        }
    }
}
