using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Dialogs;

/// <summary>
/// A drawer whose header close and footer Done both raise Closed, with a Reset control and a
/// per-kind foot note.
/// </summary>
public class OptionsDrawer : ComponentBase
{
    [Parameter]
    public string AriaLabel { get; set; } = "Options";

    [Parameter]
    // The current format as its detail label, or empty for a CSV.
    public string FormatLabel { get; set; } = string.Empty;

    [Parameter]
    public int ChangedCount { get; set; }

    /// <summary>
    /// What the viewer shows about its own data — an encoding reading, possibly a
    /// guess — stands in a drawer about writing data out, so the note is per kind.
    /// </summary>
    [Parameter]
    public required string FootNote { get; set; }

    [Parameter]
    public EventCallback ResetRequested { get; set; }

    /// <summary>
    /// Close is not a neutral affordance: the viewer reads the dialog's changed count to
    /// decide whether to show its "Save changes?" prompt, so handing this to anything but
    /// the drawer's close paths — the header close button and the footer Done button — would
    /// silently discard edits the prompt exists to protect.
    /// </summary>
    [Parameter]
    public EventCallback Closed { get; set; }

    /// <summary>The dialog's format fields and decoding submenu.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    private ElementReference closeButton;

    /// <summary>
    /// Runs once on first render because the element reference is only bound after the DOM exists.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Escape closes this drawer (the menu binds its key), so focus has to move
            // in or keyboard users press a dead key. Going to the close control rather
            // than the subject's first parameter keeps every shape's drawer reachable by default.
            await closeButton.FocusAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-drawer");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", AriaLabel);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dlg-drawer-head");
        builder.AddMarkupContent(6, "<span class=\"dlg-drawer-title\">Options</span>\r\n        ");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "dlg-csv-fact");
        builder.AddContent(9, FormatLabel);
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n        <span class=\"dlg-csv-spacer\"></span>\r\n        ");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "dlg-csv-link");
        // Disabled with nothing changed; a false value makes Blazor omit the attribute rather than
        // write disabled="False".
        builder.AddAttribute(14, "disabled", ChangedCount == 0);
        // Created with this component as receiver so the drawer re-renders after the handler
        // completes.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetRequested));
        builder.AddContent(16, "Reset to defaults");
        builder.CloseElement();

        builder.AddMarkupContent(17, "\r\n        ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "dlg-close");
        builder.AddAttribute(21, "title", "Close options");
        builder.AddAttribute(22, "aria-label", "Close options");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Closed));
        // Captures the close button for the first-render focus call; this must stay on the close
        // button for that focus move to land on it.
        builder.AddElementReferenceCapture(24, value => closeButton = value);
        builder.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Dismiss>>(25);
        builder.AddComponentParameter(26, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Dismiss());
        // Custom color with currentColor lets the icon follow the button's text color, including
        // hover and disabled states.
        builder.AddComponentParameter(27, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(28, "CustomColor", "currentColor");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(29, "\r\n    ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "dlg-drawer-body");
        // A null ChildContent renders an empty body.
        builder.AddContent(32, ChildContent);
        builder.CloseElement();

        builder.AddMarkupContent(33, "\r\n    ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "dlg-drawer-foot");

        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "dlg-drawer-note");
        builder.AddContent(38, FootNote);
        builder.CloseElement();

        builder.AddMarkupContent(39, "\r\n        ");

        builder.OpenComponent<FluentButton>(40);
        builder.AddComponentParameter(41, "Appearance", (ButtonAppearance?)ButtonAppearance.Outline);
        // Same callback as the header close, so both paths go through the viewer's changed-count
        // check before closing.
        builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Closed));
        // Passed as a plain attribute rather than a component parameter; FluentButton still
        // receives it as its content.
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => content.AddContent(44, "Done")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }
}
