/*
 * Renders the label line for one metadata form field: label text, an optional language tag, a
 * required or recommended marker, chips for a remote edit and for the save state, the description,
 * and buttons that open field details. All data arrives as parameters. The component only raises
 * OnDismissRemote, OnRetry and OnOpenDetails and leaves the handling to its parent. ShowStatus
 * hides both the remote chip and the save state together. Icons go through RenderIcon, which takes
 * four sequence numbers per call, so the numbers around each call leave that gap.
 */
using System;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using static Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;
using Color = Microsoft.FluentUI.AspNetCore.Components.Color;

namespace ZentaNex.Blazor.Components.MetadataForms;

public class MetadataPropertyLabel : ComponentBase
{
    [Parameter, EditorRequired]
    public required MetadataPropertyViewModel Model { get; set; }

    [Parameter]
    public string? Language { get; set; }

    [Parameter]
    public bool ShowStatus { get; set; } = true;

    /// <summary>The most recent remote edit covering this field, if any.</summary>
    [Parameter]
    public RemoteEditInfo? Remote { get; set; }

    /// <summary>Save state for this field's form.</summary>
    [Parameter]
    public FieldSaveState? Save { get; set; }

    [Parameter]
    public EventCallback OnDismissRemote { get; set; }

    /// <summary>Re-sends the last failed change.</summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    /// <summary>Opens the field details.</summary>
    [Parameter]
    public EventCallback OnOpenDetails { get; set; }

    /// <summary>
    /// Read from Model on every access, so it follows the current model without any caching.
    /// </summary>
    private int ProfileCount => Model.Info.ProfileDetails.Count;

    /// <summary>
    /// Blank or whitespace names give "?"; one word gives its first letter, and more give the first
    /// letters of the first and last words, e.g. "blue sky team" becomes "BT". Splitting is on
    /// spaces only, so a tab stays inside a word.
    /// </summary>
    private static string Initials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 1
            ? parts[0][..1].ToUpperInvariant()
            : $"{parts[0][..1]}{parts[^1][..1]}".ToUpperInvariant();
    }

    /// <summary>
    /// Uses sequence through sequence + 3 for the component and its three parameters, so the next
    /// frame after a call must start at least four higher. The colour comes from the CSS in style,
    /// with Color set to Custom instead of a named palette colour.
    /// </summary>
    private static void RenderIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, string style)
        where TIcon : Icon, new()
    {
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", icon);
        builder.AddComponentParameter(sequence + 2, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(sequence + 3, "Style", style);
        builder.CloseComponent();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-label-line");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "metaform-label-main");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "metaform-label-row");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "metaform-label-text");
        builder.AddContent(8, Model.Label);
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Language))
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "metaform-langtag");
            builder.AddContent(11, "(");
            builder.AddContent(12, Language);
            builder.AddContent(13, ")");
            builder.CloseElement();
        }

        // Mandatory wins: the Recommended tag appears only for fields that are not mandatory.
        if (Model.IsMandatory)
        {
            builder.AddMarkupContent(14, "<span class=\"metaform-mandatory\" title=\"Required\">*</span>");
        }
        else if (Model.IsRecommended)
        {
            builder.AddMarkupContent(15, "<span class=\"metaform-recommended\" title=\"Recommended by an active profile\">Recommended</span>");
        }

        // The whole chip is the dismiss button, so clicking the avatar or the text also raises
        // OnDismissRemote.
        if (ShowStatus && Remote is not null)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", $"metaform-remote-chip {Remote.ColorClass}");
            builder.AddAttribute(19, "title", "Dismiss");
            builder.AddAttribute(20, "aria-label", $"Dismiss edit notification from {Remote.Name}");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismissRemote));
            // With a Person the shared avatar component is used; otherwise a fixed-size span shows
            // initials built from Name.
            if (Remote.Person is { } person)
            {
                builder.OpenComponent<PersonAvatar>(22);
                builder.AddComponentParameter(23, "Person", person);
                builder.AddComponentParameter(24, "Size", "small");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "metaform-avatar");
                builder.AddAttribute(27, "style", "width: 18px; height: 18px; font-size: 11px;");
                builder.AddContent(28, Initials(Remote.Name));
                builder.CloseElement();
            }
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "metaform-remote-chip-text");
            builder.AddContent(31, Remote.Name);
            builder.AddContent(32, ", ");
            // Age is worked out against the current UTC time at render, so the text only changes
            // when the component renders again.
            builder.AddContent(33, Remote.Age(DateTime.UtcNow));
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n                    ");
            // The icon falls back to the accent colour when --person-fg is not set; it takes
            // sequence numbers 35 to 38.
            RenderIcon(builder, 35, new Dismiss(), "color: var(--person-fg, var(--accent-fill-rest));");
            builder.CloseElement();
        }

        if (ShowStatus && Save is not null)
        {
            // A save that is under way shows nothing until Slow is set, and a Saving status
            // without Slow, or any other status, renders no indicator.
            if (Save.Status == FieldSaveStatus.Saving && Save.Slow)
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "metaform-save saving");
                builder.OpenComponent<FluentSpinner>(41);
                builder.AddComponentParameter(42, "Style", "width: 13px; height: 13px;");
                builder.CloseComponent();
                builder.AddMarkupContent(43, "\r\n                        Saving…\r\n                    ");
                builder.CloseElement();
            }
            else if (Save.Status == FieldSaveStatus.Saved)
            {
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "metaform-save saved");
                // Takes sequence numbers 46 to 49, which is why the text after it starts at 50.
                RenderIcon(builder, 46, new Checkmark(), "color: var(--status-success);");
                builder.AddMarkupContent(50, "\r\n                        Saved\r\n                    ");
                builder.CloseElement();
            }
            else if (Save.Status == FieldSaveStatus.Error)
            {
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "metaform-save error");
                RenderIcon(builder, 53, new ErrorCircle(), "color: var(--status-danger);");
                // The error text and its Retry button sit in the same span, and the button sends
                // OnRetry without any value.
                builder.AddMarkupContent(57, "\r\n                        Couldn't save\r\n                        ");
                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "class", "metaform-retry");
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetry));
                builder.AddContent(62, "Retry");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Closes the label row, so the description below is stacked under the row inside the main
        // block.
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Model.Description))
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "metaform-desc");
            builder.AddContent(65, Model.Description);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(66, "\r\n\r\n    ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "metaform-label-actions");
        // The layers chip is shown only when the field is declared in two or more profiles. It and
        // the info button both raise OnOpenDetails. tabindex -1 takes both out of the Tab order.
        if (ProfileCount > 1)
        {
            var details = $"View details: declared in {ProfileCount} metadata profiles";
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "type", "button");
            builder.AddAttribute(71, "class", "metaform-layers-chip");
            builder.AddAttribute(72, "tabindex", "-1");
            builder.AddAttribute(73, "title", details);
            builder.AddAttribute(74, "aria-label", details);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenDetails));
            RenderIcon(builder, 76, new Stack(), "color: var(--neutral-foreground-hint);");
            builder.AddMarkupContent(80, "\r\n                ");
            builder.AddContent(81, ProfileCount);
            builder.CloseElement();
        }

        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "class", "metaform-info-btn");
        builder.AddAttribute(85, "tabindex", "-1");
        builder.AddAttribute(86, "title", "Field details (Alt+I)");
        builder.AddAttribute(87, "aria-label", "Field details");
        builder.AddAttribute(88, "aria-keyshortcuts", "Alt+I");
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenDetails));
        RenderIcon(builder, 90, new Info(), "color: var(--neutral-foreground-hint);");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
