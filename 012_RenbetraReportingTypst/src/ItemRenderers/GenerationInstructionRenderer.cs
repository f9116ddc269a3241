/*
 * Renders a generation-instruction item into report markup. It casts the item and makes sure it is
 * populated, then writes the header and versioning details. Next come up to three titled summary
 * lists of referenced source questions, source variables and input measurements, and finally the
 * external materials. The shared helper populates every reference before writing its section, and
 * it writes nothing for an empty list.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class GenerationInstructionRenderer : IItemRenderer
{
	public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
	{
		// The cast throws InvalidCastException if this renderer is handed any other item type.
		var instruction = (GenerationInstructionCoding)item;
		await writer.Context.EnsurePopulatedAsync(instruction).ConfigureAwait(false);

		writer.ItemHeader(instruction, DisplayLabelType.NameAndLabel);

		await writer.VersionableInformationAsync(instruction).ConfigureAwait(false);

		await WriteReferencesAsync(writer, ReportingStrings.SourceQuestions, instruction.SourceQuestions).ConfigureAwait(false);
		await WriteReferencesAsync(writer, ReportingStrings.SourceVariables, instruction.SourceVariables).ConfigureAwait(false);
		await WriteReferencesAsync(writer, ReportingStrings.InputMeasurements, instruction.InputMeasurements).ConfigureAwait(false);

		await writer.OtherMaterialsAsync(instruction.ExternalInformation, ReportingStrings.ExternalInformation).ConfigureAwait(false);

		writer.FlushPending();
	}

	private static async Task WriteReferencesAsync(ItemMarkupWriter writer, string title, System.Collections.IList references)
	{
		// An empty list returns at once, so no section title is written with nothing under it.
		if (references.Count == 0)
		{
			return;
		}

		foreach (IVersionable reference in references)
		{
			// All references are populated one by one before the title and summary list are
			// written.
			await writer.Context.EnsurePopulatedAsync(reference).ConfigureAwait(false);
		}

		writer.SectionTitle(title);
		writer.ItemSummaryList(references);
	}
}
