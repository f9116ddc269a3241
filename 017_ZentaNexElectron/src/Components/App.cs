/*
 * Builds the whole host HTML page by hand as a render tree, with no Razor markup. The head holds
 * the meta tags, the stylesheets and a `HeadOutlet`. The body holds the interactive `Routes` root,
 * the error banner, the Blazor script and the inline `renbetraShell` helpers. `HeadOutlet` and
 * `Routes` use interactive server rendering with prerendering off, so every connector below
 * `Routes` first renders on a live circuit. The connectors then call the helpers from their
 * after-render hooks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Electron.Components;

/// <summary>
/// The host page: bundled stylesheets, the interactive shell root, and the script helpers the connectors call.
/// </summary>
public class App : ComponentBase
{
	/// <summary>
	/// The `&lt;base href="/"&gt;` makes every relative `_content/` and `_framework/` path below
	/// resolve from the site root, whatever the current route is.
	/// </summary>
	private const string MetaMarkup = """
		<meta charset="utf-8">
		    <meta name="viewport" content="width=device-width, initial-scale=1.0">
		    <base href="/">
		    
		""";

	/// <summary>
	/// These sheets come before the component-scoped bundle added in `BuildRenderTree`. Their rules
	/// therefore lose ties of equal specificity to that bundle and to the trailing sheets.
	/// </summary>
	private const string LeadingStylesheetsMarkup = """
		<title>ZentaNex</title>
		    <link href="_content/Microsoft.FluentUI.AspNetCore.Components/css/default-fuib.css" rel="stylesheet">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/design-tokens.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/fast-compat.css">
		    
		""";

	/// <summary>
	/// These load after the scoped bundle, so the app, view and third-party sheets here win ties of
	/// equal specificity. The favicon link also lives in this block.
	/// </summary>
	private const string TrailingStylesheetsMarkup = """

		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/app.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/dialog-chrome.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/shell.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/metadata-form.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/variables-view.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/curation-view.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/analysis-view.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/workbook-editor.css">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/css/profile-editor.css">
		    <link rel="icon" type="image/png" href="_content/ZentaNex.Blazor/favicon.png">
		    <link href="_content/BlazorDatasheet/sheet-styles.css" rel="stylesheet">
		    <link rel="stylesheet" href="_content/ZentaNex.Blazor/lib/leaflet/leaflet.css">
		    
		""";

	private const string SafeAreaMarkup = """


		    <div class="status-bar-safe-area"></div>

		    
		""";

	/// <summary>
	/// The Blazor runtime reveals the element with id `blazor-error-ui` on an unhandled error.
	/// `blazor.web.js` starts that runtime and the interactive circuit.
	/// </summary>
	private const string ErrorUiMarkup = """
		<div id="blazor-error-ui" data-nosnippet>
		        An unhandled error has occurred. Please exit and restart the application.
		    </div>

		    <script src="_framework/blazor.web.js"></script>
		    
		""";

	/// <summary>
	/// The renbetraShell helpers must be defined before the connectors render; connectors call them
	/// by these exact names, so renames must happen on both sides.
	/// </summary>
	private const string ScriptsMarkup = """
		<script>
		        window.renbetraShell = {
		            isFluentThemeReady: function () {
		                return typeof Blazor !== "undefined" && typeof Blazor.theme !== "undefined";
		            },
		            // Headless verification runs only: lets the capture tooling dispatch a menu command, since the
		            // native menu is out of reach. The promise settles when the command's flow finishes, so callers
		            // that open a dialog must not await it.
		            installHeadlessHook: function (connector) {
		                window.renbetraDebug = {
		                    menu: function (commandId, argument) {
		                        return connector.invokeMethodAsync("MenuAsync", commandId, argument ?? null);
		                    }
		                };
		            },
		            // Keeps the window from closing over unsaved changes. Electron cancels a close (the close button,
		            // Alt+F4, or Cmd+Q) when beforeunload returns a value; the connector then runs File > Exit, which
		            // offers to save or discard. allowClose lets an update restart through once changes are settled.
		            unsavedChanges: false,
		            closeAllowed: false,
		            installCloseGuard: function (connector) {
		                window.addEventListener("beforeunload", function (event) {
		                    if (!window.renbetraShell.unsavedChanges || window.renbetraShell.closeAllowed) {
		                        return;
		                    }
		                    event.preventDefault();
		                    event.returnValue = false;
		                    connector.invokeMethodAsync("CloseRequestedAsync");
		                });
		            },
		            setUnsavedChanges: function (value) {
		                window.renbetraShell.unsavedChanges = value;
		            },
		            allowClose: function () {
		                window.renbetraShell.closeAllowed = true;
		            }
		        };
		    </script>
		    <script src="_content/BlazorDatasheet/blazor-datasheet.js" type="text/javascript"></script>
		    <script src="_content/ZentaNex.Blazor/interop.js"></script>
		    <script src="/js/Sortable.min.js"></script>
		    <script src="_content/ZentaNex.Blazor/lib/leaflet/leaflet.js"></script>
		    <script src="_content/ZentaNex.Blazor/js/geoControl.js"></script>
		""";

	/// <summary>
	/// The sequence numbers are literal and rise in source order so that Blazor's diff can match
	/// frames between renders. Keep them constant when editing, and never compute them at runtime.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
		builder.OpenElement(1, "html");
		builder.AddAttribute(2, "lang", "en");

		builder.OpenElement(3, "head");
		builder.AddMarkupContent(4, MetaMarkup);
		builder.AddMarkupContent(5, LeadingStylesheetsMarkup);
		builder.OpenElement(6, "link");
		// `Assets` maps the logical name of the scoped-styles bundle to the URL the app actually
		// serves. That is why this link is built as an element and not written into the constant
		// markup.
		builder.AddAttribute(7, "href", Assets["ZentaNex.styles.css"]);
		builder.AddAttribute(8, "rel", "stylesheet");
		builder.CloseElement();
		builder.AddMarkupContent(9, TrailingStylesheetsMarkup);
		// `HeadOutlet` shares the interactive, non-prerendered mode with `Routes`. Without it,
		// titles and head content set by interactive pages could not update this head.
		builder.OpenComponent<HeadOutlet>(10);
		builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
		builder.CloseComponent();
		builder.CloseElement();

		builder.AddMarkupContent(11, "\r\n\r\n");

		builder.OpenElement(12, "body");
		// This is only the initial theme attribute. `Routes` applies the startup theme after its
		// first render.
		builder.AddAttribute(13, "data-theme", "dark");
		builder.OpenComponent<Routes>(14);
		// With `prerender: false`, no static pass runs. `OnAfterRenderAsync` in the connectors
		// runs once with a connected JS runtime, which the interop calls need.
		builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
		builder.CloseComponent();
		builder.AddMarkupContent(15, SafeAreaMarkup);
		builder.AddMarkupContent(16, ErrorUiMarkup);
		// The helper block is last in the body, after the Blazor script and before the library
		// scripts.
		builder.AddMarkupContent(17, ScriptsMarkup);
		builder.CloseElement();

		builder.CloseElement();
	}
}
