using Renbetra.Data.CommandContracts.Services;
using Renbetra.Figures;
using Renbetra.Figures.Rendering;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// Bridges the edition's citation notice to the charting library, without the chart
/// assembly knowing anything about editions.
/// </summary>
public static class FigureCitations
{
    /// <summary>
    /// Whether the current installation lets a figure leave with the notice omitted.
    /// Drives the option's state, not the notice itself: where the notice is required it
    /// is printed whether this is on or off.
    /// </summary>
    public static bool IsOptional(DatasetsLicense? license)
        => license is not null && DatasetsEditionFeatures.OutputCitation(license.Edition).Optional;

    /// <summary>
    /// The notice's fixed part, shown beside the option whether or not it is printed.
    /// </summary>
    public static string Label(DatasetsLicense? license)
        => DatasetsEditionFeatures.OutputCitation(license!.Edition).Text;

    /// <summary>
    /// The edition's citation notice. Without a license this is the ordinary notice; the
    /// charting library has no edition knowledge of its own.
    /// </summary>
    public static FigureCitation? For(DatasetsLicense? license)
    {
        // With no license there is no edition to look up, so the library's default citation is
        // used.
        if (license is null) return FigureCitation.Default;
        var notice = DatasetsEditionFeatures.OutputCitation(license.Edition);
        return new FigureCitation(notice.Text, notice.Restriction);
    }

    /// <summary>
    /// The citation a figure is rendered with, or <c>null</c> when the figure leaves
    /// without one. Always printed where the edition requires it.
    /// </summary>
    public static FigureCitation? For(DatasetsLicense? license, FigureDefinition definition)
    {
        // Without a license nothing is required, so only ShowCitation decides.
        var required = license is not null
                       && !DatasetsEditionFeatures.OutputCitation(license.Edition).Optional;

        // null means the figure is rendered with no citation at all.
        if (!definition.Options.ShowCitation && !required) return null;

        return For(license);
    }
}
