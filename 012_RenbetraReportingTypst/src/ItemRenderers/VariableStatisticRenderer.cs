using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="VariableStatistic"/>: the variable it describes, its summary statistics
/// and its frequency table.
/// </summary>
public class VariableStatisticRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        VariableStatistic statistic = (VariableStatistic)item;
        writer.ItemHeader(statistic);
        await writer.DescriptiveInformationAsync(statistic).ConfigureAwait(false);
        await writer.VersionableInformationAsync(statistic).ConfigureAwait(false);
        if (statistic.VariableReference != null)
            await writer.Context.EnsurePopulatedAsync(statistic.VariableReference).ConfigureAwait(false);
        writer.KeyValue(DdiItemStrings.Variable_Singular, statistic.VariableReference);
        writer.FlushPending();

        var culture = VariablePresenter.StatisticCulture();
        var pairs = VariablePresenter.BuildStatPairs(statistic, writer.Context.DecimalPositions, culture);
        var frequencies = VariablePresenter.BuildFrequencyRows(statistic, culture);
        bool isHtml = writer.Context.Options.Target == TypstOutputFormat.Html;
        writer.Raw(output =>
        {
            if (pairs.Count > 0)
                output.WriteLine(TypstWriter.StatGrid(writer.T, pairs));
            if (frequencies is { Rows.Count: > 0 })
                output.WriteLine(isHtml
                    ? HtmlFragments.FrequencyTable(frequencies.Rows, frequencies.HasPercentages, culture)
                    : TypstWriter.FrequencyTable(writer.T, frequencies.Rows, frequencies.HasPercentages));
        });
    }
}
