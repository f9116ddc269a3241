namespace Renbetra.Figures;

/// <summary>
/// Metadata for a single figure type.
/// </summary>
/// <param name="Id">
/// Stable, machine-readable identifier of the figure type.
/// </param>
/// <param name="Family">
/// Identifier of the family the figure type belongs to.
/// </param>
/// <param name="Label">
/// Human-readable label suitable for a label next to a picker.
/// </param>
/// <param name="Variant">
/// Variant of the figure type within its family.
/// </param>
/// <param name="Modes">
/// The <see cref="AnalysisMode"/> values that apply to this figure
/// type.
/// </param>
/// <param name="Description">
/// Short phrase suitable for a tooltip.
/// </param>
public sealed record FigureTypeInfo(
    string Id,
    string Family,
    string Label,
    string Variant,
    AnalysisMode[] Modes,
    string Description);
