using System.Globalization;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// A variable's range (Minimum to Maximum) as a track with a shaded box over the middle of its values
/// and a tick at the median. When exact quartiles are unavailable, the box is approximated around the median.
/// </summary>
/// <remarks>
/// Whenever exact quartile statistics are unavailable, the shaded range is derived in <c>BoxLow</c> and
/// <c>BoxHigh</c> from the median and the standard deviation. The shaded box spans
/// <c>(Median − 0.67 σ)</c> to <c>(Median + 0.7 σ)</c> and is clamped to the available minimum/maximum (≈50% of values).
/// When the median is missing, the minimum and maximum stand in for it. This is not the IQR.
/// </remarks>
public class BoxQuantileStrip : ComponentBase {
	/// <summary>
	/// Required, and read without null checks; every statistic inside it may still be null.
	/// </summary>
	[Parameter]
	public required SummaryStatistics Stats { get; set; }

	/// <summary>
	/// Override the accent color as a raw CSS variable reference. Defaults to the documented blue
	/// info status color.
	/// </summary>
	[Parameter]
	public string ColorVar { get; set; } = "var(--status-info)";

	/// <summary>
	/// Exact quartiles are used only when both are present. Otherwise the labels and tooltip
	/// describe the σ-based estimate.
	/// </summary>
	private bool UsesQuartiles => Stats.FirstQuartile is double && Stats.ThirdQuartile is double;

	/// <summary>
	/// Median is dereferenced unguarded. This only holds because BuildRenderTree returns early when
	/// Median is null.
	/// </summary>
	private string BoxRangeTitle => $"{LowLabel}: {StatFormatting.Number(this.BoxLow)}\nMedian: {StatFormatting.Number(this.Median!.Value)}\n{HighLabel}: {StatFormatting.Number(this.BoxHigh)}";

	private string LowLabel => UsesQuartiles ? "Q1 (25%)" : "Low (~25%)";

	private string HighLabel => UsesQuartiles ? "Q3 (75%)" : "High (~75%)";

	private string TooltipText => UsesQuartiles
		? "The shaded box spans the interquartile range, from the first quartile (25th percentile) to the third quartile (75th percentile), and the tick marks the median. Labels show the minimum, median, and maximum."
		: "Exact quartiles are unavailable, so the shaded box estimates the middle of the distribution from the median and standard deviation. The tick marks the median. Labels show the minimum, median, and maximum.";

	private double? Minimum => Stats.Minimum;

	private double? Maximum => Stats.Maximum;

	private double? Median => Stats.Median;

	/// <summary>
	/// Zero when either end is missing. That zero suppresses rendering, and it also protects the
	/// divisions in Pos and Width.
	/// </summary>
	private double Range => this.Maximum is { } max && this.Minimum is { } min ? max - min : 0;

	private double BoxLow {
		get {
			if (Stats.FirstQuartile is { } firstQuartile)
				return firstQuartile;

			// Example: median 50 and σ 10 give a low of 43.3, and BoxHigh gives 57. A missing σ
			// counts as 0, which collapses the box to the median.
			double low = (this.Median ?? this.Minimum.GetValueOrDefault()) - 0.67 * Stats.StandardDeviation.GetValueOrDefault();
			// A missing bound is replaced by the value itself, so that side goes unclamped.
			return Math.Clamp(low, this.Minimum ?? low, this.Maximum ?? low);
		}
	}

	private double BoxHigh {
		get {
			if (Stats.ThirdQuartile is { } thirdQuartile)
				return thirdQuartile;

			double high = (this.Median ?? this.Maximum.GetValueOrDefault()) + 0.7 * Stats.StandardDeviation.GetValueOrDefault();
			return Math.Clamp(high, this.Minimum ?? high, this.Maximum ?? high);
		}
	}

	/// <summary>
	/// Maps a value to its percent offset along the track, clamped to the track. Example: with min
	/// 10, max 30 and value 15, the result is "25%". Invariant culture keeps the CSS decimal point
	/// a dot.
	/// </summary>
	private string Pos(double value) => (Math.Clamp((value - this.Minimum!.Value) / this.Range, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";

	/// <summary>
	/// Example: with a box from 15 to 20 on a range of 20, the width is "25%".
	/// </summary>
	private string Width(double low, double high) => (Math.Clamp((high - low) / this.Range, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		// Without a positive range or a median, nothing can be placed, so the component renders
		// nothing.
		if (this.Range <= 0 || this.Median is null)
			return;

		double median = this.Median.Value;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vv-box");
		builder.AddAttribute(2, "style", $"--measure-color: {this.ColorVar};");

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "vv-box-track");
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "vv-box-range");
		builder.AddAttribute(7, "style", $"left: {this.Pos(this.BoxLow)}; width: {this.Width(this.BoxLow, this.BoxHigh)};");
		builder.AddAttribute(8, "title", this.BoxRangeTitle);
		builder.CloseElement();
		// The literal spaces mirror the whitespace the markup template would emit between
		// elements.
		builder.AddMarkupContent(9, " ");
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "vv-box-median");
		builder.AddAttribute(12, "style", $"left: {this.Pos(median)};");
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(13, " ");

		builder.OpenElement(14, "div");
		builder.AddAttribute(15, "class", "vv-box-labels");
		builder.OpenElement(16, "span");
		builder.AddContent(17, StatFormatting.Number(this.Minimum!.Value));
		builder.CloseElement();
		builder.AddMarkupContent(18, " ");
		builder.OpenElement(19, "span");
		builder.AddAttribute(20, "class", "vv-box-label-median");
		builder.AddAttribute(21, "style", $"left: {this.Pos(median)};");
		builder.AddContent(22, StatFormatting.Number(median));
		builder.CloseElement();
		builder.AddMarkupContent(23, " ");
		builder.OpenElement(24, "span");
		builder.AddContent(25, StatFormatting.Number(this.Maximum!.Value));
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(26, " ");

		builder.OpenElement(27, "span");
		builder.AddAttribute(28, "class", "vv-box-info");
		builder.AddAttribute(29, "title", this.TooltipText);
		builder.OpenComponent<FluentIcon<Icons.Regular.Size20.Info>>(30);
		builder.AddComponentParameter(31, "Value", new Icons.Regular.Size20.Info());
		builder.AddComponentParameter(32, "Width", "14px");
		builder.AddComponentParameter(33, "Color", (Color?)Color.Neutral);
		builder.CloseComponent();
		builder.CloseElement();

		builder.CloseElement();
	}
}
