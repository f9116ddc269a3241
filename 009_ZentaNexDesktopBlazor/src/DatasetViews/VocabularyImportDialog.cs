/*
 * A Blazor dialog body, built by hand with RenderTreeBuilder, that collects a scheme IRI and a
 * title for importing a vocabulary file. The caller supplies a Model whose suggestions seed the
 * two editable fields in OnInitialized. The text inputs write back into _uri and _title as the
 * user types, and each render recomputes IsValid to enable or disable the Import button. Import
 * closes the cascaded dialog with an Ok result carrying a Result record. Cancel and the header
 * close button both cancel it instead.
 */
namespace ZentaNex.DesktopBlazor.DatasetViews;

using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;

/// <summary>
/// Modal for importing a vocabulary file: asks for the scheme IRI and the
/// title it is registered under.
/// </summary>
public class VocabularyImportDialog : ComponentBase
{
    /// <summary>
    /// Must be set before initialization, because OnInitialized and every render read its members
    /// without a null check.
    /// </summary>
    [Parameter] public VocabularyImportDialog.Model Content { get; set; } = default!;
    /// <summary>
    /// Supplied by the hosting dialog. Both handlers dereference it with the null-forgiving
    /// operator, so the component only works when rendered inside such a host.
    /// </summary>
    [CascadingParameter] public IDialogInstance? Dialog { get; set; }

    /// <summary>
    /// Working copies of the user's input, seeded in OnInitialized and bound two-way to the text
    /// inputs, so edits never touch the Model.
    /// </summary>
    private string _uri = string.Empty;
    private string _title = string.Empty;

    /// <summary>The minimum a catalog entry needs: an absolute IRI.</summary>
    private bool IsValid =>
        Uri.TryCreate(_uri.Trim(), UriKind.Absolute, out _);

    /// <summary>
    /// A null suggestion becomes an empty string. With no suggested IRI, IsValid stays false and
    /// Import stays disabled until the user types an absolute IRI.
    /// </summary>
    protected override void OnInitialized()
    {
        _uri = Content.SuggestedUri ?? string.Empty;
        _title = Content.SuggestedTitle ?? string.Empty;
    }

    private async Task ImportAsync()
    {
        if (!IsValid)
        {
            return;
        }
        // A blank or whitespace title falls back to SuggestedTitle, then to an empty string. If
        // the user clears the field and the suggestion is "Places", the result title is "Places",
        // which matches the placeholder the field shows when empty.
        var title = !string.IsNullOrWhiteSpace(_title)
            ? _title.Trim()
            : Content.SuggestedTitle ?? string.Empty;
        // The IRI is trimmed exactly as IsValid trims it, so the returned string is the one that
        // was validated.
        await Dialog!.CloseAsync(DialogResult.Ok(new Result(_uri.Trim(), title)));
    }

    private async Task CancelAsync()
    {
        await Dialog!.CancelAsync();
    }

