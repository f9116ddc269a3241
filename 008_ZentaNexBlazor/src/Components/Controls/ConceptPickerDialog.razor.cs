/*
 * A hand-built Blazor dialog lets the user pick concepts from one or more concept schemes,
 * narrowed by a scheme pill and a search query, and can also take the query itself as free text.
 * On start it copies the incoming selection into a working list, and every later change works on
 * that copy. In single-choice mode a click closes the dialog at once with a one-item list. In
 * multiple mode clicks toggle entries until Done returns the working list or Cancel discards it.
 * The state lives in three fields, and Blazor's re-render after each EventCallback rebuilds the
 * list, the checkmarks and the attribution line from them.
 */
using System.Linq.Expressions;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Vocabularies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// The catalog dialog behind the concept picker: its concept schemes, the searchable list
/// of their concepts, and - where one applies - the free-text fallback.
/// </summary>
public class ConceptPickerDialog : ComponentBase
{
    /// <summary>
    /// Every member dereferences Content with `!`, so the dialog must be opened with a Model; a
    /// null Content throws as soon as OnInitialized runs.
    /// </summary>
    [Parameter] public Model? Content { get; set; }
    /// <summary>
    /// Supplied by the dialog host as a cascading value; the close and cancel handlers call it, so
    /// it must be present before any button is clicked.
    /// </summary>
    [CascadingParameter] public IDialogInstance Dialog { get; set; } = null!;

    /// <summary>
    /// What the dialog is opened with.
    /// </summary>
    public sealed class Model
    {
        /// <summary>
        /// The concept schemes the field may be chosen from.
        /// </summary>
        public required List<ConceptScheme> Schemes { get; init; }

        /// <summary>True to choose any number of concepts; false to make one choice and close.</summary>
        public required bool Multiple { get; init; }

        /// <summary>
        /// True to also accept typed text that is not from a vocabulary.
        /// </summary>
        public required bool AllowFreeText { get; init; }

        /// <summary>
        /// Used only for the title, lowercased; a null or blank label gives "term".
        /// </summary>
        public required string? FieldLabel { get; init; }
        /// <summary>
        /// The first entry drives search, display and free-text labels; the whole list goes to
        /// ConceptPicker.ToValue when a concept is turned into a value.
        /// </summary>
        public required List<string> Languages { get; init; }
        /// <summary>
        /// The starting selection; it is copied on initialization, so toggling never changes this
        /// list itself.
        /// </summary>
        public required List<ConceptValue> Selected { get; init; }
    }

    /// <summary>
    /// The raw search-box text; matching of withdrawn concepts and free text use its trimmed form.
    /// </summary>
    private string _query = string.Empty;
    /// <summary>
    /// Null means "All" schemes are in view; otherwise it holds one of the Content.Schemes objects,
    /// which the pills compare by reference.
    /// </summary>
    private ConceptScheme? _scheme;
    /// <summary>
    /// Every change assigns a new list instead of mutating this one; Done hands it back as the
    /// result.
    /// </summary>
    private List<ConceptValue> _selected = new();

    /// <summary>
    /// For example, Languages ["de", "en"] gives "de", and an empty list falls back to "en".
    /// </summary>
    private string Language => Content!.Languages.FirstOrDefault() ?? "en";

    /// <summary>
    /// For example, Multiple with FieldLabel "Subject" gives "Add subject", and a single choice
    /// with no label gives "Select term".
    /// </summary>
    private string DialogTitle =>
        (Content!.Multiple ? "Add " : "Select ")
        + (string.IsNullOrWhiteSpace(Content.FieldLabel) ? "term" : Content.FieldLabel!.ToLowerInvariant());

    protected override void OnInitialized()
    {
        _selected = Content!.Selected.ToList();

        // With exactly one scheme the view starts on it, and no pills are rendered to change that;
        // with none, _scheme stays null and Rows finds nothing.
        if (Content.Schemes.Count == 1)
        {
            _scheme = Content.Schemes[0];
        }
    }

