using System.Globalization;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// A small bar chart of bin frequencies, scaled to its own tallest bar, in the accent color.
/// </summary>
/// <remarks>
/// Each bar carries a <c>&lt;title&gt;</c> (native SVG tooltip) with its bin's value range and count. The tooltips
/// appear when the bins carry one label each, or when the chart is given <see cref="Minimum"/> and
/// <see cref="Maximum"/> so it can derive each bin's span from its index; without either, the bars are untooltipped.
/// </remarks>
public class Histogram : ComponentBase {
	/// <summary>Bin frequencies in bin order.</summary>
	[Parameter]
	public IReadOnlyList<double> Bins { get; set; }

	/// <summary>
	/// When true, the chart stretches to the width of whatever holds it instead of small-multiple width.
	/// </summary>
	[Parameter]
	public bool Fluid { get; set; }

	/// <summary>Value-range minimum of the variable behind <see cref="Bins"/>.</summary>
	[Parameter]
	public double? Minimum { get; set; }

	/// <summary>Value-range maximum of the variable behind <see cref="Bins"/>.</summary>
	[Parameter]
	public double? Maximum { get; set; }

	/// <summary>
	/// Human-readable label for each bin, by index (e.g. a categorical variable's ordered category names).
	/// When supplied (and exactly one per bin), each bar's tooltip names its bin's label rather than deriving a numeric
	/// value span from the index, and so no longer needs <see cref="Minimum"/> and <see cref="Maximum"/>.
	/// </summary>
	[Parameter]
	public IReadOnlyList<string> BinLabels { get; set; }

	/// <summary>
	/// The accent color as a raw CSS variable reference, defaulting to the documented blue
	/// info status color.
	/// </summary>
	[Parameter]
	public string ColorVar { get; set; } = "var(--status-info)";

	/// <summary>
	/// Height in CSS pixels of the rendered chart.
	/// </summary>
	[Parameter]
	public int Height { get; set; } = 30;

	/// <summary>The noun completing "1 value" in the per-bar hover tooltip ("2,343 values").</summary>
	[Parameter]
	public string CountNoun { get; set; } = "value";

	/// <summary>
	/// The tallest bin must be positive, because BarHeight divides by Max.
	/// </summary>
	private bool HasData => this.Bins is { Count: > 0 } && this.Max > 0;

	private double Max => this.Bins is { Count: > 0 } ? this.Bins.Max() : 0;

	/// <summary>
	/// Each bin widens the viewBox by one slot. Example: 20 bins give a width of 200.
	/// </summary>
	private double ViewWidth => (this.Bins?.Count ?? 0) * SlotWidth;

	private double ViewHeight => 100;

	/// <summary>True when there is one label per bin, so each bar's tooltip can name its bin rather than a value range.</summary>
	private bool HasBinLabels => this.Bins is { Count: > 0 } && this.BinLabels?.Count == this.Bins.Count;

	/// <summary>
	/// Range tooltips need max &gt; min. Otherwise BinWidth would be zero or negative.
	/// </summary>
	private bool ShowTooltips => this.HasBinLabels || (this.Minimum is { } min && this.Maximum is { } max && max > min && this.Bins is { Count: > 0 });

	/// <summary>
	/// Example: min 0, max 100 and 10 bins give spans 10 wide.
	/// </summary>
	private double BinWidth => (this.Maximum!.Value - this.Minimum!.Value) / this.Bins!.Count;

	private string BinTitle(int index) => this.BinRangeLabel(index) + "\n" + this.BinCountLabel(index);

	private string BinRangeLabel(int index) {
		if (this.HasBinLabels)
			return this.BinLabels![index];

		double low = this.Minimum!.Value + index * this.BinWidth;
		// The last bin is closed on the right, so it must end at the true maximum rather than a recomputed sum.
		double high = index < this.Bins!.Count - 1 ? this.Minimum.Value + (index + 1) * this.BinWidth : this.Maximum!.Value;
		return StatFormatting.Number(low) + " – " + StatFormatting.Number(high);
	}

	private string BinCountLabel(int index) {
		// Fractional frequencies are truncated, not rounded, for the tooltip count.
		long count = (long)this.Bins![index];
		return StatFormatting.Count(count) + " " + (count == 1 ? this.CountNoun : this.CountNoun + "s");
	}

	/// <summary>
	/// The tallest bar reaches 96 of 100 units. Any nonzero bin gets at least 4 units so it stays
	/// visible. Example: with Max 200, a count of 1 would be 0.48, so it is raised to 4.
	/// </summary>
	private double BarHeight(double count) => count <= 0 ? 0 : Math.Max(count / this.Max * (this.ViewHeight - 4), 4);

	// Each bin owns a ten-unit slot: an 8.4-unit bar with 0.8 units of gap at each side, so neighboring bars separate.
	private const double SlotWidth = 10;
	/// <summary>
	/// The gap is split evenly, with half before each bar.
	/// </summary>
	private const double Gap = 1.6;

	private static string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		if (!this.HasData)
			return;

		builder.OpenElement(0, "svg");
		builder.AddAttribute(1, "class", "vv-hist " + (this.Fluid ? "vv-hist-fluid" : null));
		// With preserveAspectRatio "none", the fixed 100-unit height and the slot widths stretch
		// to the CSS size.
		builder.AddAttribute(2, "viewBox", $"0 0 {this.ViewWidth} {this.ViewHeight}");
		builder.AddAttribute(3, "preserveAspectRatio", "none");
		builder.AddAttribute(4, "style", $"--measure-color: {this.ColorVar}; height: {this.Height}px;");
		builder.AddAttribute(5, "role", "img");
		builder.AddAttribute(6, "aria-label", "Distribution histogram");

		for (int i = 0; i < this.Bins.Count; i++) {
			double barHeight = this.BarHeight(this.Bins[i]);
			builder.OpenElement(7, "rect");
			builder.AddAttribute(8, "x", Fmt(i * SlotWidth + Gap / 2));
			builder.AddAttribute(9, "y", Fmt(this.ViewHeight - barHeight));
			builder.AddAttribute(10, "width", Fmt(SlotWidth - Gap));
			builder.AddAttribute(11, "height", Fmt(barHeight));
			builder.AddAttribute(12, "rx", "1.5");
			builder.CloseElement();
		}

		// Hit areas are drawn after the bars so they sit on top. They span the whole slot, gaps
		// included, so hovering between bars still shows a tooltip.
		if (this.ShowTooltips) {
			for (int i = 0; i < this.Bins.Count; i++) {
				builder.OpenElement(13, "rect");
				builder.AddAttribute(14, "class", "vv-hist-hit");
				builder.AddAttribute(15, "x", Fmt(i * SlotWidth));
				builder.AddAttribute(16, "y", "0");
				builder.AddAttribute(17, "width", Fmt(SlotWidth));
				builder.AddAttribute(18, "height", Fmt(this.ViewHeight));
				builder.OpenElement(19, "title");
				builder.AddContent(20, this.BinTitle(i));
				builder.CloseElement();
				builder.CloseElement();
			}
		}

		builder.CloseElement();
	}
}
