/*
 * Lets the user pick concept schemes for one field, tracked by URI and seeded from the Request's
 * existing selection. Schemes are filtered by a free-text query and shown as an imported group
 * followed by a bundled group. Toggling a checkbox updates the URI set and the focused scheme.
 * Confirming closes the dialog with an ordered URI list, and cancelling closes it with no result.
 * Content and Dialog must be set, or initialization and closing throw.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// Vocabulary picker for a single field. Terms from the selected vocabularies
/// are offered for the field; leaving the selection empty accepts any vocabulary.
/// </summary>
public partial class VocabularyChooserDialog : ComponentBase
{
    public sealed class Request
    {
        public required string FieldLabel { get; init; }
        public required IReadOnlyList<string> Selected { get; init; }
        public required string Language { get; init; }
    }

    /// <summary>
    /// Holds scheme URIs compared case-sensitively, so URIs that differ only in case count as
    /// different entries.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    private string _query = string.Empty;
    private Renbetra.Data.Metadata.Vocabularies.ConceptScheme? _focused;

    [CascadingParameter] public IDialogInstance? Dialog { get; set; }
    [Parameter] public Request? Content { get; set; }

    [Inject] public required Renbetra.Data.Metadata.Vocabularies.VocabularyRegistry Registry { get; set; }

    protected override void OnInitialized()
    {
        _selected.UnionWith(Content!.Selected);
        // Focus falls back to the first registered scheme when the selection yields none, and
        // stays null if the registry is empty.
        _focused = Registry.GetAll(Content.Selected).FirstOrDefault() ?? Registry.Schemes.FirstOrDefault();
    }

    /// <summary>
    /// Recomputed on every read, so the groups follow the current query; a group with no matches is
    /// left out.
    /// </summary>
    private IEnumerable<(string Heading, List<Renbetra.Data.Metadata.Vocabularies.ConceptScheme> Items)> Groups
    {
        get
        {
            var matched = Registry.Schemes.Where(Matches).ToList();
            var imported = matched.Where(scheme => !scheme.IsBundled).ToList();
            var bundled = matched.Where(scheme => scheme.IsBundled).ToList();
            if (imported.Count > 0) { yield return ("Imported", imported); }
            if (bundled.Count > 0) { yield return ("Bundled", bundled); }
        }
    }

    private bool Matches(Renbetra.Data.Metadata.Vocabularies.ConceptScheme scheme)
    {
        // A blank or whitespace query matches every scheme. A null publisher never matches.
        var query = _query.Trim();
        return query.Length == 0
            || scheme.DisplayTitle(Content!.Language).Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || scheme.Uri.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (scheme.Publisher?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    private void Toggle(Renbetra.Data.Metadata.Vocabularies.ConceptScheme scheme, bool selected)
    {
        _focused = scheme;
        if (selected) { _selected.Add(scheme.Uri); }
        else { _selected.Remove(scheme.Uri); }
    }

    private async Task UseSelectedAsync()
    {
        // Previously selected schemes keep their order; new picks follow in
        // registry order.
        var ordered = Content!.Selected.Where(_selected.Contains).ToList();
        // For example, with Selected [B, A], A unchecked, C checked and registry order A, B, C,
        // the result is [B, C].
        ordered.AddRange(Registry.Schemes.Select(scheme => scheme.Uri).Where(uri => _selected.Contains(uri) && !ordered.Contains(uri)));
        await Dialog!.CloseAsync(DialogResult.Ok(ordered));
    }

    private Task CancelAsync() => Dialog!.CancelAsync();
}
