/*
 * Renders a StudyUnit as a top-level report item. It writes a header labelled with the study unit
 * item type, a dashboard, the abstract and common metadata, and then embargos, content sections,
 * resource packages and archives. The embargo, resource package and archive sections appear only
 * when their collection is non-empty. Each resource package or archive is rendered through
 * NestedItemAsync.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class StudyUnitRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        var study = (StudyUnit)item;

        // Unlike the other renderers, this header gets an explicit display type and a type label
        // looked up from ItemFormatPool.
        writer.ItemHeader(study, DisplayLabelType.NameAndLabel, ItemFormatPool.Instance.GetLabelForItemType(DdiItemType.StudyUnit));
        await writer.StudyDashboardAsync(study).ConfigureAwait(false);
        writer.StudyAbstract(study);
        await writer.CommonStudyMetadataAsync(study).ConfigureAwait(false);

        // Embargos, ResourcePackages and Archives are read through Count with no null check, so
        // each must be non-null.
        if (study.Embargos.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.Embargos);

            foreach (var embargo in study.Embargos)
            {
                if (embargo.Date != null)
                {
                    writer.LiteralKeyValue(ReportingStrings.Period, embargo.Date.ToString());
                }

                // Each agency gets its own subsection title only when present. An embargo with
                // neither agency writes just its period and rationale.
                if (embargo.Agency != null)
                {
                    writer.SectionTitle(ReportingStrings.Agency);
                    await writer.DescriptiveInformationAsync(embargo.Agency).ConfigureAwait(false);
                }

                if (embargo.EnforcementAgency != null)
                {
                    writer.SectionTitle(ReportingStrings.EnforcementAgency);
                    await writer.DescriptiveInformationAsync(embargo.EnforcementAgency).ConfigureAwait(false);
                }

                writer.HeaderedText(ReportingStrings.Rationale, embargo.Rationale);
            }
        }

        await writer.StudyContentSectionsAsync(study).ConfigureAwait(false);

        if (study.ResourcePackages.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.ResourcePackages);
            foreach (var package in study.ResourcePackages)
            {
                await writer.NestedItemAsync(package).ConfigureAwait(false);
            }
        }

        if (study.Archives.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.Archives);
            foreach (var archive in study.Archives)
            {
                await writer.NestedItemAsync(archive).ConfigureAwait(false);
            }
        }

        writer.FlushPending();
    }
}
