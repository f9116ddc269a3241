/*
 * Renders a settings button that opens a popover, built by hand from a RenderTreeBuilder. The only
 * local state is isOpen: the button flips it, the backdrop clears it, and each settings entry
 * clears it before delegating to Shell. The theme service is looked up optionally at
 * initialization, and its ThemeChanged event triggers a re-render until Dispose unsubscribes. The
 * popover shows a three-way theme selector that highlights the current mode. Below it come an
 * application-settings entry and, only when Shell reports an open file, a file-settings entry.
 */
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System;
using System.Threading.Tasks;

using ThemeMode = Renbetra.Data.CommandContracts.Options.ThemeMode;

using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;

namespace ZentaNex.DesktopBlazor.Controls;

/// <summary>
/// The gear button and its popover: appearance first, then the two
/// settings invocations.
/// </summary>
public class OptionsPopover : ComponentBase, IDisposable
{
    /// <summary>
    /// Null when no provider or no ThemeApplicationService is available; every use checks for null,
    /// so the theme buttons still render but do nothing and none is highlighted.
    /// </summary>
    private ThemeApplicationService? themeApplication;
    /// <summary>
    /// Controls whether the backdrop and popover render; it starts false, so the menu starts
    /// closed.
    /// </summary>
    private bool isOpen;

    [CascadingParameter]
    public Shell? Shell { get; set; }

    /// <summary>
    /// Resolving through the provider lets a missing registration give null, where injecting the
    /// service type directly would fail when the component is created.
    /// </summary>
    [Inject]
    public IServiceProvider? ServiceProvider { get; set; }

    protected override void OnInitialized()
    {
        // GetService returns null for an unregistered type, and the as-cast also yields null on a
        // type mismatch.
        themeApplication = ServiceProvider?.GetService(typeof(ThemeApplicationService))
            as ThemeApplicationService;
        if (themeApplication != null)
        {
            // The service now holds a reference to this component, and Dispose removes the handler
            // so callbacks stop once the component is gone.
            themeApplication.ThemeChanged += OnThemeChanged;
        }
    }

    /// <summary>
    /// Blazor calls this when the component leaves the tree because the class implements
    /// IDisposable.
    /// </summary>
    public void Dispose()
    {
        if (themeApplication != null)
        {
            themeApplication.ThemeChanged -= OnThemeChanged;
        }
    }

    private void OnThemeChanged()
    {
        // InvokeAsync runs StateHasChanged on the renderer's dispatcher whatever thread raised the
        // event; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Blazor re-renders after an EventCallback handler runs, so flipping the flag is enough to
    /// show or hide the popover.
    /// </summary>
    private void Toggle()
    {
        isOpen = !isOpen;
    }

    private void CloseMenu()
    {
        isOpen = false;
    }

    /// <summary>
    /// Example: with CurrentTheme Dark, the Dark button gets "segment active"; a null service makes
    /// the comparison false, so every button gets "segment".
    /// </summary>
    private string SegmentClass(ThemeMode mode)
    {
        return themeApplication?.CurrentTheme == mode
            ? "segment active"
            : "segment";
    }

    /// <summary>
    /// The render that follows the handler calls SegmentClass again, so the highlight reflects
    /// CurrentTheme after this await.
    /// </summary>
    private async Task SetThemeAsync(ThemeMode mode)
    {
        if (themeApplication != null)
        {
            await themeApplication.SetThemeAsync(mode);
        }
    }

    private async Task ShowAppSettingsAsync()
    {
        // Cleared before the await, so the render Blazor runs when the handler yields already
        // hides the popover while Shell works.
        isOpen = false;
        if (Shell != null)
        {
            await Shell.ShowAppSettingsAsync();
        }
    }

    private async Task ShowFileSettingsAsync()
    {
        // Same order as for application settings: the menu closes first, then Shell is called.
        isOpen = false;
        if (Shell != null)
        {
            await Shell.ShowFileSettingsAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell-popover-host");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        // The active class and aria-expanded both mirror isOpen, so the pressed look and the
        // accessibility state stay in step.
        builder.AddAttribute(4, "class", isOpen ? "icon-button active" : "icon-button");
        builder.AddAttribute(5, "title", "Settings");
        builder.AddAttribute(6, "aria-haspopup", "true");
        builder.AddAttribute(7, "aria-expanded", isOpen ? "true" : "false");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.OpenComponent<FluentIcon<Icons.Regular.Size20.Settings>>(9);
        builder.AddComponentParameter(10, "Value", new Icons.Regular.Size20.Settings());
        builder.AddComponentParameter(11, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(12, "CustomColor", "currentColor");
        builder.CloseComponent();
        builder.CloseElement();

        if (isOpen)
        {
            // Exists only while open; a click on it calls CloseMenu.
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "shell-popover-backdrop");
            builder.AddAttribute(16, "aria-label", "Close settings menu");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "shell-popover");
            builder.AddAttribute(20, "style", "width: 264px; padding: 12px; gap: 8px;");
            builder.AddMarkupContent(21, "<span class=\"menu-group-header\" style=\"padding: 0;\">Appearance</span>");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "segmented");
            builder.AddAttribute(24, "role", "group");
            builder.AddAttribute(25, "aria-label", "Appearance");

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", SegmentClass(ThemeMode.System));
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => SetThemeAsync(ThemeMode.System)));
            builder.AddContent(30, "System");
            builder.CloseElement();

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "class", SegmentClass(ThemeMode.Dark));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => SetThemeAsync(ThemeMode.Dark)));
            builder.AddContent(35, "Dark");
            builder.CloseElement();

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", SegmentClass(ThemeMode.Light));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => SetThemeAsync(ThemeMode.Light)));
            builder.AddContent(40, "Light");
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(41, "<div class=\"popover-divider\"></div>");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "menu-entries");

            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "menu-entry");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAppSettingsAsync));
            builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Desktop>>(48);
            builder.AddComponentParameter(49, "Value", new Icons.Regular.Size16.Desktop());
            builder.AddComponentParameter(50, "Color", (Color?)Color.Custom);
            builder.AddComponentParameter(51, "CustomColor", "currentColor");
            builder.AddComponentParameter(52, "Class", "menu-entry-icon");
            builder.CloseComponent();
            // Markup content is inserted as raw HTML, unencoded, so these strings must stay fixed
            // text.
            builder.AddMarkupContent(53,
                "<span class=\"menu-entry-text\"><span class=\"menu-entry-label\">Application settings...</span>\r\n"
                + "                        <span class=\"menu-entry-hint\">Appearance, documents, and updates</span></span>");
            builder.CloseElement();

            // A null Shell counts as no open file, which leaves only the application-settings
            // entry.
            if (Shell?.HasOpenFile ?? false)
            {
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "type", "button");
                builder.AddAttribute(56, "class", "menu-entry");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowFileSettingsAsync));
                builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Document>>(58);
                builder.AddComponentParameter(59, "Value", new Icons.Regular.Size16.Document());
                builder.AddComponentParameter(60, "Color", (Color?)Color.Custom);
                builder.AddComponentParameter(61, "CustomColor", "currentColor");
                builder.AddComponentParameter(62, "Class", "menu-entry-icon");
                builder.CloseComponent();
                builder.AddMarkupContent(63,
                    "<span class=\"menu-entry-text\"><span class=\"menu-entry-label\">File settings...</span>\r\n"
                    + "                            <span class=\"menu-entry-hint\">Languages and metadata profiles</span></span>");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
