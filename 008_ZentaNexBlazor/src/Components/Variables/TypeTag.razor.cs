using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// The small coloured type pill rendered next to a variable's name in
/// the variable list and at the top of the detail panel. A leading
/// dot picks up the per-measure colour and the label is the
/// human-readable name from <see cref="MeasureTaxonomy"/>.
/// </summary>
public class TypeTag : ComponentBase
{
	[Parameter]
	public Measure Measure { get; set; }

	/// <summary>
	/// The tag keeps no state and renders from the Measure parameter alone.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "span");
		builder.AddAttribute(1, "class", "vv-type-tag");
		// The colour is passed as a CSS custom property, so the stylesheet decides how the dot and
		// label use it.
		builder.AddAttribute(2, "style", "--measure-color: " + MeasureVisuals.ColorVar(Measure) + ";");
		builder.AddMarkupContent(3, "<span class=\"vv-type-dot\"></span> ");
		builder.OpenElement(4, "span");
		builder.AddAttribute(5, "class", "vv-type-label");
		builder.AddContent(6, MeasureTaxonomy.Label(Measure));
		builder.CloseElement();
		builder.CloseElement();
	}
}
