/*
 * Renders a generic versionable group: header and common group information, then child groups,
 * member items, and any extra lists a caller supplies through ExtraCollections. A placeholder
 * sentence is written only when all three sources are empty.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class GroupRenderer : IItemRenderer
{
	public Func<IVersionable, System.Collections.IList[]>? ExtraCollections { get; set; }

	public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
	{
		var group = (IVersionableGroup)item;
		writer.ItemHeader(item, DisplayLabelType.NameAndLabel);

		await writer.CommonGroupInformationAsync(group).ConfigureAwait(false);

		// Without a callback, extras is an empty array, so it adds no content and the final loop
		// does nothing.
		System.Collections.IList[] extras = ExtraCollections?.Invoke(item) ?? [];
		// A null extra list is tolerated here, because list?.Count yields null and the comparison
		// is then false.
		bool hasContents = group.ItemsList.Count > 0 || group.ChildGroupsList.Count > 0 || extras.Any(list => list?.Count > 0);
		if (!hasContents)
		{
			writer.BodyText(ReportingStrings.ThisGroupHasNoItems);
		}

		// Child groups and extra items are written as child items, and member items as nested
		// items under an Items title. Entries that are not IVersionable are skipped.
		foreach (IVersionable childGroup in group.ChildGroupsList.OfType<IVersionable>())
		{
			await writer.ChildItemAsync(childGroup).ConfigureAwait(false);
		}

		System.Collections.IList groupItems = group.ItemsList;
		if (groupItems.Count > 0)
		{
			writer.SectionTitle(ReportingStrings.Items);
			foreach (var groupItem in groupItems.OfType<IVersionable>())
			{
				await writer.NestedItemAsync(groupItem).ConfigureAwait(false);
			}
		}

		foreach (System.Collections.IList extra in extras)
		{
			if (extra is null || extra.Count == 0)
			{
				continue;
			}

			foreach (IVersionable extraItem in extra.OfType<IVersionable>())
			{
				await writer.ChildItemAsync(extraItem).ConfigureAwait(false);
			}
		}

		writer.FlushPending();
	}
}
