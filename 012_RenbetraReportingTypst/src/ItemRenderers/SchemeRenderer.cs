/*
 * Renders scheme-like items generically, using delegates supplied at construction to pull out
 * their member lists. The item's header and its descriptive and version information come first.
 * Then come every versionable in the primary lists and every versionable returned by the optional
 * groups delegate, all through ChildItemAsync.
 */
using Ixvoria.Renbetra.Model;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class SchemeRenderer : IItemRenderer
{
    /// <summary>
    /// Must return an array, not null, because Any is called on it; individual lists inside the
    /// array may be null.
    /// </summary>
    private readonly Func<IVersionable, IList[]> primaries;
    private readonly Func<IVersionable, IEnumerable>? groups;

    public SchemeRenderer(Func<IVersionable, IList[]> primaries, Func<IVersionable, IEnumerable>? groups = null)
    {
        this.primaries = primaries;
        this.groups = groups;
    }

    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        writer.ItemHeader(item);
        await writer.DescriptiveInformationAsync(item).ConfigureAwait(false);
        await writer.VersionableInformationAsync(item).ConfigureAwait(false);

        var primaryLists = primaries(item);
        // For example, if primaries returns [null, an empty list], no list has a Count above zero,
        // so only the no-items text is written.
        if (!primaryLists.Any(list => list != null && list.Count > 0))
        {
            writer.BodyText(ReportingStrings.ThisSetHasNoItems);
        }
        else
        {
            foreach (var primary in primaryLists)
            {
                if (primary == null)
                {
                    continue;
                }

                foreach (var versionable in primary.OfType<IVersionable>())
                {
                    await writer.ChildItemAsync(versionable).ConfigureAwait(false);
                }
            }
        }

        // Groups are rendered even when the no-items message has been shown.
        if (groups != null)
        {
            foreach (var versionable in groups(item).OfType<IVersionable>())
            {
                await writer.ChildItemAsync(versionable).ConfigureAwait(false);
            }
        }

        writer.FlushPending();
    }
}