    /// <summary>
    /// The sequence numbers are fixed literals, one per call site, as Blazor's diffing expects. Any
    /// new element needs its own unused number rather than a shifted one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDialogBody>(0);
        builder.AddComponentParameter(1, "FixedHeaderFooter", true);
        // Header row with an icon, the fixed heading, the file name as a subtitle, a spacer and a
        // close button that cancels the same way the Cancel button does.
        builder.AddAttribute(2, "TitleTemplate", (RenderFragment)(header =>
        {
            header.OpenElement(3, "div");
            header.AddAttribute(4, "class", "lib-header");

            header.OpenComponent<FluentIcon<Icons.Regular.Size16.BookOpen>>(5);
            header.AddComponentParameter(6, "Value", new Icons.Regular.Size16.BookOpen());
            header.AddComponentParameter(7, "Color", (Color?)Color.Custom);
            header.AddComponentParameter(8, "CustomColor", "currentColor");
            header.AddComponentParameter(9, "Class", "lib-header-icon");
            header.CloseComponent();

            header.AddMarkupContent(10, "<span class=\"lib-header-title\">Import vocabulary</span>");

            header.OpenElement(11, "span");
            header.AddAttribute(12, "class", "lib-header-sub");
            header.AddContent(13, Content.FileName);
            header.CloseElement();

            header.AddMarkupContent(14, "<span class=\"lib-header-spacer\"></span>");

            header.OpenElement(15, "button");
            header.AddAttribute(16, "type", "button");
            header.AddAttribute(17, "class", "lib-close");
            header.AddAttribute(18, "title", "Close");
            header.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));

            header.OpenComponent<FluentIcon<Icons.Regular.Size16.Dismiss>>(20);
            header.AddComponentParameter(21, "Value", new Icons.Regular.Size16.Dismiss());
            header.AddComponentParameter(22, "Color", (Color?)Color.Custom);
            header.AddComponentParameter(23, "CustomColor", "currentColor");
            header.CloseComponent();

            header.CloseElement();
            header.CloseElement();
        }));
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(25, "div");
            body.AddAttribute(26, "class", "metaform-refpicker lib-vocab-import");

            // The hint block is emitted only when the caller gave a non-blank Message.
            if (!string.IsNullOrWhiteSpace(Content.Message))
            {
                body.OpenElement(27, "div");
                body.AddAttribute(28, "class", "lib-hint");
                body.AddContent(29, Content.Message);
                body.CloseElement();
            }

            body.AddMarkupContent(30, "<label class=\"metaform-drawer-microlabel\" for=\"vocab-import-uri\">Scheme IRI</label>");

            body.OpenComponent<FluentTextInput>(31);
            body.AddComponentParameter(32, "Id", "vocab-import-uri");
            body.AddComponentParameter(33, "AutoComplete", "off");
            body.AddComponentParameter(34, "Style", "width: 100%;");
            // Immediate makes the value update on each input rather than on blur, so the Import
            // button's enabled state follows the user's typing.
            body.AddComponentParameter(35, "Immediate", true);
            body.AddComponentParameter(36, "Placeholder", "https://example.org/vocabularies/my-classification");
            body.AddComponentParameter(37, "Value", _uri);
            // The callback is bound to this component, so invoking it re-renders the dialog after
            // the assignment. That re-render is what refreshes the Disabled value below.
            body.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _uri = value; }));
            body.AddComponentParameter(39, "ValueExpression", (Expression<Func<string>>)(() => _uri));
            body.CloseComponent();

            body.AddMarkupContent(40, "<div class=\"lib-hint\">The identifier profiles use to name this vocabulary. Use the publisher's IRI when it has one.</div>");
            body.AddMarkupContent(41, "<label class=\"metaform-drawer-microlabel\" for=\"vocab-import-title\" style=\"margin-top: 12px;\">Title</label>");

            body.OpenComponent<FluentTextInput>(42);
            body.AddComponentParameter(43, "Id", "vocab-import-title");
            body.AddComponentParameter(44, "AutoComplete", "off");
            body.AddComponentParameter(45, "Style", "width: 100%;");
            body.AddComponentParameter(46, "Immediate", true);
            // Shows the suggested title, which is also what ImportAsync uses when this field is
            // left blank.
            body.AddComponentParameter(47, "Placeholder", Content.SuggestedTitle);
            body.AddComponentParameter(48, "Value", _title);
            body.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _title = value; }));
            body.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => _title));
            body.CloseComponent();

            body.OpenElement(51, "div");
            body.AddAttribute(52, "class", "metaform-refpicker-footer");
            body.AddMarkupContent(53, "<span style=\"flex: 1;\"></span>");

            body.OpenComponent<FluentButton>(54);
            body.AddComponentParameter(55, "Appearance", (ButtonAppearance?)ButtonAppearance.Primary);
            // Evaluated on every render from the current _uri, which the input's ValueChanged
            // keeps up to date.
            body.AddComponentParameter(56, "Disabled", !IsValid);
            body.AddComponentParameter(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
            body.AddAttribute(58, "ChildContent", (RenderFragment)(label => label.AddContent(59, "Import")));
            body.CloseComponent();

            body.OpenComponent<FluentButton>(60);
            body.AddComponentParameter(61, "Appearance", (ButtonAppearance?)ButtonAppearance.Default);
            body.AddComponentParameter(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            body.AddAttribute(63, "ChildContent", (RenderFragment)(label => label.AddContent(64, "Cancel")));
            body.CloseComponent();

            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>What the import needs from the caller: the suggestions.</summary>
    public sealed class Model
    {
        /// <summary>
        /// Used only as the subtitle text in the dialog header.
        /// </summary>
        public string FileName { get; init; } = string.Empty;

        /// <summary>A hint shown above the fields.</summary>
        public string? Message { get; init; }

        /// <summary>The scheme IRI to suggest, when one is known.</summary>
        public string? SuggestedUri { get; init; }

        /// <summary>The title to suggest.</summary>
        public string? SuggestedTitle { get; init; }
    }

    /// <summary>What the user asked for.</summary>
    public sealed record Result(string Uri, string Title);
}
