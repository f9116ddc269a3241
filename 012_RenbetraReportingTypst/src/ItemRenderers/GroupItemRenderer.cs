/*
 * Renders a study group as a full report section. It writes the header, dashboard, abstract and
 * common study metadata, then the relationship settings that are not None. After that come nested
 * sub-groups, each study unit on its own page, the shared study content sections, and nested
 * resource packages and archives. Each titled section appears only when its collection or
 * relationship set is non-empty. The order of the writer calls fixes the order of sections in the
 * output.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class GroupItemRenderer : IItemRenderer
{
	public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
	{
		var group = (Group)item;
		writer.ItemHeader(group, DisplayLabelType.NameAndLabel);
		await writer.StudyDashboardAsync(group).ConfigureAwait(false);
		writer.StudyAbstract(group);
		await writer.CommonStudyMetadataAsync(group).ConfigureAwait(false);

		// Relationships are written after the common metadata and before any sub-groups.
		AppendStudyRelationships(group, writer);

		if (group.SubGroups.Count > 0)
		{
			writer.SectionTitle(ReportingStrings.SubSeries);
			foreach (Group subGroup in group.SubGroups)
			{
				await writer.NestedItemAsync(subGroup).ConfigureAwait(false);
			}
		}

		foreach (var studyUnit in group.StudyUnits)
		{
			// A page break comes before every study unit, including the first, so each unit starts
			// on a new page.
			writer.PageBreak();
			await writer.ChildItemAsync(studyUnit).ConfigureAwait(false);
		}

		await writer.StudyContentSectionsAsync(group).ConfigureAwait(false);

		// Resource packages and archives are read through the StudyBase view of the group and get
		// a title only when at least one is present.
		if (((StudyBase)group).ResourcePackages.Count > 0)
		{
			writer.SectionTitle(ReportingStrings.ResourcePackages);
			foreach (var package in ((StudyBase)group).ResourcePackages)
			{
				await writer.NestedItemAsync(package).ConfigureAwait(false);
			}
		}

		if (((StudyBase)group).Archives.Count > 0)
		{
			writer.SectionTitle(ReportingStrings.Archives);
			foreach (var archive in ((StudyBase)group).Archives)
			{
				await writer.NestedItemAsync(archive).ConfigureAwait(false);
			}
		}

		writer.FlushPending();
	}

	private static void AppendStudyRelationships(Group group, ItemMarkupWriter writer)
	{
		// When all six relationships are None, the whole section is skipped, heading included.
		// Otherwise the heading is written once, followed by one key/value line for each
		// relationship that is not None, using the enum's description text. For example, a group
		// with only TimeRelationship set gets the heading plus a single Time line.
		if (group.DataSetRelationship == DataSetGroupRelationship.None
				&& group.InstrumentRelationship == InstrumentGroupRelationship.None
				&& group.LanguageRelationship == LanguageGroupRelationship.None
				&& group.PanelRelationship == PanelGroupRelationship.None
				&& group.GeographyRelationship == GeographyGroupRelationship.None
				&& group.TimeRelationship == TimeGroupRelationship.None)
		{
			return;
		}

		writer.SectionTitle(ReportingStrings.StudyRelationships);
		if (group.DataSetRelationship != DataSetGroupRelationship.None)
		{
			writer.KeyValue(ReportingStrings.Datasets, group.DataSetRelationship.GetDescription());
		}

		if (group.InstrumentRelationship != InstrumentGroupRelationship.None)
		{
			writer.KeyValue(ReportingStrings.Instruments, group.InstrumentRelationship.GetDescription());
		}

		if (group.LanguageRelationship != LanguageGroupRelationship.None)
		{
			writer.KeyValue(ReportingStrings.Language, group.LanguageRelationship.GetDescription());
		}

		if (group.PanelRelationship != PanelGroupRelationship.None)
		{
			writer.KeyValue(ReportingStrings.Panel, group.PanelRelationship.GetDescription());
		}

		if (group.GeographyRelationship != GeographyGroupRelationship.None)
		{
			writer.KeyValue(ReportingStrings.Geography, group.GeographyRelationship.GetDescription());
		}

		if (group.TimeRelationship != TimeGroupRelationship.None)
		{
			writer.KeyValue(ReportingStrings.Time, group.TimeRelationship.GetDescription());
		}
	}
}
