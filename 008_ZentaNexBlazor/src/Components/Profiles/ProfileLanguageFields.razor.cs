using System.Globalization;
using Renbetra.Data.Metadata.ProfileEditing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// One copy of the text a chosen profile needs in each output language, editing the handler's own dictionary
/// directly so anything it wrote earlier carries across—the editor never keeps a second language store.
/// Empty entries aren't written (an empty string is a lie; its absence is "no text"), and the rows always
/// reflect the profile's languages, so adding a language is one click rather than a rebuild.
/// </summary>
public class ProfileLanguageFields : ComponentBase
{
    /// <summary>The authoring handler's text. Edited in place.</summary>
    [Parameter, EditorRequired]
    public Dictionary<string, string> Values { get; set; } = default!;

    /// <summary>The output languages, in display order.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<string> Languages { get; set; } = default!;

    /// <summary>What the rows are for, prefixed by each language's name.</summary>
    [Parameter, EditorRequired]
    public string AriaLabel { get; set; } = default!;

    /// <summary>A longer text (a description, a methodology statement) gets room; a Markdown passage gets mono.</summary>
    [Parameter]
    public bool Multiline { get; set; }

    /// <summary>Read-only.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Names what's missing, so the row says what filling it does rather than just that it's empty.</summary>
    [Parameter]
    public string? MissingPlaceholder { get; set; }

    /// <summary>The suggestions for a language, for fields with a controlled vocabulary. Null for plain text.</summary>
    [Parameter]
    public Func<string, IReadOnlyList<string>>? SuggestionsFor { get; set; }

    /// <summary>Fires once per edit, so the editor re-runs its checks following each keystroke.</summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    /// <summary>
    /// MissingPlaceholder is a composite format string with the language name as {0}; shown only
    /// when the row is empty, otherwise no placeholder.
    /// </summary>
    private string? PlaceholderFor(string language, string current) => current.Length == 0 && MissingPlaceholder is not null
        ? string.Format(CultureInfo.InvariantCulture, MissingPlaceholder, ProfileIssues.LanguageName(language))
        : null;

    private async Task SetAsync(string language, string? value)
    {
        // Whitespace-only and null input count as empty, so the key is removed rather than stored
        // as "" or padded text.
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            // Removing an absent key is a no-op, so clearing an already-empty row is harmless.
            Values.Remove(language);
        }
        else
        {
            Values[language] = trimmed;
        }

        // Raised after every commit, including a removal, so the editor rechecks even when the
        // text was cleared.
        await Changed.InvokeAsync();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-lang-stack");

        // Rows come from Languages, not Values, so keys in Values for other languages are kept but
        // never shown or touched.
        foreach (var language in Languages)
        {
            // A language with no entry renders as an empty row rather than being skipped.
            var current = Values.TryGetValue(language, out var stored) ? stored : string.Empty;
            var label = AriaLabel + " (" + ProfileIssues.LanguageName(language) + ")";

            builder.OpenElement(2, "div");
            // The same sequence numbers repeat on every loop pass; Blazor diffs these rows by
            // position, since no key is set.
            builder.AddAttribute(3, "class", "pe-lang-row " + (Multiline ? "pe-lang-row-top" : ""));

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "pe-lang-tag");
            builder.AddContent(6, language);
            builder.CloseElement();

            if (Multiline)
            {
                builder.OpenElement(7, "textarea");
                builder.AddAttribute(8, "class", "pe-textarea");
                builder.AddAttribute(9, "aria-label", label);
                builder.AddAttribute(10, "disabled", Disabled);
                builder.AddAttribute(11, "value", current);
                // onchange rather than oninput, so the dictionary and checks update when the field
                // commits, not on each keystroke.
                builder.AddAttribute(12, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetAsync(language, args.Value as string)));
                // Stops keydown bubbling from the textarea, so Enter and other keys typed here
                // don't reach handlers on enclosing elements.
                builder.AddEventStopPropagationAttribute(13, "onkeydown", true);
                builder.CloseElement();
            }
            else if (SuggestionsFor is not null)
            {
                builder.OpenComponent<ProfileComboBox>(14);
                builder.AddComponentParameter(15, "Value", current);
                // SuggestionsFor is called on every render, once per language.
                builder.AddComponentParameter(16, "Suggestions", SuggestionsFor(language));
                builder.AddComponentParameter(17, "AriaLabel", label);
                builder.AddComponentParameter(18, "Disabled", Disabled);
                builder.AddComponentParameter(19, "Placeholder", PlaceholderFor(language, current));
                builder.AddComponentParameter(20, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => SetAsync(language, value)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(21, "input");
                builder.AddAttribute(22, "class", "pe-input");
                builder.AddAttribute(23, "aria-label", label);
                builder.AddAttribute(24, "disabled", Disabled);
                builder.AddAttribute(25, "value", current);
                builder.AddAttribute(26, "placeholder", PlaceholderFor(language, current));
                builder.AddAttribute(27, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetAsync(language, args.Value as string)));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