    /// <summary>
    /// The concepts the list offers: those of the scheme in view that match the query,
    /// followed by deprecated concepts that are already selected and match it.
    /// </summary>
    private List<(ConceptScheme Scheme, Concept Concept)> Rows()
    {
        var schemes = _scheme is null ? Content!.Schemes : [_scheme];
        var rows = new List<(ConceptScheme, Concept)>();

        foreach (var scheme in schemes)
        {
            // The scheme's own search supplies the main rows, in the order it returns them.
            var matched = scheme.Search(_query, Language, false);
            rows.AddRange(matched.Select(c => (scheme, c)));

            // Deprecated concepts that are already selected and match the trimmed query are added
            // after the search results, so they stay visible and a click can untick them.
            var withdrawn = scheme.Concepts
                .Where(candidate => candidate.Deprecated)
                .Where(candidate => IsSelected(scheme, candidate))
                .Where(candidate => candidate.Matches(_query.Trim(), Language));

            rows.AddRange(withdrawn.Select(c => (scheme, c)));
        }

        return rows;
    }

    /// <summary>
    /// This is a linear scan of the working selection, and the body calls it once per rendered row.
    /// </summary>
    private bool IsSelected(ConceptScheme scheme, Concept concept)
    {
        return _selected.Any(value => Matches(value, scheme, concept));
    }

    private static bool Matches(ConceptValue value, ConceptScheme scheme, Concept concept)
    {
        // Free-text values and values without a scheme URI never match a row, so they are never
        // shown as checked.
        if (!value.IsControlled || value.SchemeUri is null)
        {
            return false;
        }

        // Trailing '/' and '#' characters are stripped from both sides, so a SchemeUri ending in
        // "/" still equals a scheme Uri without it; a match on either the scheme's Uri or its
        // VersionUri counts.
        var inScheme = value.SchemeUri.TrimEnd('/', '#') == scheme.Uri.TrimEnd('/', '#')
                    || (scheme.VersionUri is not null
                        && value.SchemeUri.TrimEnd('/', '#') == scheme.VersionUri.TrimEnd('/', '#'));

        if (!inScheme)
        {
            return false;
        }

        // A value with a URI is identified by it alone; without one it falls back to the notation;
        // a value with neither matches nothing.
        return value.Uri is not null
               ? value.Uri == concept.Uri
               : value.Notation is not null && value.Notation == concept.Notation;
    }

    private async Task ToggleAsync(ConceptScheme scheme, Concept concept)
    {
        // In single-choice mode the click closes the dialog with just this concept, and _selected
        // is ignored.
        if (!Content!.Multiple)
        {
            var value = ConceptPicker.ToValue(scheme, concept, Content.Languages);
            await Dialog.CloseAsync(DialogResult.Ok(new List<ConceptValue> { value }));
            return;
        }

        // When a matching entry exists, only that first match is removed, found by reference;
        // otherwise the new value goes at the end, so the list keeps click order.
        var existing = _selected.FirstOrDefault(value => Matches(value, scheme, concept));

        if (existing is not null)
        {
            _selected = _selected.Where(value => !ReferenceEquals(value, existing)).ToList();
            return;
        }

        _selected = _selected.Append(ConceptPicker.ToValue(scheme, concept, Content.Languages)).ToList();
    }

    /// <summary>
    /// Takes the query as typed text, labelled in the dialog's language: a single choice
    /// closes the dialog with it; otherwise it joins the selection once.
    /// </summary>
    private async Task UseFreeTextAsync()
    {
        // The free-text row only appears for a non-blank query, but blank text is still rejected
        // here.
        var text = _query.Trim();

        if (text.Length == 0)
        {
            return;
        }

        // A free-text value carries only a label, keyed by the dialog's current language.
        var value = new ConceptValue
        {
            Label = new Dictionary<string, string> { [Language] = text }
        };

        if (!Content!.Multiple)
        {
            await Dialog.CloseAsync(DialogResult.Ok(new List<ConceptValue> { value }));
            return;
        }

        // Duplicates are checked only among non-controlled entries, by exact string comparison of
        // their text in the same language, so "Oak" and "oak" are both kept.
        var alreadySelected = _selected.Any(existing => !existing.IsControlled && existing.Text(Language) == text);

        if (!alreadySelected)
        {
            _selected = _selected.Append(value).ToList();
        }

        // The query is cleared even when the text was a duplicate, which hides the free-text row
        // and brings back the unfiltered list.
        _query = string.Empty;
    }

