/*
 * Renders a person record: header, descriptive and versioning information, then a block of name
 * fields for each entry in Names, followed by ORCID, affiliation and image. Each name's parts are
 * written in a fixed order, and the effective period appears only when it is set.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class IndividualRenderer : IItemRenderer
{
	public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
	{
		var individual = (Individual)item;
		writer.ItemHeader(individual, DisplayLabelType.NameAndLabel);

		await writer.DescriptiveInformationAsync(individual).ConfigureAwait(false);
		await writer.VersionableInformationAsync(individual).ConfigureAwait(false);

		foreach (IndividualName name in individual.Names)
		{
			writer.KeyValue(ReportingStrings.Prefix, name.Prefix);
			writer.KeyValue(ReportingStrings.First, name.First);
			writer.KeyValue(ReportingStrings.Middle, name.Middle);
			writer.KeyValue(ReportingStrings.Last, name.Last);
			writer.KeyValue(ReportingStrings.Suffix, name.Suffix);

			if (name.EffectivePeriod is not null)
			{
				// The effective period, ORCID and image are written through LiteralKeyValue, while
				// the other name parts use KeyValue.
				writer.LiteralKeyValue(ReportingStrings.EffectivePeriod, name.EffectivePeriod.ToString());
			}

			writer.KeyValue(ReportingStrings.Abbreviation, name.Abbreviation);
			writer.KeyValue(ReportingStrings.Type, name.TypeOfName);
			// The flags are written with bool.ToString, so they appear as "True" or "False".
			writer.KeyValue(ReportingStrings.Preferred, name.IsPreferred.ToString());
			writer.KeyValue(ReportingStrings.Formal, name.IsFormal.ToString());
		}

		writer.LiteralKeyValue(ReportingStrings.ORCID, individual.ORCID);

		// The affiliation is shown only when the reference is present and populated, and only its
		// item name is written.
		if (individual.Affiliation is not null && individual.Affiliation.IsPopulated)
		{
			writer.KeyValue(ReportingStrings.Affiliation, individual.Affiliation.ItemName);
		}

		if (individual.ImageUri != null)
		{
			writer.LiteralKeyValue(ReportingStrings.Image, individual.ImageUri.ToString());
		}

		// Called last, after the image line, once all of the person's content has been written.
		writer.FlushPending();
	}
}
