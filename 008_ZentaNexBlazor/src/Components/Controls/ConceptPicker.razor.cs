using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Vocabularies;
using ZentaNex.Blazor.Components.Dialogs;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Vocabulary-term value editor in the entity-reference idiom: terms
/// already attached render as rows (reorderable when multiple);
/// Add/Set/Replace action opens a dialog to pick further terms from the
/// registered vocabularies (or, for a shape declaring only an open
/// <c>skos:Concept</c> reference, to create one as a free-text term).
/// Controlled terms carry their full <see cref="ConceptValue"/> rendering
/// bundle; free-text terms persist as a title-only <c>skos:Concept</c>
/// and are edited inline (no dialog).
/// </summary>
public partial class ConceptPicker
{
    [Inject]
    public required IDialogService DialogService { get; set; }

    [Inject]
    public required VocabularyRegistry Vocabularies { get; set; }

    /// <summary>
    /// Allow picking more than one term for this field; when false the
    /// field holds at most one term and its control replaces rather than
    /// appends, so no reorder affordance is shown.
    /// </summary>
    [Parameter]
    public bool Multiple { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public List<ConceptValue> Values { get; set; } = [];

    /// <summary>
    /// Vocabulary scheme URIs this field may be drawn from. An empty
    /// list is a Free-Text Term List: any vocabulary term or a
    /// free-text term may be attached.
    /// </summary>
    [Parameter]
    public IReadOnlyList<string> SchemeUris { get; set; } = [];

    /// <summary>
    /// Allow a typed free-text term regardless of <see cref="SchemeUris"/>.
    /// </summary>
    [Parameter]
    public bool AllowFreeText { get; set; }

    /// <summary>
    /// Preferred rendering languages, most preferred first; the first
    /// entry is used for badges and item labels.
    /// </summary>
    [Parameter]
    public List<string>? Languages { get; set; }

    /// <summary>
    /// Property label, for per-property action text ("Set <label>" /
    /// "Replace <label>").
    /// </summary>
    [Parameter]
    public string? FieldLabel { get; set; }

    [Parameter]
    public EventCallback<List<ConceptValue>> ValuesChanged { get; set; }

    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    /// <summary>
    /// English is used when no preferred languages are given.
    /// </summary>
    private string Language =>
        Languages?.FirstOrDefault() ?? "en";

    private List<ConceptValue> _items = [];

    /// <summary>
    /// Recomputed on every parameter set, so the local list is replaced by the parent's values and
    /// any unsaved local order is dropped; empty values are never shown as rows.
    /// </summary>
    protected override void OnParametersSet()
    {
        _items = Values.Where(value => !value.IsEmpty).ToList();
    }

    private string KindLabel(ConceptValue value)
    {
        var scheme = value.SchemeTitle ?? Vocabularies.Get(value.SchemeUri)?.DisplayTitle(Language);
        if (scheme is null)
        {
            // With no scheme title known, the notation is shown, or a generic label.
            return value.Notation ?? "Vocabulary term";
        }
        // The notation is shown next to the scheme only when it differs from the displayed label,
        // so it is not repeated.
        return value.Notation is not null && value.Notation != value.Text(Language)
            ? scheme + " (" + value.Notation + ")"
            : scheme;
    }

    private string AddLabel
    {
        get
        {
            // A blank field label falls back to "term"; for example, label "Subject" gives "Set
            // subject" when empty and "Replace subject" once a term is set.
            var label = string.IsNullOrWhiteSpace(FieldLabel) ? "term" : FieldLabel.ToLowerInvariant();
            if (Multiple) return "Add " + label;
            return _items.Count == 0 ? "Set " + label : "Replace " + label;
        }
    }

    /// <summary>
    /// Opens the picker dialog, then merges (Multiple) or replaces
    /// (single) the picked terms into the existing set. Cancelling the
    /// dialog changes nothing.
    /// </summary>
    private async Task OpenPickerAsync()
    {
        // With no declared schemes every registered scheme is offered.
        var schemes = SchemeUris.Count > 0
            ? Vocabularies.GetAll(SchemeUris)
            : Vocabularies.Schemes.ToList();

        var model = new ConceptPickerDialog.Model
        {
            Schemes = schemes,
            // An open skos:Concept reference (no shape-declared
            // vocabulary) allows a free-text term even with nothing
            // registered.
            AllowFreeText = AllowFreeText || schemes.Count == 0,
            Multiple = Multiple,
            FieldLabel = FieldLabel,
            Languages = Languages,
            Selected = _items.ToList()
        };

        var result = await DialogService.ShowDialogAsync<ConceptPickerDialog>(
            new DialogOptions
            {
                Class = "lib-dialog",
                Modal = true,
                Width = "600px",
                Parameters = { { "Content", model } }
            });

        // A cancelled dialog or a result that is not a term list leaves the current terms
        // untouched.
        if (result.Cancelled || result.GetValue<List<ConceptValue>>() is not { } picked)
        {
            return;
        }
        // In single mode only the first picked term is kept, so the field never holds more than
        // one term.
        _items = Multiple ? picked : picked.Take(1).ToList();
        await EmitAsync();
    }

    /// <summary>
    /// Renders a picked vocabulary concept into its <see cref="ConceptValue"/>
    /// persistence bundle: label languages in preference order (falling
    /// back to English), plus scheme URI/title and notation for display.
    /// </summary>
    public static ConceptValue ToValue(ConceptScheme scheme, Concept concept, IEnumerable<string> languages)
    {
        var label = new Dictionary<string, string>();
        // English is appended as the last fallback; Distinct keeps it from being read twice when
        // it is already preferred.
        foreach (var language in languages.Append("en").Distinct())
        {
            if (concept.Label.TryGetValue(language, out var text) && !string.IsNullOrWhiteSpace(text))
            {
                label[language] = text;
            }
        }
        // When the concept has no label in any requested language or English, its English display
        // label is stored under the most preferred language so the value always has a label.
        if (label.Count == 0)
        {
            label[languages.FirstOrDefault() ?? "en"] = concept.DisplayLabel("en");
        }

        return new ConceptValue
        {
            Uri = concept.Uri,
            Notation = concept.Notation,
            Label = label,
            SchemeUri = scheme.Uri,
            SchemeTitle = scheme.DisplayTitle("en")
        };
    }

    private async Task RemoveAsync(ConceptValue item)
    {
        // Removal matches by reference, not by value, so two rows holding equal terms stay
        // distinct and only the clicked row is removed.
        _items = _items.Where(existing => !ReferenceEquals(existing, item)).ToList();
        await EmitAsync();
    }

    /// <summary>
    /// Writes a free-text term's label in place (a controlled term's
    /// label is fixed by its scheme and is never edited here; changing
    /// it means replacing the term from the picker). The update is
    /// emitted immediately.
    /// </summary>
    private async Task SetFreeTextAsync(ConceptValue item, string? text)
    {
        // The label is written in the first preferred language only, so other language entries of
        // a free-text term stay as they were.
        item.Label ??= new Dictionary<string, string>();
        item.Label[Language] = text ?? string.Empty;
        await EmitAsync();
    }

    private async Task OnReorder(FluentSortableListEventArgs? args)
    {
        // A null event, a drop in the same place or an out-of-range source index changes nothing
        // and emits nothing.
        if (args is null || args.OldIndex == args.NewIndex
            || args.OldIndex < 0 || args.OldIndex >= _items.Count)
        {
            return;
        }
        var item = _items[args.OldIndex];
        _items.RemoveAt(args.OldIndex);
        // After RemoveAt the list is one shorter, so NewIndex is clamped to 0..Count; with three
        // items, moving index 0 to 3 inserts at index 2, the end.
        _items.Insert(Math.Clamp(args.NewIndex, 0, _items.Count), item);
        await EmitAsync();
    }

    private Task EmitAsync()
    {
        // Empty values are filtered again here because a free-text row cleared to blank becomes
        // empty and should not be reported back to the form.
        return ValuesChanged.InvokeAsync(_items.Where(value => !value.IsEmpty).ToList());
    }
}