    /// <summary>
    /// The attribution of the scheme in view: a field with one scheme in view names that
    /// scheme; across several schemes there is none.
    /// </summary>
    private string? ActiveAttribution()
    {
        // Attribution needs a single scheme: the one picked by pill, or the only one the field
        // has.
        var scheme = _scheme ?? (Content!.Schemes.Count == 1 ? Content.Schemes[0] : null);

        if (scheme is null)
        {
            return null;
        }

        var parts = new List<string>();

        // An explicit Attribution replaces the title-and-publisher text. For example, title "T",
        // publisher "P" and licence "L" join to "T, P L".
        if (scheme.Attribution is not null)
        {
            parts.Add(scheme.Attribution);
        }
        else
        {
            parts.Add(scheme.DisplayTitle(Language) + (scheme.Publisher is not null ? ", " + scheme.Publisher : string.Empty));
        }

        if (scheme.LicenseName is not null)
        {
            parts.Add(scheme.LicenseName);
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The result includes untouched starting entries as well as those added during this session.
    /// </summary>
    private async Task DoneAsync()
    {
        await Dialog.CloseAsync(DialogResult.Ok(_selected));
    }

    /// <summary>
    /// Cancel returns no data, so whatever opened the dialog keeps its original selection.
    /// </summary>
    private async Task CancelAsync()
    {
        await Dialog.CancelAsync();
    }

    /// <summary>
    /// The title and body are passed as method-group fragments, so each re-render reruns them
    /// against the current fields.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDialogBody>(0);
        builder.AddComponentParameter(1, "FixedHeaderFooter", true);
        builder.AddAttribute(2, "TitleTemplate", (RenderFragment)RenderTitle);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lib-header");
        // AddIcon wraps the icon in a region, so its inner sequence numbers cannot clash with this
        // method's numbers.
        AddIcon(builder, 2, new Icons.Regular.Size16.Tag(), Color.Custom, "currentColor", "lib-header-icon");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "lib-header-title");
        builder.AddContent(5, DialogTitle);
        builder.CloseElement();

        builder.AddMarkupContent(6, "<span class=\"lib-header-spacer\"></span>");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "lib-close");
        builder.AddAttribute(10, "title", "Close");
        // The header close button shares CancelAsync with the footer's Cancel button.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        AddIcon(builder, 12, new Icons.Regular.Size16.Dismiss(), Color.Custom, "currentColor");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-refpicker");

