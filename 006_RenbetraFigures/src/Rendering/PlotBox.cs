namespace Renbetra.Figures.Rendering;

/// <summary>The drawing context of a chart's plot box: <c>X0</c>/<c>X1</c> are the plot's left and right edges in pixels, <c>Y0</c>/<c>Y1</c> the baseline and the top (scales run from <c>Y0</c> down to <c>Y1</c>), <c>W</c>/<c>H</c> its width and height.</summary>
/// <param name="X0">The plot's left edge, in pixels.</param>
/// <param name="Y0">The baseline (scales run from here down to <paramref name="Y1"/>).</param>
/// <param name="X1">The plot's right edge, in pixels.</param>
/// <param name="Y1">The top of the plot (scales run from <paramref name="Y0"/> down to here).</param>
/// <param name="W">The plot's width.</param>
/// <param name="H">The plot's height.</param>
public record struct PlotBox(double X0, double Y0, double X1, double Y1, double W, double H);

/// <summary>The room around a plot box: the left margin for row labels, and how far marks, axes and legends reach above and below.</summary>
public readonly record struct PlotMargins(double Left, double Top, double Bottom);
