/*
 * Forms the interactive root. The update notifier sits outside `DatasetsLicenseGate`. The
 * native-menu and close-guard connectors, the optional headless hook and the router are passed to
 * the gate as its child content. The startup theme is applied once, after the first render. Routes
 * are discovered in the desktop pages assembly and the interaction assembly, and each found page
 * is shown in `MainLayout`.
 */
using ZentaNex.Blazor.Components.Layout;
using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Controls;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using RouteData = Microsoft.AspNetCore.Components.RouteData;

namespace ZentaNex.Electron.Components;

/// <summary>
/// The interactive root: update notices outside the license gate, the native connectors and the router inside it.
/// </summary>
public class Routes : ComponentBase
{
	[Inject]
	private ThemeApplicationService ThemeApplication { get; set; } = default!;

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!firstRender)
		{
			return;
		}

		// This runs only once, after the first render, when the circuit and JS runtime exist, and
		// not on later re-renders.
		await ThemeApplication.ApplyStartupThemeAsync();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Placed outside the gate's `ChildContent`, so whether it renders does not depend on what
		// the gate does with its content.
		builder.OpenComponent<UpdateNotificationConnector>(0);
		builder.CloseComponent();
		builder.AddMarkupContent(1, "\r\n");
		builder.OpenComponent<DatasetsLicenseGate>(2);
		builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderGatedContent);
		builder.CloseComponent();
	}

	private void RenderGatedContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<NativeMenuConnector>(4);
		builder.CloseComponent();
		builder.AddMarkupContent(5, "\r\n    ");
		builder.OpenComponent<CloseGuardConnector>(6);
		builder.CloseComponent();
		// The headless hook is added only when `HeadlessMode` is enabled. Other runs never expose
		// the `renbetraDebug.menu` entry point.
		if (HeadlessMode.IsEnabled)
		{
			builder.OpenComponent<HeadlessCommandConnector>(7);
			builder.CloseComponent();
		}
		builder.OpenComponent<Router>(8);
		builder.AddComponentParameter(9, "AppAssembly", typeof(LocalCatalogRecordView).Assembly);
		// Pages defined in the interaction assembly are routable too, alongside those in the
		// assembly holding `LocalCatalogRecordView`.
		builder.AddComponentParameter(10, "AdditionalAssemblies", new[] { typeof(IInteractionService).Assembly });
		builder.AddAttribute(11, "Found", (RenderFragment<RouteData>)RenderFound);
		builder.CloseComponent();
	}

	private static RenderFragment RenderFound(RouteData routeData) => builder =>
	{
		builder.OpenComponent<RouteView>(12);
		builder.AddComponentParameter(13, "RouteData", routeData);
		builder.AddComponentParameter(14, "DefaultLayout", typeof(MainLayout));
		builder.CloseComponent();
		builder.AddMarkupContent(15, "\r\n            ");
		builder.OpenComponent<FocusOnNavigate>(16);
		builder.AddComponentParameter(17, "RouteData", routeData);
		// After each navigation, focus moves to the page's first `h1`.
		builder.AddComponentParameter(18, "Selector", "h1");
		builder.CloseComponent();
	};
}
