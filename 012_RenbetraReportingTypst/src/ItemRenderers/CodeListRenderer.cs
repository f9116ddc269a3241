/*
 * Writes a code list item: standard header blocks, an optional outline of levels, then the code
 * table, which is written whether or not levels exist.
 */
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="CodeList"/> as Typst markup.
/// </summary>
public class CodeListRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        CodeList codeList = (CodeList)item;
        writer.ItemHeader(codeList, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(codeList).ConfigureAwait(false);
        await writer.VersionableInformationAsync(codeList).ConfigureAwait(false);

        if (codeList.Levels.Count > 0)
        {
            writer.SectionTitle(ReportingStrings.HierarchicalStructure);
            foreach (Level level in codeList.Levels)
            {
                string? levelName = writer.Context.Best(level.Name);
                // A level whose best-language name is blank falls back to the Level0 format with
                // its number, so an unnamed level 2 still gets a line.
                if (string.IsNullOrWhiteSpace(levelName))
                    levelName = string.Format(ReportingStrings.Level0, level.LevelNumber);
                writer.BodyText(levelName);
                writer.BodyText(level.Description);
            }
            // Items appears only after a level outline; without levels the code table follows the
            // header blocks directly.
            writer.SectionTitle(ReportingStrings.Items);
        }

        writer.CodeListTable(codeList);
        writer.FlushPending();
    }
}
