/*
 * Configurable renderer for any versionable item. It writes a header, then optional descriptive
 * and versioning blocks, then caller-supplied extra content, then sections for child collections.
 * The three shared presets differ only in which of the two information blocks they include. The
 * Children callback returns ChildCollection pairs of a title and an untyped sequence.
 * SummarizeChildren chooses between a compact summary list and full child sections.
 */
using Ixvoria.Renbetra.Model;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class GenericItemRenderer : IItemRenderer
{
	/// <summary>
	/// These presets are shared static instances with settable properties, so changing one affects
	/// every caller that uses it.
	/// </summary>
	public static readonly GenericItemRenderer Default = new();

	public static readonly GenericItemRenderer DescriptiveOnly = new()
	{
		IncludeVersionable = false
	};

	public static readonly GenericItemRenderer VersionableOnly = new()
	{
		IncludeDescriptive = false
	};

	public bool IncludeDescriptive { get; set; } = true;

	public bool IncludeVersionable { get; set; } = true;

	public Action<IVersionable, ItemMarkupWriter>? ExtraContent { get; set; }

	public Func<IVersionable, ItemMarkupWriter, Task>? ExtraContentAsync { get; set; }

	public Func<IVersionable, IEnumerable<ChildCollection?>>? Children { get; set; }

	public bool SummarizeChildren { get; set; }

	public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
	{
		writer.ItemHeader(item, DisplayLabelType.NameAndLabel);

		if (IncludeDescriptive)
		{
			await writer.DescriptiveInformationAsync(item).ConfigureAwait(false);
		}

		if (IncludeVersionable)
		{
			await writer.VersionableInformationAsync(item).ConfigureAwait(false);
		}

		// When both callbacks are set, the synchronous one runs before the asynchronous one.
		ExtraContent?.Invoke(item, writer);

		if (ExtraContentAsync is not null)
		{
			await ExtraContentAsync(item, writer).ConfigureAwait(false);
		}

		if (Children is not null)
		{
			foreach (ChildCollection? childCollection in Children(item))
			{
				// Null entries returned by the Children callback are skipped rather than failing.
				if (childCollection is null)
				{
					continue;
				}

				if (SummarizeChildren)
				{
					var references = new List<IVersionable>();
					// Only IVersionable children are collected. For example, a collection of three
					// entries where one is a plain string gives a two-entry summary, and a
					// collection with no versionable entries writes no title at all.
					foreach (object? child in childCollection.Items)
					{
						if (child is IVersionable reference)
						{
							references.Add(reference);
						}
					}

					if (references.Count > 0)
					{
						writer.SectionTitle(childCollection.Title);
						writer.ItemSummaryList(references);
					}
				}
				else
				{
					await writer.ChildSectionAsync(childCollection.Title, childCollection.Items).ConfigureAwait(false);
				}
			}
		}

		writer.FlushPending();
	}
}

public class ChildCollection
{
	public ChildCollection(string title, System.Collections.IEnumerable items)
	{
		Title = title;
		Items = items;
	}

	public string Title { get; }

	public System.Collections.IEnumerable Items { get; }
}
