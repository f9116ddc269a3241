using System.Globalization;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// Every valid category as one bar: the most common categories in distinct shades of the accent
/// color, then a single combined "Other" segment for the rest.
/// </summary>
/// <remarks>
/// Shades derive the distinction from one color rather than spending the semantic palette on
/// category identity.
/// </remarks>
public class StackedCategoryBar : ComponentBase {
	/// <summary>
	/// At most five named segments. Everything beyond them folds into "Other".
	/// </summary>
	private const int TopCount = 5;

	/// <remarks>
	/// When true, a compact legend naming the most common categories sits beneath the bar.
	/// </remarks>
	[Parameter]
	public bool ShowLegend { get; set; } = true;

	[Parameter]
	public required VariableRowModel Row { get; set; }

	protected override void OnParametersSet() {
		// Reset on every parameter change, so a row without categories does not keep the previous
		// row's segments.
		Segments = [];
		LegendNames = [];

		List<CategoryStatistic> categories = this.Row.Stats?.ValidCategoryStatistics;
		if (categories is not { Count: > 0 })
			return;

		// Fractions divide by the row's valid total, not by the sum of the listed frequencies.
		// Percent clamps each one at render.
		double total = this.Row.ValidCategoryTotal;
		if (total <= 0)
			return;

		// OrderByDescending is stable, so tied categories keep their input order.
		List<CategoryStatistic> ordered = [.. categories.OrderByDescending(category => category.Frequency)];
		List<CategoryStatistic> top = [.. ordered.Take(TopCount)];

		for (int i = 0; i < top.Count; i++) {
			CategoryStatistic category = top[i];
			Segments.Add(new Segment(i, this.Row.CategoryLabel(category.Notation), category.Frequency / total, (long)category.Frequency));
		}

		// Example: 8 categories give "Other (3)" at index 5, drawn at opacity 0.32.
		if (ordered.Count > TopCount) {
			int otherCount = ordered.Count - TopCount;
			double otherFrequency = ordered.Skip(TopCount).Sum(category => category.Frequency);
			Segments.Add(new Segment(TopCount, $"Other ({otherCount})", otherFrequency / total, (long)otherFrequency));
		}

		// The legend names only the top three categories, even when five are shaded.
		LegendNames = [.. top.Take(3).Select(category => this.Row.CategoryLabel(category.Notation))];
	}

	// One tint per ranked segment; an index beyond the list reuses the last tint.
	private static readonly double[] Opacities = [1.0, 0.82, 0.64, 0.5, 0.4, 0.32, 0.26];

	private List<Segment> Segments { get; set; } = [];
	private List<string> LegendNames { get; set; } = [];

	private static string Percent(double fraction) => (Math.Clamp(fraction, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";

	private static string Opacity(int index) {
		// Example: index 9 falls past the seven tints and uses 0.26.
		double opacity = index < Opacities.Length ? Opacities[index] : Opacities[^1];
		return opacity.ToString("0.##", CultureInfo.InvariantCulture);
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		// An empty Segments list means no usable categories or no positive total, so nothing
		// renders.
		if (Segments.Count == 0)
			return;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vv-stack");
		builder.AddAttribute(2, "style", $"--measure-color: {this.Row.ColorVar};");

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "vv-stack-bar");
		foreach (Segment segment in Segments) {
			builder.OpenElement(5, "span");
			builder.AddAttribute(6, "class", "vv-stack-seg");
			builder.AddAttribute(7, "style", $"width: {Percent(segment.Fraction)}; opacity: {Opacity(segment.Index)};");
			builder.AddAttribute(8, "title", $"{segment.Label} ({StatFormatting.Count(segment.Count)})");
			builder.CloseElement();
		}
		builder.CloseElement();

		if (this.ShowLegend && LegendNames.Count > 0) {
			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "vv-stack-legend");
			builder.AddContent(11, string.Join(", ", LegendNames));
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	private readonly record struct Segment(int Index, string Label, double Fraction, long Count);
}
