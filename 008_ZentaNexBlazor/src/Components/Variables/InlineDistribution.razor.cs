using Renbetra.Catalog.Domain;
using ZentaNex.Blazor.Helpers;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// The distribution of a variable's values: a histogram for numeric and date variables, a stacked
/// category bar for categorical ones.
/// </summary>
/// <remarks>
/// <para>
/// Dates bin-count exactly like numeric variables, so the same histogram serves them. Categorical
/// measures are tallied from their category frequencies, because a bin histogram of codes is
/// meaningless for an unordered set of values.
/// </para>
/// <para>
/// Unique keys and free text have no meaningful distribution of their own, so they show a short note
/// in place of one. Any other variable without a distribution shows nothing.
/// </para>
/// </remarks>
public class InlineDistribution : ComponentBase {
	/// <summary>
	/// Required. The measure and its statistics decide which of the four outputs renders.
	/// </summary>
	[Parameter]
	public required VariableRowModel Row { get; set; }

	/// <summary>
	/// Checked before categories, so the histogram wins when both conditions hold.
	/// </summary>
	private bool ShowHistogram => (MeasureTaxonomy.IsNumeric(this.Row.Measure) || this.Row.Group == MeasureGroup.Date) && this.Row.Stats?.Histogram is { Count: > 0 };

	private bool ShowCategories => MeasureTaxonomy.IsCategorical(this.Row.Measure) && this.Row.Stats?.ValidCategoryStatistics is { Count: > 0 };

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		if (this.ShowHistogram) {
			builder.OpenComponent<Histogram>(0);
			// Neither labels nor a range are passed, so these bars show no hover tooltips.
			builder.AddComponentParameter(1, "Bins", (IReadOnlyList<double>)this.Row.Stats!.Histogram);
			builder.AddComponentParameter(2, "ColorVar", this.Row.ColorVar);
			builder.AddComponentParameter(3, "Height", 30);
			builder.CloseComponent();
			return;
		}

		if (this.ShowCategories) {
			builder.OpenComponent<StackedCategoryBar>(4);
			builder.AddComponentParameter(5, "Row", this.Row);
			builder.AddComponentParameter(6, "ShowLegend", true);
			builder.CloseComponent();
			return;
		}

		// Reached only when neither chart applies.
		if (this.Row.Measure == Measure.Id) {
			builder.AddMarkupContent(7, "<span class=\"vv-inline-note\">unique key</span>");
			return;
		}

		if (this.Row.Measure == Measure.Text)
			builder.AddMarkupContent(8, "<span class=\"vv-inline-note\">free text</span>");
	}
}