        // With Immediate set, ValueChanged fires on each keystroke, so _query updates and the list
        // refilters while the user types; ValueExpression provides the binding target the Fluent
        // input expects.
        builder.OpenComponent<FluentTextInput>(2);
        builder.AddComponentParameter(3, "TextInputType", TextInputType.Search);
        builder.AddComponentParameter(4, "Immediate", true);
        builder.AddComponentParameter(5, "Placeholder", Content!.AllowFreeText ? "Search terms, or type your own…" : "Search terms…");
        builder.AddComponentParameter(6, "Style", "width: 100%;");
        builder.AddComponentParameter(7, "Value", _query);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _query = value; }));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => _query));
        builder.CloseComponent();

        // Pills appear only when there is more than one scheme to switch between.
        if (Content.Schemes.Count > 1)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "metaform-refpicker-pills");

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "metaform-refpicker-pill " + (_scheme is null ? "active" : ""));
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scheme = null; }));
            builder.AddContent(16, "All");
            builder.CloseElement();

            // Each loop pass reuses sequence numbers 17–21, which is how Blazor expects repeated
            // content to be numbered.
            foreach (var scheme in Content.Schemes)
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "class", "metaform-refpicker-pill " + (ReferenceEquals(_scheme, scheme) ? "active" : ""));
                // Each foreach pass has its own scheme variable, so each pill's lambda selects its
                // own scheme.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scheme = scheme; }));
                builder.AddContent(21, scheme.DisplayTitle(Language));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "metaform-refpicker-list");

        // The free-text row sits above the concept rows and only appears when free text is allowed
        // and the query is not blank.
        if (Content.AllowFreeText && !string.IsNullOrWhiteSpace(_query))
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "metaform-refpicker-row metaform-concept-freetext");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseFreeTextAsync));

            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "metaform-ref-lead metaform-ref-icon");
            AddIcon(builder, 30, new Icons.Regular.Size20.Edit(), Color.Default);
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "metaform-ref-body");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "metaform-ref-name");
            builder.AddMarkupContent(35, "Use “");
            builder.AddContent(36, _query.Trim());
            builder.AddMarkupContent(37, "” as typed text");
            builder.CloseElement();
            builder.AddMarkupContent(38, "<div class=\"metaform-ref-kind\">Not from a vocabulary</div>");
            builder.CloseElement();

            builder.CloseElement();
        }

        var rows = Rows();

        // The empty message is shown only when there are no rows and no free-text row; its wording
        // depends on whether the field has any scheme at all.
        if (rows.Count == 0 && (!Content.AllowFreeText || string.IsNullOrWhiteSpace(_query)))
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "metaform-refpicker-empty");
            builder.AddContent(41, Content.Schemes.Count == 0 ? "No vocabulary is available for this field." : "No matching terms");
            builder.CloseElement();
        }

        foreach (var (scheme, concept) in rows)
        {
            var selected = IsSelected(scheme, concept);
            var definition = concept.DisplayDefinition(Language);
            // The tree indent applies only to an unfiltered list: depth 2 gives 11 + 36 = 47px of
            // padding, while search results stay flat at 11px.
            var indent = string.IsNullOrWhiteSpace(_query) ? concept.Depth * 18 : 0;

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "metaform-refpicker-row metaform-concept-row " + (selected ? "selected" : ""));
            builder.AddAttribute(45, "style", $"padding-left: {11 + indent}px;");
            builder.AddAttribute(46, "title", definition);
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(scheme, concept)));
            // Keying on scheme URI plus concept Key lets Blazor match rows across refilters; keys
            // must be unique among sibling rows.
            builder.SetKey(scheme.Uri + "|" + concept.Key);

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "metaform-ref-body");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "metaform-ref-name");
            builder.AddContent(52, concept.DisplayLabel(Language));
            if (concept.Deprecated)
            {
                builder.AddMarkupContent(53, "<span class=\"metaform-concept-deprecated\">deprecated</span>");
            }
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "metaform-ref-kind");
            // A notation is shown only when it adds something beyond the label.
            if (concept.Notation is not null && concept.Notation != concept.DisplayLabel(Language))
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "metaform-concept-notation");
                builder.AddContent(58, concept.Notation);
                builder.CloseElement();
            }
            // The scheme name is shown only in the "All" view across several schemes, where rows
            // from different schemes mix.
            if (_scheme is null && Content.Schemes.Count > 1)
            {
                builder.OpenElement(59, "span");
                builder.AddContent(60, scheme.DisplayTitle(Language));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            if (selected)
            {
                AddIcon(builder, 61, new Icons.Regular.Size20.Checkmark(), Color.Primary);
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The attribution line is placed below the list and is omitted when no single scheme is in
        // view.
        var attribution = ActiveAttribution();

        if (attribution is not null)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "metaform-concept-attribution");
            builder.AddContent(64, attribution);
            builder.CloseElement();
        }

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "metaform-refpicker-footer");
        builder.AddMarkupContent(67, "<span style=\"flex: 1;\"></span>");

        // Done exists only in multiple mode and shows the running count, for example "Done (3)";
        // with nothing selected it shows just "Done".
        if (Content.Multiple)
        {
            builder.OpenComponent<FluentButton>(68);
            builder.AddComponentParameter(69, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DoneAsync));
            builder.AddAttribute(71, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, "Done");
                content.AddContent(1, _selected.Count > 0 ? $" ({_selected.Count})" : "");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<FluentButton>(72);
        builder.AddComponentParameter(73, "Appearance", ButtonAppearance.Default);
        builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The optional colour and class parameters are set only when given, so FluentIcon's own
    /// defaults apply otherwise; the region keeps numbers 0–4 separate from the caller's sequence.
    /// </summary>
    private static void AddIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, Color color, string? customColor = null, string? cssClass = null)
        where TIcon : Icon, new()
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentIcon<TIcon>>(0);
        builder.AddComponentParameter(1, "Value", icon);
        builder.AddComponentParameter(2, "Color", color);
        if (customColor is not null)
        {
            builder.AddComponentParameter(3, "CustomColor", customColor);
        }
        if (cssClass is not null)
        {
            builder.AddComponentParameter(4, "Class", cssClass);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
