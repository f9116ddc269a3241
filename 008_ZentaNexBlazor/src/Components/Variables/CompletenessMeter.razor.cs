using System.Globalization;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// How much of a variable's data is valid, as a bar that fills to the valid fraction with the
/// muted rest marking how much is missing.
/// </summary>
/// <remarks>
/// A variable whose statistics have not been computed yet shows a pending bar rather than
/// <c>0% valid</c>, which would misread "not yet analyzed" as "entirely missing".
/// </remarks>
public class CompletenessMeter : ComponentBase {
	/// <summary>
	/// Required. Which of the three states renders depends on HasStatistics and Total.
	/// </summary>
	[Parameter]
	public required VariableRowModel Row { get; set; }

	/// <summary>When true, the "% valid" / "N missing" caption below the bar is omitted.</summary>
	[Parameter]
	public bool HideLabel { get; set; }

	/// <summary>
	/// Clamped, with one decimal place. Example: 0.4567 becomes "45.7%".
	/// </summary>
	private static string WidthPercent(double fraction) => (Math.Clamp(fraction, 0, 1) * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

	private string MissingText() {
		// A null missing count is read as 0, which yields "all valid".
		long missing = this.Row.MissingCount.GetValueOrDefault();
		return missing <= 0 ? "all valid" : StatFormatting.Count(missing) + " missing";
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		// A fixed 35% pending fill stands in until statistics exist.
		if (!this.Row.HasStatistics) {
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "vv-meter");
			builder.AddMarkupContent(2, "<div class=\"vv-meter-track\"><div class=\"vv-meter-fill vv-meter-fill-pending\" style=\"width: 35%;\"></div></div>");
			if (!this.HideLabel)
				builder.AddMarkupContent(3, "<div class=\"vv-meter-caption\"><span class=\"vv-meter-pending-text\">Calculating…</span></div>");
			builder.CloseElement();
			return;
		}

		// A null or zero total draws an empty track, so there is no fraction to show.
		if (this.Row.Total is null or 0) {
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "vv-meter");
			builder.AddMarkupContent(6, "<div class=\"vv-meter-track\"></div>");
			if (!this.HideLabel)
				builder.AddMarkupContent(7, "<div class=\"vv-meter-caption\"><span class=\"vv-meter-missing\">no values</span></div>");
			builder.CloseElement();
			return;
		}

		// A null fraction renders as an empty bar.
		double validFraction = this.Row.ValidFraction.GetValueOrDefault();
		bool mostlyMissing = this.Row.IsMostlyMissing;

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "vv-meter");

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "vv-meter-track");
		builder.OpenElement(12, "div");
		builder.AddAttribute(13, "class", "vv-meter-fill vv-meter-fill-ok");
		builder.AddAttribute(14, "style", $"width: {WidthPercent(validFraction)};");
		builder.CloseElement();
		builder.CloseElement();

		if (!this.HideLabel) {
			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "vv-meter-caption");
			builder.OpenElement(17, "span");
			builder.AddAttribute(18, "class", mostlyMissing ? "vv-meter-valid-warn" : "vv-meter-valid");
			builder.AddContent(19, StatFormatting.Percent(validFraction));
			builder.CloseElement();
			builder.AddMarkupContent(20, " ");
			builder.OpenElement(21, "span");
			builder.AddAttribute(22, "class", "vv-meter-missing");
			builder.AddContent(23, this.MissingText());
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
	}
}
