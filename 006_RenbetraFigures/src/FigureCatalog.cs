namespace Renbetra.Figures;

/// <summary>
/// Per-family metadata: stable id, label, icon name, member ids.
/// </summary>
public sealed record FigureFamilyInfo(
    string Id,
    string Label,
    string Icon,
    string[] Types);

/// <summary>
/// Per-mode metadata: id (an <see cref="AnalysisMode"/> value),
/// label, description.
/// </summary>
public sealed record FigureModeInfo(
    AnalysisMode Id,
    string Label,
    string Description);
