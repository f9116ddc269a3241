using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Renbetra.Data.Metadata.Vocabularies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// Adds a metadata property to an open <see cref="DcTap"/> shape. The term being added is searched for in
/// the profiles the term catalogue was built from: those carry the labels, guidance, value constraints, and
/// defaults the authors wrote, so adding a property reuses all of them. <see cref="Content"/>
/// supplies the shape being edited, the catalogue built from the profiles, and the portal's
/// content language.
/// </summary>
public partial class AddProfilePropertyDialog
{
    public sealed class Request
    {
        public required ProfileShape Shape { get; init; }
        public required DcTap Editing { get; init; }
        public required ProfileTermCatalog Terms { get; init; }
        /// <summary>
        /// Language used to select labels and guidance for display.
        /// </summary>
        public required string Language { get; init; }
    }

    [CascadingParameter] public IDialogInstance? Dialog { get; set; }

    /// <summary>
    /// Set by the dialog service and assumed non-null from OnInitialized onward.
    /// </summary>
    [Parameter] public Request Content { get; set; } = default!;

    private string _query = string.Empty;
    private string _customIri = string.Empty;
    private IReadOnlyList<ProfileTermList.ProfileTermRow> _rows = Array.Empty<ProfileTermList.ProfileTermRow>();
    private string? _customError;
    private ProfileTerm? _chosen;
    private DcTapProperty? _custom;

    protected override void OnInitialized()
    {
        // Fills the list before the first render, and records the empty-IRI error so "Use this
        // IRI" starts disabled.
        OnQueryChanged();
        OnCustomIriChanged();
    }

    private void OnQueryChanged()
    {
        // The search is capped at 50 results, which keeps the list short while the user types.
        var terms = Content.Terms.Search(Content.Shape, _query, Content.Editing, Content.Language, 50);
        _rows = terms
            .Select(term => new ProfileTermList.ProfileTermRow(
                term,
                Label(term.Property),
                Namespaces.CompactUrl(Namespaces.NormalizeUrl(term.Property.PropertyId!)),
                Describe(term),
                ProfileName(term.DefinedBy)))
            .ToList();

        // A term chosen for an earlier search that no longer matches is dropped; the custom IRI is kept.
        if (_chosen is not null && !terms.Contains(_chosen))
        {
            // Without this, Add could create a property from a term the list no longer shows.
            _chosen = null;
        }
    }

    private void OnCustomIriChanged()
    {
        _customError = FindCustomError();
    }

    private void Choose(ProfileTerm term)
    {
        _chosen = term;
        _custom = null;
    }

    private string? FindCustomError()
    {
        var value = _customIri.Trim();
        if (value.Length == 0)
        {
            // This message is never shown while the field is blank, because the markup shows the
            // hint instead; it only disables the button.
            return "Enter an IRI.";
        }

        // Prefixed names, such as dct:title or schema:name, are normalised before being checked.
        var iri = Namespaces.NormalizeUrl(value);
        // Rejects a colon at index 0 or no colon at all, since a relative or scheme-less value
        // cannot be stored as a property IRI. Whitespace is checked separately because
        // Uri.TryCreate can accept values containing spaces.
        if (iri.IndexOf(':') <= 0 ||
            !Uri.TryCreate(iri, UriKind.Absolute, out _) ||
            iri.Any(char.IsWhiteSpace))
        {
            return "Use a full IRI, such as https://example.org/term, or a registered prefix such as dct:.";
        }

        var existing = Content.Editing.GetPropertyList(Content.Shape);
        // Existing ids are normalised and compared ignoring case, so a prefixed name and its full
        // IRI count as the same property. Properties without an id are skipped.
        if (existing.Any(property => property.PropertyId is not null &&
                                     string.Equals(Namespaces.NormalizeUrl(property.PropertyId), iri,
                                         StringComparison.OrdinalIgnoreCase)))
        {
            return "This property is already in the shape.";
        }

        return null;
    }

    private void UseCustomIri()
    {
        // The Enter key reaches this path even though the button is disabled, so the error is
        // checked again here.
        if (_customError is not null)
        {
            return;
        }

        var iri = Namespaces.NormalizeUrl(_customIri.Trim());
        var property = new DcTapProperty { PropertyId = iri };
        // Plain text is the safest default for a property nobody has described.
        ProfileValueTypes.Apply(property, ProfileValueType.Text);
        _custom = property;
        _chosen = null;
    }

    private void OnCustomKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            UseCustomIri();
        }
    }

    private async Task AddAsync()
    {
        // A custom IRI takes precedence, but Choose and UseCustomIri each clear the other, so only
        // one of the two is ever set.
        var result = _custom
                     ?? (_chosen is null ? null
                         : ProfileTermCatalog.CreateProperty(_chosen));
        // Nothing chosen leaves the dialog open, matching the disabled Add button.
        if (result is not null)
        {
            await Dialog!.CloseAsync(DialogResult.Ok(result));
        }
    }

    private Task CancelAsync() => Dialog!.CancelAsync();

    private string Label(DcTapProperty property)
    {
        var label = LanguageText.Select(property.PropertyLabel, Content.Language);
        // Falls back to the compact IRI, so an unlabelled property still shows a title.
        return label ?? Namespaces.CompactUrl(property.PropertyId ?? string.Empty);
    }

    private string? TopicOf(DcTapProperty property) =>
        LanguageText.Select(property.Topic, Content.Language);

    private string ProfileName(DcTap profile) =>
        LanguageText.Select(profile.Label, Content.Language) ?? profile.Slug ?? "another profile";

    /// <summary>
    /// Plain-language summary of a term for the list. No IRIs: everything shown is an ordinary label.
    /// </summary>
    private string Describe(ProfileTerm term)
    {
        // The one nuance worth making visible: this term was found by its description, not its label. Label
        // and prefixed-name matches need no explanation, because the title is what the user typed.
        if (term.Match == ProfileTermMatch.Description && !string.IsNullOrWhiteSpace(_query))
        {
            return $"Matches \"{_query.Trim()}\" in its description.";
        }

        var kind = ProfileValueTypes.Label(ProfileValueTypes.Classify(term.Property));
        var summary = term.Property.Repeatable ? $"{kind}, repeatable." : $"{kind}.";
        if (term.AlsoDefinedBy.Count > 0)
        {
            var names = term.AlsoDefinedBy.Select(ProfileName).ToList();
            summary += $" Also defined by {JoinNames(names)}.";
        }

        return summary;
    }

    /// <summary>
    /// Three names give "A, B, and C"; two give "A and B".
    /// </summary>
    private static string JoinNames(List<string> names) => names.Count switch
    {
        1 => names[0],
        2 => $"{names[0]} and {names[1]}",
        _ => $"{string.Join(", ", names.Take(names.Count - 1))}, and {names[^1]}"
    };
}
