using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// A two-column summary-statistics table for a variable, optimised for
/// a sidebar context. Label on the left, value on the right, compact
/// padding, no table chrome. Reads data from the supplied
/// <see cref="VariableRowModel"/>.
///
/// The set of rows depends on the variable's measure: numeric variables
/// show min/max/mean/median/mode/std-dev plus counts; categorical
/// (nominal/ordinal) variables show category count, mode category, and
/// the share of valid values that the mode accounts for.
/// </summary>
public class StatsGrid : ComponentBase
{
	[Parameter]
	public required VariableRowModel Row { get; set; }

	protected override void OnParametersSet()
	{
		// Cells is rebuilt on every parameter set so rows from a previous Row never carry over
		// into the new one.
		Cells = new List<StatCell>();
		var stats = Row.Stats;
		if (stats is null)
		{
			// With no stats, Cells stays empty, and the render shows the still-being-calculated
			// message instead of a grid.
			return;
		}

		if (Row.ValidCount is long valid)
		{
			Add("Valid N", StatFormatting.Count(valid));
		}

		if (Row.MissingCount is long missing)
		{
			var value = StatFormatting.Count(missing);
			if (Row.MissingFraction is double frac)
			{
				value += " (" + StatFormatting.Percent(frac) + ")";
			}
			Add("Missing", value);
		}

		// Visual gap before the type-specific rows so the table reads
		// as counts above and stats below.
		Add(string.Empty, string.Empty);

		// Once stats exist, the separator row is always added, so Cells is never empty and the
		// grid renders even if no figure is available.
		if (MeasureTaxonomy.IsNumeric(Row.Measure) || Row.Group == MeasureGroup.Text)
		{
			AddNumber("Min", stats.Minimum);
			AddNumber("Max", stats.Maximum);
			AddNumber("Mean", stats.Mean);
			AddNumber("Median", stats.Median);
			AddNumber("Mode", stats.Mode);
			AddNumber("Std dev", stats.StandardDeviation);
		}

		// The date range is shown only when both bounds are present. This check is independent of
		// the measure, so these rows can follow the numeric rows.
		if (stats.TemporalMinimum is { } min && stats.TemporalMaximum is { } max)
		{
			Add("Min", TemporalSummary.Display(min));
			Add("Max", TemporalSummary.Display(max));
			// Same gap separator as the count rows above.
			Add(string.Empty, string.Empty);
		}

		if (MeasureTaxonomy.IsCategorical(Row.Measure))
		{
			var categories = stats.ValidCategoryStatistics;
			if (categories is { Count: > 0 })
			{
				Add("Categories", StatFormatting.Count(categories.Count));
				var top = Row.TopCategory;
				if (top is not null)
				{
					Add("Mode", Row.CategoryLabel(top.Notation));
					// The share is the mode's frequency over the valid category total. The
					// positive check keeps this from dividing by zero.
					if (Row.ValidCategoryTotal > 0)
					{
						Add("Mode share", StatFormatting.Percent(top.Frequency / Row.ValidCategoryTotal));
					}
				}
			}
		}
	}

	private void Add(string label, string value)
		=> Cells.Add(new StatCell(label, value));

	/// <summary>
	/// A null figure drops its row entirely rather than showing a blank value.
	/// </summary>
	private void AddNumber(string label, double? value)
	{
		if (value is double v)
		{
			Add(label, StatFormatting.Number(v));
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Cells is empty only when stats were null.
		if (Cells.Count > 0)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "vv-stats-grid");
			foreach (var cell in Cells)
			{
				builder.OpenElement(2, "div");
				builder.AddAttribute(3, "class", "vv-stat-cell");
				builder.OpenElement(4, "span");
				builder.AddAttribute(5, "class", "vv-stat-label");
				builder.AddContent(6, cell.Label);
				builder.CloseElement();
				// The space keeps label and value apart when the text is read or copied without
				// styling.
				builder.AddMarkupContent(7, " ");
				builder.OpenElement(8, "span");
				builder.AddAttribute(9, "class", "vv-stat-value");
				builder.AddContent(10, cell.Value);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			return;
		}

		builder.AddMarkupContent(11, "<div class=\"vv-stats-empty\">Summary statistics are still being calculated.</div>");
	}

	private readonly record struct StatCell(string Label, string Value);
	private List<StatCell> Cells { get; set; } = new();
}
