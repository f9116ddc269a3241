/*
 * Turns one catalog entity and its child entities into a single Typst markup string for a PDF
 * metadata record. Build first collects the title, abstract, access-rights badge, grouped metadata
 * rows and distribution files, then writes the preamble, one page wrapper, masthead, title block,
 * abstract, subject chips, row groups and files table, in that order. DescriptiveSections reuses
 * the same row grouping with a different exclusion set and a reference resolver. Values become
 * text through ValueToString, and FirstValue walks a URI list in order. The static URI arrays are
 * shared by both paths, and HeaderUris is derived from them.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Catalog.Reports.Rendering;
using Renbetra.Catalog.Reports.Themes;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using System.Globalization;
using System.Text;

namespace Renbetra.Catalog.Reports;

/// <summary>
/// Renders a dataset or study entity (and its distribution/data-file children) as a Typst
/// metadata record — masthead, title, creator, every editable DCAT/DDI property, and the
/// distributed-files table.
/// </summary>
public static class MetadataRecordRenderer
{
    /// <summary>
    /// Order matters: FirstValue takes the first URI in this array that yields text, so a dcterms
    /// title wins over a dc title, which wins over the datadoc label.
    /// </summary>
    private static readonly string[] TitleUris =
    [
        "http://purl.org/dc/terms/title",
        "http://purl.org/dc/elements/1.1/title",
        "https://datadocumentation.org/ns/datadoc#label",
    ];

    /// <summary>
    /// The identifier only feeds the running label ("Catalog Record: X") and never appears as a
    /// metadata row in Build.
    /// </summary>
    private static readonly string[] IdentifierUris =
    [
        "http://purl.org/dc/terms/identifier",
        "http://purl.org/dc/elements/1.1/identifier",
    ];

    /// <summary>
    /// The first creator is printed as the institution line under the title.
    /// </summary>
    private static readonly string[] CreatorUris =
    [
        "http://purl.org/dc/terms/creator",
        "http://purl.org/dc/elements/1.1/creator",
    ];

    /// <summary>
    /// The publisher is printed in italics below the creator line, or directly below the title when
    /// there is no creator.
    /// </summary>
    private static readonly string[] PublisherUris =
    [
        "http://purl.org/dc/terms/publisher",
        "http://purl.org/dc/elements/1.1/publisher",
    ];

    /// <summary>
    /// Subjects are kept out of the rows through HeaderUris and drawn as keyword chips by Subjects
    /// instead.
    /// </summary>
    private static readonly string[] SubjectUris =
    [
        "http://purl.org/dc/terms/subject",
        "http://purl.org/dc/elements/1.1/subject",
    ];

    /// <summary>
    /// These URIs are dropped from the rows only when Build turns the value into a badge; otherwise
    /// access rights stay an ordinary row.
    /// </summary>
    private static readonly string[] AccessRightsUris =
    [
        "http://purl.org/dc/terms/accessRights",
        "http://purl.org/dc/elements/1.1/accessRights",
    ];

    // Descriptions (plain dc/dcterms and the datadoc description) are rendered
    // as the abstract so they aren't repeated as metadata rows.
    private static readonly string[] DescriptionUris =
    [
        "http://purl.org/dc/terms/description",
        "http://purl.org/dc/elements/1.1/description",
        "https://datadocumentation.org/ns/datadoc#description",
    ];

    // Shown large in the masthead, so excluded from the metadata-row list to avoid repeating them.
    private static readonly HashSet<string> HeaderUris = new(
        TitleUris.Concat(IdentifierUris).Concat(CreatorUris).Concat(PublisherUris).Concat(SubjectUris));

    // The access-rights badge shows only short labels (e.g. "Open"); a long statement
    // stays a regular metadata row instead of a wrapping badge.
    private const int AccessBadgeMaxLength = 25;

    /// <summary>
    /// Returns complete Typst source. The "#page(...)[" written below is closed by the "]" before
    /// the return, so any new content must be appended between them. Children only contribute to
    /// the distributed-files table.
    /// </summary>
    public static string Build(
        EntityResponse root,
        IReadOnlyList<EntityResponse> children,
        MetadataContext ctx,
        DocumentTheme theme,
        PdfExportOptions options)
    {
        var lang = options.Language;
        // When none of the title URIs yields text, the fixed "Catalog Record" heading is used.
        var title = FirstNonEmpty(FirstValue(root, TitleUris, lang), "Catalog Record");
        // For each description URI in order, takes the string for the exact requested language and
        // keeps the first one that is not blank. A missing map or language yields null and is
        // skipped, and the result falls back to "" so later checks never see null.
        var abstractText = DescriptionUris
            .Select(uri => root.GetLangStrings(ctx, uri)?.GetValueOrDefault(lang))
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        var accessRights = FirstValue(root, AccessRightsUris, lang);
        // Example: "Open" (4 characters) becomes the badge, while a 40-character licence sentence
        // gives "" and stays a row. A value of exactly 25 characters still counts as a badge.
        var accessBadge = accessRights.Length > 0 && accessRights.Length <= AccessBadgeMaxLength ? accessRights : "";

        // This is a fresh copy, so the UnionWith below never changes the shared static HeaderUris
        // used by later calls.
        var excluded = new HashSet<string>(HeaderUris);
        if (!string.IsNullOrEmpty(accessBadge))
        {
            excluded.UnionWith(AccessRightsUris);
        }

        // No resolver is passed here, so entity references, concepts and ISO 8601 values fall to
        // the null default in ValueToString and BuildGroups drops them.
        var groups = BuildGroups(root, ctx, lang, abstractText, excluded);
        var files = BuildFiles(children, ctx);

        // Page headers get at most the first 48 characters. For example, a 60-character title is
        // cut to 48 with no ellipsis and may end mid-word.
        var pageTitle = title.Length > 48 ? title[..48] : title;
        var identifier = FirstValue(root, IdentifierUris, lang);
        // This label is used twice: in the footer and as the uppercase eyebrow line above the
        // title.
        var runningLabel = string.IsNullOrWhiteSpace(identifier)
            ? "Catalog Record"
            : $"Catalog Record: {identifier}";

        var sb = new StringBuilder();
        DocumentShell.Preamble(sb, theme, options, title);
        // The running header is hidden on page one because the masthead and title block already
        // occupy that page.
        var header = DocumentShell.SuppressOnFirstPage(DocumentShell.RunningHeader(theme, pageTitle, "Catalog Record"));
        var footer = DocumentShell.RunningFooter(theme, options, runningLabel);
        sb.AppendLine($"#page(header: {header}, {DocumentShell.FooterArgument(options, footer)})[");
        // An empty accessBadge is passed when the access value was missing or too long.
        sb.AppendLine(DocumentShell.Masthead(theme, options, "", accessBadge));

        // Title block.
        var institution = FirstValue(root, CreatorUris, lang);
        var publisher = FirstValue(root, PublisherUris, lang);

        // The title block is built in its own builder and appended as one line, so its set rules
        // stay scoped inside the #block.
        var block = new StringBuilder();
        block.Append("#block(width: 100%)[#set par(justify: false, spacing: 0pt); #set text(hyphenate: false);");
        block.Append($" #text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.AccentColor}, tracking: 1.3pt, bottom-edge: \"bounds\")" +
                     $"[#upper[{TypstWriter.Escape(runningLabel)}]]");
        block.Append("#v(20pt)");
        block.Append($" #text(size: 24pt, weight: 700, top-edge: \"cap-height\")[{TypstWriter.Escape(title)}]");
        if (!string.IsNullOrWhiteSpace(institution))
        {
            block.Append("#v(20pt)");
            block.Append($" #text(size: 11pt, fill: {theme.InkColor})[{TypstWriter.Escape(institution)}]");
        }

        if (!string.IsNullOrWhiteSpace(publisher))
        {
            // The publisher sits 20pt below the title when it is the first line after it, and 10pt
            // below when it follows the creator line.
            block.Append(string.IsNullOrWhiteSpace(institution) ? "#v(20pt)" : "#v(10pt)");
            block.Append($" #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TypstWriter.Escape(publisher)}]");
        }

        block.Append(']');
        sb.AppendLine(block.ToString());

        sb.AppendLine("#v(20pt)");
        if (!string.IsNullOrWhiteSpace(abstractText))
        {
            // Registry themes wrap the abstract in a filled, rounded card with a section header.
            // Other themes use a label and a plain block with wider leading.
            if (theme.IsRegistry)
            {
                sb.AppendLine($"#block(fill: {theme.SurfaceColor}, inset: (x: 18pt, y: 14pt), radius: 6pt, width: 100%)[" +
                              $"{TypstWriter.SectionHeader(theme, "Abstract")} #text(size: 11pt)[{TypstWriter.Escape(abstractText)}]]");
            }
            else
            {
                sb.AppendLine(TypstWriter.SectionLabel(theme, "Abstract"));
                sb.AppendLine($"#block(width: 100%)[#set par(leading: 1em);" +
                              $"#text(size: 10.5pt)[{TypstWriter.Escape(abstractText)}]]");
            }

            sb.AppendLine("#v(10pt)");
        }

        // Subject keyword chips.
        var subjects = Subjects(root, lang);
        // The list is already deduplicated and blank-free, so a count above zero means at least
        // one chip.
        if (subjects.Count > 0)
        {
            sb.AppendLine(TypstWriter.Chips(theme, subjects));
            sb.AppendLine("#v(20pt)");
        }

        // Groups come out in the order their first property appeared on the entity.
        foreach (var group in groups)
        {
            sb.AppendLine(TypstWriter.SectionHeader(theme, group.Title));
            sb.AppendLine(MetadataRows(theme, group.Rows));
            sb.AppendLine("#v(18pt)");
        }

        if (files.Count > 0)
        {
            // The file count is part of the heading; for example, three files give "Distributed
            // files (3)".
            sb.AppendLine(TypstWriter.SectionHeader(theme, $"Distributed files ({files.Count})"));
            sb.AppendLine(FilesTable(theme, files));
        }

        sb.AppendLine("]");
        return sb.ToString();
    }

    /// <summary>
    /// The editable metadata groups of <paramref name="entity"/>, rendered as Typst markup, excluding the
    /// title and subject/keyword fields and — when <paramref name="abstractText"/> carries a description — the
    /// duplicate description too.
    /// </summary>
    internal static string DescriptiveSections(EntityResponse entity, MetadataContext ctx, DocumentTheme theme,
        string lang, string abstractText, System.Func<Guid, string>? resolve)
    {
        // Unlike Build, this path still shows identifier, creator, publisher and access rights as
        // rows. It removes only titles, subjects and dcat keywords.
        var excluded = new HashSet<string>(TitleUris.Concat(SubjectUris).Concat(new[] { "http://www.w3.org/ns/dcat#keyword" }));
        var sb = new StringBuilder();
        // The resolver lets reference, concept and date values render as text here; in Build they
        // are dropped.
        foreach (var group in BuildGroups(entity, ctx, lang, abstractText, excluded, resolve))
        {
            sb.AppendLine(TypstWriter.SectionHeader(theme, group.Title));
            sb.AppendLine(MetadataRows(theme, group.Rows));
            sb.AppendLine("#v(18pt)");
        }

        return sb.ToString();
    }

    /// <summary>
    /// IsLong switches a row from the compact layout to the stacked layout in MetadataRows.
    /// </summary>
    private sealed record MetadataRow(string Key, string Value, bool IsLong);

    /// <summary>
    /// BuildGroups fills Rows; the title is the topic label, or "Metadata" when there is none.
    /// </summary>
    private sealed class PropertyGroup
    {
        public PropertyGroup(string title) => Title = title;

        public string Title { get; }

        public List<MetadataRow> Rows { get; } = new();
    }

    /// <summary>
    /// Writes one Typst #stack call whose items are block(...) expressions, each followed by a
    /// comma. Keys and values are escaped before insertion.
    /// </summary>
    private static string MetadataRows(DocumentTheme t, IReadOnlyList<MetadataRow> rows)
    {
        var sb = new StringBuilder();
        var gap = t.IsRegistry ? "8pt" : "8pt";
        sb.AppendLine($"#stack(spacing: {gap},");
        foreach (var row in rows)
        {
            var key = TypstWriter.Escape(row.Key);
            var value = TypstWriter.Escape(row.Value);
            // Registry rows are white cards with the key in uppercase mono above the value. Long
            // values use 12pt instead of 12.5pt.
            if (t.IsRegistry)
            {
                var valueMarkup = row.IsLong
                    ? $"#text(size: 12pt)[{value}]"
                    : $"#text(size: 12.5pt)[{value}]";
                sb.AppendLine($"  block(width: 100%, fill: white, stroke: 0.5pt + {t.RuleColor}, radius: 6pt, inset: (x: 14pt, y: 11pt))" +
                              $"[#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[#upper[{key}]] " +
                              $"#v(3pt) {valueMarkup}],");
            }
            else
            {
                // Long rows put the key above the value. Short rows use a two-column grid with a
                // fixed 150pt key column.
                var inner = row.IsLong
                    ? $"#text(size: 10pt, fill: {t.MutedColor})[{key}] #v(0pt) #text(size: 10pt)[{value}]"
                    : $"#grid(columns: (150pt, 1fr), column-gutter: 10.5pt, [#text(size: 10pt, fill: {t.MutedColor})[{key}]], [#text(size: 10pt)[{value}]])";
                var padY = row.IsLong ? "6pt" : "4.5pt";
                // Short rows are unbreakable so a key is never split from its value across pages;
                // long rows may flow onto the next page.
                sb.AppendLine($"  block(width: 100%, breakable: {(row.IsLong ? "true" : "false")}, inset: (y: {padY})," +
                              $" stroke: (bottom: (paint: {t.RuleColor}, thickness: 0.5pt, dash: \"dotted\")))[{inner}],");
            }
        }

        sb.AppendLine(")");
        return sb.ToString();
    }

    /// <summary>
    /// Body cells follow the header two at a time, matching the two-column layout, with name first
    /// and format second.
    /// </summary>
    private static string FilesTable(DocumentTheme t, IReadOnlyList<(string Name, string Type)> files)
    {
        var sb = new StringBuilder();
        sb.Append($"table.header([#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[#upper[File name]]], " +
                  $"[#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[#upper[Format]]]),\n");
        foreach (var (name, type) in files)
        {
            sb.Append($"[{TypstWriter.Mono(t, name, 11, t.AccentColor)}], " +
                      $"[#text(size: 11.5pt, fill: {t.InkColor})[{TypstWriter.Escape(type)}]],\n");
        }

        // The $$ raw string keeps Typst's single braces literal; only the double-brace holes are
        // interpolated.
        return $$"""
        #table(
          columns: (1fr, auto),
          stroke: 0.5pt + {{t.RuleColor}},
          inset: (x: 14pt, y: 9pt),
          align: (left + horizon, left + horizon),
          {{sb}}
        )
        """;
    }

    // ---- metadata collection ------------------------------------------------

    private static List<PropertyGroup> BuildGroups(EntityResponse root, MetadataContext ctx,
        string lang, string abstractText, HashSet<string> excludedUris, Func<Guid, string>? resolve = null)
    {
        // The list preserves first-seen order, and the dictionary makes properties with the same
        // topic join one group even when they are not adjacent on the entity.
        var order = new List<PropertyGroup>();
        var byTopic = new Dictionary<string, PropertyGroup>();

        foreach (var property in root.Properties)
        {
            // Skips non-editable properties, empty values and excluded URIs before any text
            // conversion is done.
            if (!property.UserEditable || property.Value.IsEmpty || excludedUris.Contains(property.Value.Uri))
            {
                continue;
            }

            // The description is shown once as the abstract — skip its duplicate row when an abstract is present.
            if (DescriptionUris.Contains(property.Value.Uri) && !string.IsNullOrWhiteSpace(abstractText))
            {
                continue;
            }

            // Values that cannot be converted come back null or blank and produce no row.
            var valueText = ValueToString(property.Value, lang, resolve);
            if (string.IsNullOrWhiteSpace(valueText))
            {
                continue;
            }

            // Only the first profile detail is used. With no profile, the label is the raw
            // property URI and the row goes into the "Metadata" group.
            var profile = ctx.GetMetapropertyInfo(root.ShapeUri, property.Value.Uri).ProfileDetails.FirstOrDefault();
            var label = profile?.Label.GetValueOrDefault(lang) ?? property.Value.Uri;
            var topic = profile?.Topic.GetValueOrDefault(lang);
            var groupTitle = topic is { Length: > 0 } ? topic : "Metadata";

            if (!byTopic.TryGetValue(groupTitle, out var group))
            {
                group = new PropertyGroup(groupTitle);
                byTopic[groupTitle] = group;
                order.Add(group);
            }

            // Long free-text values get the stacked treatment.
            var isLong = valueText.Length > 200 || valueText.Contains('\n');
            // Example: a 201-character value, or any value containing a newline, is long; a
            // 200-character single line is not.
            group.Rows.Add(new MetadataRow(label, valueText, isLong));
        }

        return order;
    }

    /// <summary>
    /// Only distribution children with a non-blank file name are listed; a missing content type
    /// becomes an empty Format cell.
    /// </summary>
    private static List<(string Name, string Type)> BuildFiles(IReadOnlyList<EntityResponse> children, MetadataContext ctx)
    {
        var files = new List<(string Name, string Type)>();
        foreach (var child in children)
        {
            if (!child.IsDistribution())
            {
                continue;
            }

            var name = child.GetFileName(ctx) ?? "";
            if (!string.IsNullOrWhiteSpace(name))
            {
                files.Add((name, child.GetContentType(ctx) ?? ""));
            }
        }

        return files;
    }

    private static string ValueToString(MetapropertyBase value, string lang, Func<Guid, string>? resolve = null)
    {
        // With a resolver, a reference value is shown by the referenced entry's display name rather
        // than the raw GUID the value itself holds.
        if (resolve is not null)
        {
            // These cases exist only when a resolver is supplied. Without one, references,
            // concepts and ISO 8601 values reach the switch below and return null.
            switch (value)
            {
                case PropertyEntityReference { Value: { } id }:
                    return resolve(id);
                case PropertyEntityReferenceCollection referenceCollection:
                    // Items without an id are skipped, and JoinNonEmpty drops blank resolved
                    // names, giving for example "Alpha, Beta".
                    return JoinNonEmpty((referenceCollection.Values ?? []).Select(item => item.Value is { } refId ? resolve(refId) : null));
                case PropertyConcept concept:
                    return ConceptDisplay(concept.Value, lang);
                case PropertyConceptCollection concepts:
                    return JoinNonEmpty((concepts.Values ?? []).Select(item => ConceptDisplay(item, lang)));
                case PropertyIso8601 iso:
                    return iso.Value?.OriginalString;
                case PropertyIso8601Collection dates:
                    return JoinNonEmpty((dates.Values ?? []).Select(item => item.OriginalString));
            }
        }

        // A language map uses the exact language, or else whichever value the map enumerates
        // first. Multi-value strings and URLs are joined with ", ". Numbers use the invariant
        // culture, so 1234.5 stays "1234.5", and booleans become "Yes" or "No".
        return value switch
        {
            PropertyLangStringCollection c => c.Values?.GetValueOrDefault(lang) ?? c.Values?.Values.FirstOrDefault(),
            PropertyLangString ls => ls.Value,
            PropertyString s => s.Value,
            PropertyStringCollection sc => sc.Values is { Count: > 0 } ? string.Join(", ", sc.Values) : null,
            PropertyUrl url => url.Value,
            PropertyUrlCollection urlc => urlc.Values is { Count: > 0 } ? string.Join(", ", urlc.Values) : null,
            PropertyInt32 i => i.Value?.ToString(CultureInfo.InvariantCulture),
            PropertyInt64 l => l.Value?.ToString(CultureInfo.InvariantCulture),
            PropertyDouble d => d.Value?.ToString(CultureInfo.InvariantCulture),
            PropertyBool b => b.Value is null ? null : b.Value.Value ? "Yes" : "No",
            PropertyDateTimeOffset dt => dt.Value?.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    /// <summary>
    /// The display text of the first non-empty value of <paramref name="uri"/> — literal, language map,
    /// multi-value string/URL, number, boolean, or date.
    /// </summary>
    private static string? DisplayValue(EntityResponse root, string uri, string lang) =>
        root.Properties.Select(property => property.Value).FirstOrDefault(v => v.Uri == uri && !v.IsEmpty) is { } value
            ? ValueToString(value, lang)
            : null;

    // ---- helpers ------------------------------------------------------------

    private static string FirstValue(EntityResponse root, IEnumerable<string> uris, string lang) =>
        FirstNonEmpty(uris.Select(uri => DisplayValue(root, uri, lang)).ToArray());

    /// <summary>
    /// Only string collections, language maps and single strings count as subjects; any other value
    /// type under a subject URI is ignored.
    /// </summary>
    private static List<string> Subjects(EntityResponse root, string lang)
    {
        var raw = new List<string>();
        foreach (var property in root.Properties)
        {
            if (property.Value.IsEmpty || !SubjectUris.Contains(property.Value.Uri))
            {
                continue;
            }

            switch (property.Value)
            {
                // Blank entries from the collection are added here and removed by the final
                // filter.
                case PropertyStringCollection sc when sc.Values is { Count: > 0 }:
                    raw.AddRange(sc.Values);
                    break;
                case PropertyLangStringCollection lsc:
                {
                    // Uses the same language fallback as ValueToString: the exact language first,
                    // then the first value in the map.
                    var text = lsc.Values?.GetValueOrDefault(lang) ?? lsc.Values?.Values.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        raw.Add(text);
                    }
                    break;
                }
                case PropertyString s when !string.IsNullOrWhiteSpace(s.Value):
                    raw.Add(s.Value);
                    break;
            }
        }

        // Distinct is case-sensitive and keeps first-occurrence order, so ["Health", "Health",
        // "health"] becomes ["Health", "health"].
        return raw.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
    }

    /// <summary>
    /// Returns "" rather than null, which lets Build read the Length of the result without a null
    /// check.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Trims each part and drops blank ones. For example, [" a ", null, "", "b"] gives "a, b", and
    /// an all-blank input gives null, which removes the row.
    /// </summary>
    internal static string? JoinNonEmpty(IEnumerable<string?> values)
    {
        var parts = values.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text!.Trim()).ToList();
        return parts.Count != 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// Tries the label in the requested language, then the first non-blank label in any language,
    /// then the notation, and finally the concept URI.
    /// </summary>
    private static string? ConceptDisplay(ConceptValue? concept, string lang)
    {
        if (concept is null)
        {
            return null;
        }

        return concept.Label?.GetValueOrDefault(lang)
            ?? concept.Label?.Values.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))
            ?? concept.Notation
            ?? concept.Uri;
    }
}
