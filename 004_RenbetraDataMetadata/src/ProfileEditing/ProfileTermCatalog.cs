/*
 * Searches a fixed set of metadata profiles for property definitions that can be copied into the
 * profile being edited, and supplies helpers to copy and place a chosen term. Search collects
 * terms for one shape across the other profiles, merges them by normalized IRI, and ranks them by
 * how the query matched. A caller then passes a result to CreateProperty for an optional copy and
 * to InsertIntoTopic to put it next to related properties.
 */
namespace Renbetra.Data.Metadata.ProfileEditing;

public sealed class ProfileTermCatalog
{
    private readonly IReadOnlyList<DcTap> profiles;

    public ProfileTermCatalog(IEnumerable<DcTap> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // The source is copied once here, so later searches do not enumerate the caller's sequence
        // again.
        this.profiles = profiles.ToList();
    }

    public IReadOnlyList<ProfileTerm> Search(
        ProfileShape shape,
        string? text,
        DcTap editing,
        string language,
        int limit = 50)
    {
        ArgumentNullException.ThrowIfNull(editing);
        ArgumentNullException.ThrowIfNull(language);
        // Holds the IRIs the edited profile already has for this shape. These terms are still
        // returned, only flagged, so the caller can mark them.
        var existing = new HashSet<string>(
            editing.GetPropertyList(shape).Where(property => !string.IsNullOrWhiteSpace(property.PropertyId)).Select(property => Namespaces.NormalizeUrl(property.PropertyId!)),
            StringComparer.OrdinalIgnoreCase);
        var query = text?.Trim() ?? string.Empty;
        // The first profile that yields an IRI supplies the property and the primary profile.
        // Later profiles with the same IRI are only listed as additional. The order list keeps the
        // first-seen order, because Dictionary enumeration order is not a rule.
        var found = new Dictionary<string, (DcTapProperty Property, DcTap Profile, List<DcTap> AdditionalProfiles)>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var profile in profiles)
        {
            // The edited profile is skipped whether it is the same instance or a separate instance
            // with the same slug, compared case-insensitively. A null editing slug leaves only the
            // reference check.
            if (ReferenceEquals(profile, editing) ||
                editing.Slug is not null && string.Equals(profile.Slug, editing.Slug, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (var property in profile.GetPropertyList(shape))
            {
                if (string.IsNullOrWhiteSpace(property.PropertyId))
                {
                    continue;
                }
                var iri = Namespaces.NormalizeUrl(property.PropertyId!);
                if (found.TryGetValue(iri, out var item))
                {
                    // Stops one profile from being listed twice when two of its properties
                    // normalize to the same IRI.
                    if (!item.AdditionalProfiles.Contains(profile) && !ReferenceEquals(item.Profile, profile))
                    {
                        item.AdditionalProfiles.Add(profile);
                    }
                }
                else
                {
                    found[iri] = (property, profile, []);
                    order.Add(iri);
                }
            }
        }
        var matches = new List<(ProfileTerm Term, int Score)>();
        foreach (var iri in order)
        {
            var item = found[iri];
            var situation = Matches(item.Property, iri, query, language);
            if (situation is not null)
            {
                matches.Add((new ProfileTerm(item.Property, item.Profile, item.AdditionalProfiles, situation.Value, existing.Contains(iri)), (int)situation.Value));
            }
        }
        // Sorts ascending by the numeric value of the match enum. OrderBy is stable, so equal
        // scores keep profile order. A limit of zero or less returns an empty list.
        return matches.OrderBy(item => item.Score).Select(item => item.Term).Take(limit).ToList();
    }

    /// <summary>
    /// Works on a clone, so the source profile's property is left untouched. The copy is made
    /// optional, and a null PropertyId becomes the normalized empty string.
    /// </summary>
    public static DcTapProperty CreateProperty(ProfileTerm term)
    {
        ArgumentNullException.ThrowIfNull(term);
        var copy = term.Property.Clone();
        copy.PropertyId = Namespaces.NormalizeUrl(copy.PropertyId ?? string.Empty);
        copy.Mandatory = false;
        copy.Recommended = false;
        return copy;
    }

    /// <summary>
    /// Inserts a copied term after the last term in the destination that uses the
    /// same topic. If the source topic has no counterpart in the destination, the
    /// copy is appended.
    /// </summary>
    public static int InsertIntoTopic(List<DcTapProperty> properties, DcTapProperty property, string language)
    {
        ArgumentNullException.ThrowIfNull(properties);
        ArgumentNullException.ThrowIfNull(property);
        var topic = Renbetra.Data.Metadata.Vocabularies.LanguageText.Select(property.Topic, language);
        // The loop keeps overwriting index, so the last match wins. For example, with topics A, B,
        // A, C and a new A term, index is 2 and the term goes in at 3, which is returned. A blank
        // topic always appends.
        var index = -1;
        if (!string.IsNullOrWhiteSpace(topic))
        {
            for (var i = 0; i < properties.Count; i++)
            {
                if (string.Equals(Renbetra.Data.Metadata.Vocabularies.LanguageText.Select(properties[i].Topic, language), topic, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                }
            }
        }
        var position = index >= 0 ? index + 1 : properties.Count;
        properties.Insert(position, property);
        return position;
    }

    /// <summary>
    /// The order of checks sets the category. An empty query matches everything as Label. Labels in
    /// any language are searched, the identifier is matched as the full IRI, its compact form, or
    /// an exact match on the normalized query, and the description is searched only in the
    /// requested language. A null result drops the term.
    /// </summary>
    private static ProfileTermMatch? Matches(DcTapProperty property, string iri, string query, string language)
    {
        if (query.Length == 0)
        {
            return ProfileTermMatch.Label;
        }
        if (property.PropertyLabel.Values.Any(label => label.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            return ProfileTermMatch.Label;
        }
        var definedIri = Namespaces.NormalizeUrl(query);
        if (iri.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            Namespaces.CompactUrl(iri).Contains(query, StringComparison.OrdinalIgnoreCase) ||
            iri.Equals(definedIri, StringComparison.OrdinalIgnoreCase))
        {
            return ProfileTermMatch.Identifier;
        }
        var description = Renbetra.Data.Metadata.Vocabularies.LanguageText.Select(property.Description, language);
        return description is not null && description.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            ? ProfileTermMatch.Description
            : null;
    }
}
