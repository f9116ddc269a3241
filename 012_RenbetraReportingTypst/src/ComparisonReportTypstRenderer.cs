/*
 * Turns a comparison result tree and two side descriptions into Typst markup written to a
 * TextWriter. Build only captures the output of Write in a string. Write sends the preamble, then
 * one page wrapper holding a masthead, a title, two side cards, summary tiles, an optional
 * missing-items note, and then either a no-differences block or the recursive section tree.
 * EmitSection splits each node's children into nested sections and item rows, and EmitItem walks
 * item subtrees. EmitCard draws each card and hands every field change to a word, line, value or
 * option renderer according to its style. User text goes through Inline or TypstWriter escaping
 * before it is placed into markup, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Renbetra.Comparison;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Themes;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Renders comparison reports (same-item version diffs) as <c>.typ</c> source.
/// </summary>
/// <remarks>
/// <para>
/// Layout: a comparison-flavored masthead (eyebrow <c>COMPARISON REPORT</c>) plus short
/// <c>Old → New</c> title block, a two-column version card, summary count tiles, then the
/// change section tree. Section headers carry the path, a change count and a rule. Each changed
/// item renders as a card: a colored left rule (green/red/blue/purple by change kind), the item
/// name, its type label, a change badge, the item title, and a grid of field rows with their
/// language — words struck and inserted with word-level diff highlights. Unchanged sections and
/// unchanged items stay collapsed to counts.
/// </para>
/// </remarks>
public static class ComparisonReportTypstRenderer
{
    // Accent colors for each change kind.
    const string AddedColor = "rgb(\"#107C10\")";
    const string RemovedColor = "rgb(\"#C42B1C\")";
    const string ModifiedColor = "rgb(\"#0F6CBD\")";
    const string MovedColor = "rgb(\"#7455A8\")";

    // Detail rendering is bounded so a heavily rewritten item cannot stall PDF compilation.
    const int MaxCodeLines = 400;
    /// <summary>
    /// Caps the card indent depth. An item nested 10 levels deep is padded 6 × 14 = 84pt, the same
    /// as one nested 6 levels deep.
    /// </summary>
    const int MaxIndent = 6;
    /// <summary>
    /// Caps the PDF outline level. A section at depth 7 asks for level 8 and gets level 6.
    /// </summary>
    const int MaxBookmarkLevel = 6;

    /// <summary>
    /// These are the characters at which DiffPlex cuts both texts into pieces. WordDiff later
    /// rebuilds the visible text by concatenating those pieces.
    /// </summary>
    readonly static char[] WordSeparators = new[] { ' ', '\t', '\n', '.', ',', ';', ':', '?', '!', '(', ')' };

    /// <summary>Builds a complete comparison <c>.typ</c> document in memory.</summary>
    public static string Build(ComparisonResult result, ComparisonReportSide oldSide, ComparisonReportSide newSide,
        int missingItemCount, DocumentTheme theme, TypstExportOptions options)
    {
        // Build and Write produce the same markup; Build collects it in memory instead of
        // streaming it.
        var sw = new StringWriter();
        Write(sw, result, oldSide, newSide, missingItemCount, theme, options);
        return sw.ToString();
    }

    /// <summary>Writes a complete comparison <c>.typ</c> document to <paramref name="output"/>.</summary>
    public static void Write(TextWriter output, ComparisonResult result, ComparisonReportSide oldSide,
        ComparisonReportSide newSide, int missingItemCount, DocumentTheme theme, TypstExportOptions options)
    {
        // The result, theme and options are required. Null sides become empty sides, so both
        // labels fall back to the root node's label.
        if (result == null) { throw new ArgumentNullException(nameof(result)); }
        if (theme == null) { throw new ArgumentNullException(nameof(theme)); }
        if (options == null) { throw new ArgumentNullException(nameof(options)); }
        oldSide = oldSide ?? new ComparisonReportSide();
        newSide = newSide ?? new ComparisonReportSide();

        var itemLabel = GetNodeLabel(result.Root);
        var oldLabel = FirstNonBlank(oldSide.Label, itemLabel);
        var newLabel = FirstNonBlank(newSide.Label, itemLabel);
        // Equal labels collapse to one title. Different labels give, for example, "Orders → Orders
        // v2". The comparison is ordinal, so labels that differ only in case still produce an
        // arrow title.
        var documentTitle = string.Equals(oldLabel, newLabel, StringComparison.Ordinal)
            ? newLabel
            : oldLabel + " → " + newLabel;
        // The 48-character shortened title is used only in the running header. The preamble, the
        // footer and the title block get the full title.
        var truncated = RenderFormat.Truncate(documentTitle, 48);

        DocumentShell.Preamble(output, theme, options, documentTitle);

        var runningHeader = DocumentShell.SuppressOnFirstPage(
            DocumentShell.RunningHeader(theme, truncated, ReportingStrings.ComparisonReport));
        var runningFooter = DocumentShell.RunningFooter(theme, documentTitle);
        // This opens the page content block. Everything up to the closing "]" at the end of Write
        // must be written between the two, or the markup is left unbalanced.
        output.WriteLine($"#page(header: {runningHeader}, footer: {runningFooter})[");

        output.WriteLine(DocumentShell.Masthead(theme, options, ReportingStrings.ComparisonReport, null));
        AppendTitleBlock(output, theme, documentTitle);
        output.WriteLine("#v(16pt)");

        // The old and new side cards sit in two equal columns. SideCard returns bracketed content
        // so each card fits directly as a grid cell.
        output.WriteLine("#grid(columns: (1fr, 1fr), column-gutter: 14pt, "
            + SideCard(theme, ReportingStrings.OldVersion, oldSide, oldLabel) + ", "
            + SideCard(theme, ReportingStrings.NewVersion, newSide, newLabel) + ")");
        output.WriteLine("#v(14pt)");

        output.WriteLine(SummaryTiles(theme, result.Summary));

        // The warning note is written only for a positive count; zero or a negative count writes
        // nothing.
        if (missingItemCount > 0)
        {
            var note = string.Format(CultureInfo.CurrentCulture,
                ReportingStrings._0ReferencedItemsCouldNotBeLoaded, TypstWriter.Int(missingItemCount));
            output.WriteLine($"#block(width: 100%, breakable: true, above: 12pt, fill: rgb(\"#FFF4CE\"), "
                + $"stroke: 0.5pt + rgb(\"#E0B400\"), radius: 3pt, inset: (x: 10pt, y: 8pt))"
                + $"[#set par(justify: false); #text(size: 9.5pt, fill: rgb(\"#4A3B00\"))[{Inline(note)}]]");
        }

        // With no changes the section tree is skipped entirely and a single neutral block is
        // written instead.
        if (!result.HasChanges)
        {
            output.WriteLine($"#block(width: 100%, breakable: true, above: 18pt, fill: {theme.SurfaceColor}, "
                + $"stroke: 0.5pt + {theme.RuleColor}, radius: 3pt, inset: 12pt)"
                + $"[#set par(justify: false); #text(size: 11pt)[{Inline(ReportingStrings.NoDifferencesFound)}]]");
        }
        else
        {
            output.WriteLine("#v(6pt)");
            // The root goes in with isRoot true so it is emitted even if it is unchanged. Its
            // label starts the breadcrumb path that child sections extend.
            EmitSection(output, theme, result.Root, itemLabel, depth: 0, isRoot: true);
        }

        // Closes the page block opened above.
        output.WriteLine("]");
    }

    // --- Header blocks ----------------------------------------------------------------

    static void AppendTitleBlock(TextWriter output, DocumentTheme theme, string documentTitle)
    {
        // Writes the eyebrow, a level-1 heading with the full title, and an italic "generated"
        // line. That line is formatted from the current local time with the current culture.
        output.WriteLine("#block(width: 100%)[#set par(justify: false, spacing: 0pt); #set text(hyphenate: false);"
            + $" #text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.AccentColor}, tracking: 1.3pt, bottom-edge: \"bounds\")"
            + $"[#upper[{TypstWriter.Escape(ReportingStrings.ComparisonReport)}]]"
            + "#v(20pt) "
            + TypstWriter.Heading(1, "#text(size: 24pt, weight: 700, top-edge: \"cap-height\")[" + TypstWriter.EscapeBreakable(documentTitle) + "]")
            + "#v(10pt)"
            + $" #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TypstWriter.Escape(string.Format(CultureInfo.CurrentCulture, ReportingStrings.Generated0, RenderFormat.GeneratedOn(DateTime.Now)))}]]");
    }

    /// <summary>
    /// Builds one version card as a bracketed grid cell. The eyebrow and label always appear; the
    /// version, date, user and message lines appear only when they have non-blank values.
    /// </summary>
    static string SideCard(DocumentTheme theme, string eyebrow, ComparisonReportSide side, string label)
    {
        var items = new List<string>();
        items.Add(TypstWriter.Eyebrow(theme, eyebrow, null));
        items.Add("#text(size: 11pt, weight: 600)[" + TypstWriter.EscapeBreakable(label) + "]");
        if (side.Version.HasValue)
        {
            var version = string.Format(CultureInfo.CurrentCulture, ReportingStrings.Version0,
                TypstWriter.Int(side.Version.Value));
            // When both a version and a date exist, they share one line: the formatted version,
            // two spaces, then the trimmed date text.
            if (!string.IsNullOrWhiteSpace(side.DateText)) version += "  " + side.DateText.Trim();
            items.Add(TypstWriter.Mono(theme, version, 8.5, theme.MutedColor, 400));
        }
        else if (!string.IsNullOrWhiteSpace(side.DateText))
        {
            items.Add(TypstWriter.Mono(theme, side.DateText.Trim(), 8.5, theme.MutedColor, 400));
        }
        if (!string.IsNullOrWhiteSpace(side.User))
        {
            items.Add($"#text(size: 9.5pt, fill: {theme.MutedColor})[{Inline(side.User.Trim())}]");
        }
        if (!string.IsNullOrWhiteSpace(side.Message))
        {
            items.Add($"#text(size: 9.5pt, style: \"italic\", fill: {theme.MutedColor})[{Inline(ToSingleLine(side.Message))}]");
        }
        // Each entry is wrapped in brackets as a stack child. The eyebrow and label are always
        // present, so the stack is never empty.
        var stack = "#stack(spacing: 5pt, " + string.Join(", ", items.Select(x => "[" + x + "]")) + ")";
        return $"[#block(width: 100%, breakable: true, fill: {theme.SurfaceColor}, stroke: 0.5pt + {theme.RuleColor}, radius: 3pt, inset: (x: 10pt, y: 9pt))"
            + $"[#set par(justify: false); #set text(hyphenate: false); {stack}]]";
    }

    /// <summary>
    /// The four tiles always appear in the order Added, Removed, Modified, Moved, including tiles
    /// whose count is zero. Auto columns size each tile to its content.
    /// </summary>
    static string SummaryTiles(DocumentTheme theme, ComparisonSummary summary)
    {
        var tiles = string.Join(", ", new[]
        {
            SummaryTile(theme, summary.AddedCount, ReportingStrings.Added, AddedColor),
            SummaryTile(theme, summary.RemovedCount, ReportingStrings.Removed, RemovedColor),
            SummaryTile(theme, summary.ModifiedCount, ReportingStrings.Modified, ModifiedColor),
            SummaryTile(theme, summary.MovedCount, ReportingStrings.Moved, MovedColor)
        });
        return "#grid(columns: (auto, auto, auto, auto), column-gutter: 28pt, " + tiles + ")";
    }

    static string SummaryTile(DocumentTheme theme, int count, string label, string color)
    {
        return $"[#stack(spacing: 3pt, [#text(size: 20pt, weight: 700, fill: {color})[{TypstWriter.Int(count)}]], "
            + $"[#text(size: 8.5pt, fill: {theme.MutedColor})[{TypstWriter.Escape(label)}]])]";
    }

    // --- Change sections --------------------------------------------------------------

    /// <summary>A container node with children, i.e. one that becomes a section.</summary>
    static bool IsSection(ChangeNode node) => node.IsContainer && node.Children.Count > 0;

    /// <summary>A node with no changes of its own and no changes anywhere inside it.</summary>
    static bool IsUnchangedSection(ChangeNode node) =>
        node.Kind == ChangeKind.Unchanged && !node.HasFieldChanges && !node.HasChangesInSubtree;

    /// <summary>
    /// True when the node itself changed: either its kind is not Unchanged or it has field changes.
    /// Changes further down the subtree are not considered here, unlike IsUnchangedSection.
    /// </summary>
    static bool IsChanged(ChangeNode node) => node.Kind != ChangeKind.Unchanged || node.HasFieldChanges;

    /// <summary>Emits a section: heading, its own card, changed items, then child sections in order.</summary>
    static int EmitSection(TextWriter output, DocumentTheme theme, ChangeNode node, string path, int depth, bool isRoot)
    {
        // A non-root section with nothing changed anywhere writes nothing at all. The parent's
        // note counts such sections separately through IsUnchangedSection.
        if (!isRoot && IsUnchangedSection(node)) { return 1; }

        var rows = new List<ChangeNode>();
        var sections = new List<ChangeNode>();
        foreach (var child in node.Children)
        {
            // Only containers with at least one child become subsections. Leaves and childless
            // containers are treated as item rows.
            if (IsSection(child)) { sections.Add(child); } else { rows.Add(child); }
        }
        // The header count is the recursive count of changed rows, plus one if the section node
        // has its own field changes; nested sections are not included. Example: two rows, one of
        // them changed and holding one changed child, plus own field changes, gives 2 + 1 = 3.
        var sectionChanges = rows.Sum(CountChangedRows) + (node.HasFieldChanges ? 1 : 0);

        // The outline level is depth + 1, capped at 6. The visible heading uses depth + 2, so
        // sections sit below the level-1 document title.
        output.WriteLine(TypstWriter.Bookmark(Math.Min(depth + 1, MaxBookmarkLevel), GetNodeLabel(node)));
        output.WriteLine(SectionHeaderBlock(theme, path, node, sectionChanges, depth + 2));

        // The section's own card gets empty display text because the header already shows the
        // path. Moved sections also get a card so the move description appears even without field
        // changes.
        if (node.HasFieldChanges || node.Kind == ChangeKind.Moved)
        {
            EmitCard(output, theme, node, indent: 0, displayText: string.Empty, isContext: false);
        }

        var unchangedItems = 0;
        // Each row is either drawn or returned as collapsed counts. The sum feeds the unchanged
        // note below.
        foreach (var row in rows)
        {
            unchangedItems += EmitItem(output, theme, row, indent: 0);
        }
        // Unchanged subsections are counted here because EmitSection writes nothing for them.
        var unchangedSections = sections.Count(IsUnchangedSection);
        var note = UnchangedNote(unchangedItems, unchangedSections);
        if (note != null)
        {
            output.WriteLine($"#block(width: 100%, above: 4pt, below: 4pt)"
                + $"[#text(size: 9pt, fill: {theme.MutedColor})[{Inline(note)}]]");
        }

        // Subsections come after this section's rows, in child order. The path grows with " / ",
        // for example "Root / Forms / Main".
        foreach (var child in sections)
        {
            EmitSection(output, theme, child, path + " / " + GetNodeLabel(child), depth + 1, isRoot: false);
        }
        return 0;
    }

    /// <summary>
    /// Emits one changed item, or — as an unchanged anchor with changes below it — a muted
    /// context line, then recurses so nested changes stay visible. Returns how many items were
    /// collapsed rather than shown. Child items with no changes at all are rolled into the
    /// counts instead of repeated as blank lines.
    /// </summary>
    static int EmitItem(TextWriter output, DocumentTheme theme, ChangeNode node, int indent)
    {
        var itemChanged = IsChanged(node);
        // A node with no change of its own and none below it counts as one collapsed item, however
        // large its subtree is.
        if (!itemChanged && !node.HasChangesInSubtree) { return 1; }

        // An unchanged node with changes below becomes a muted context card with no badge and no
        // field grid. It keeps nested changes anchored under their parent.
        EmitCard(output, theme, node, indent, ToSingleLine(node.DisplayLabel), isContext: !itemChanged);
        var collapsed = 0;
        foreach (var child in node.Children)
        {
            // Children are indented one more level. All children are walked as items, including
            // containers, so there is no further section split inside an item.
            collapsed += EmitItem(output, theme, child, indent + 1);
        }
        return collapsed;
    }

    /// <summary>
    /// Mirrors EmitItem's pruning but counts only nodes that are themselves changed, not context
    /// cards. Example: an unchanged anchor with two changed children gives 0 + 2 = 2.
    /// </summary>
    static int CountChangedRows(ChangeNode node)
    {
        var changed = IsChanged(node);
        if (!changed && !node.HasChangesInSubtree) { return 0; }
        return (changed ? 1 : 0) + node.Children.Sum(CountChangedRows);
    }

    /// <summary>
    /// Returns null when both counts are zero, and the caller then writes no note. Otherwise the
    /// singular or plural phrases are joined with ", ", for example three items and one section
    /// gives two parts.
    /// </summary>
    static string UnchangedNote(int unchangedItems, int unchangedSections)
    {
        var parts = new List<string>();
        if (unchangedItems == 1) { parts.Add(ReportingStrings.OneUnchangedItem); }
        else if (unchangedItems > 1)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, ReportingStrings._0UnchangedItems,
                TypstWriter.Int(unchangedItems)));
        }
        if (unchangedSections == 1) { parts.Add(ReportingStrings.OneUnchangedSection); }
        else if (unchangedSections > 1)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, ReportingStrings._0UnchangedSections,
                TypstWriter.Int(unchangedSections)));
        }
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>Section banner: heading with the path, change count, and a rule below.</summary>
    static string SectionHeaderBlock(DocumentTheme theme, string path, ChangeNode node, int changeCount, int headingLevel)
    {
        var badge = string.Empty;
        // Only added, removed and moved sections get a badge in the header; modified sections show
        // just their change count.
        if (node.Kind == ChangeKind.Added || node.Kind == ChangeKind.Removed || node.Kind == ChangeKind.Moved)
        {
            badge = " #h(6pt) " + KindBadge(node.Kind);
        }
        string countText;
        if (changeCount == 0) { countText = ReportingStrings.NoChanges; }
        else if (changeCount == 1) { countText = ReportingStrings.OneChange; }
        else
        {
            countText = string.Format(CultureInfo.CurrentCulture, ReportingStrings._0Changes,
                TypstWriter.Int(changeCount));
        }
        // The block is unbreakable so the heading, count and rule stay together on one page. The
        // path is on the left and the count on the right, both aligned to the bottom.
        return "#block(width: 100%, breakable: false, above: 18pt, below: 8pt)"
            + "[#set par(justify: false); #set text(hyphenate: false);"
            + "#grid(columns: (1fr, auto), column-gutter: 12pt, align: (left + bottom, right + bottom), ["
            + TypstWriter.Heading(headingLevel, "#text(size: 13pt, weight: 600)[" + TypstWriter.EscapeBreakable(path) + "]" + badge)
            + "], "
            + $"[#text(font: \"{theme.MonoFont}\", size: 8.5pt, fill: {theme.MutedColor})[{TypstWriter.Escape(countText)}]])"
            + "#v(3pt) #line(length: 100%, stroke: 0.5pt + " + theme.RuleColor + ")]";
    }

    /// <summary>
    /// The badge uses a tint of the kind's accent color at 88% transparency behind text in the full
    /// color. Callers only pass kinds that have a color.
    /// </summary>
    static string KindBadge(ChangeKind kind)
    {
        var color = KindColor(kind);
        return $"#box(fill: {color}.transparentize(88%), inset: (x: 6pt, y: 2pt), radius: 3pt)"
            + $"[#text(size: 8pt, weight: 600, fill: {color})[{TypstWriter.Escape(KindLabel(kind))}]]";
    }

    /// <summary>
    /// Returns null for Unchanged or any other kind not listed. EmitCard turns null into the rule
    /// color with ??.
    /// </summary>
    static string KindColor(ChangeKind kind)
    {
        if (kind == ChangeKind.Added) return AddedColor;
        if (kind == ChangeKind.Removed) return RemovedColor;
        if (kind == ChangeKind.Modified) return ModifiedColor;
        if (kind == ChangeKind.Moved) return MovedColor;
        return null;
    }

    /// <summary>
    /// Returns an empty label for any kind without a color.
    /// </summary>
    static string KindLabel(ChangeKind kind)
    {
        if (kind == ChangeKind.Added) return ReportingStrings.Added;
        if (kind == ChangeKind.Removed) return ReportingStrings.Removed;
        if (kind == ChangeKind.Modified) return ReportingStrings.Modified;
        if (kind == ChangeKind.Moved) return ReportingStrings.Moved;
        return string.Empty;
    }

    // --- Item cards -------------------------------------------------------------------

    /// <summary>
    /// One item card: a surface block with an accent left rule and the item's field rows.
    /// </summary>
    static void EmitCard(TextWriter output, DocumentTheme theme, ChangeNode node, int indent, string displayText, bool isContext)
    {
        // Context cards always use the neutral rule color. Other cards use the kind color, and
        // Unchanged items with field changes fall back to the rule color because KindColor returns
        // null.
        var accent = isContext ? theme.RuleColor : KindColor(node.Kind) ?? theme.RuleColor;
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(node.Name))
        {
            meta.Add($"#box(fill: {theme.TrackColor}, inset: (x: 5pt, y: 2pt), radius: 3pt, baseline: 25%)"
                + $"[#text(font: \"{theme.MonoFont}\", size: 8.5pt)[{TypstWriter.EscapeBreakable(node.Name)}]]");
        }
        if (!string.IsNullOrWhiteSpace(node.TypeLabel))
        {
            meta.Add($"#text(size: 9pt, fill: {theme.MutedColor})[{TypstWriter.Escape(node.TypeLabel)}]");
        }
        // The badge is left out on context cards and on Unchanged items. An item that only has
        // field changes therefore shows no badge.
        if (!isContext && node.Kind != ChangeKind.Unchanged)
        {
            meta.Add(KindBadge(node.Kind));
        }
        var moved = MovedDescription(node);
        if (moved != null)
        {
            meta.Add($"#text(size: 9pt, fill: {MovedColor})[{Inline(moved)}]");
        }

        var fragment = new StringBuilder();
        fragment.Append($"#block(width: 100%, breakable: true, above: 6pt, below: 6pt, fill: {theme.SurfaceColor}, ");
        // A 3pt accent stroke on the left marks the change kind, and the other three sides get a
        // thin neutral border.
        fragment.Append($"stroke: (left: 3pt + {accent}, rest: 0.5pt + {theme.RuleColor}), radius: 3pt, inset: (x: 10pt, y: 8pt))[");
        fragment.AppendLine();
        fragment.AppendLine("#set par(justify: false, spacing: 6pt)");
        fragment.AppendLine("#set text(hyphenate: false, size: 10pt)");
        if (meta.Count > 0)
        {
            // Meta entries are separated by 6pt gaps. The blank line after them starts a new Typst
            // paragraph for the title.
            fragment.AppendLine(string.Join(" #h(6pt) ", meta));
            fragment.AppendLine();
        }
        // Section cards pass empty text and skip this title line. Removed items are struck and
        // muted, context items are muted, and everything else is plain.
        if (!string.IsNullOrWhiteSpace(displayText))
        {
            if (node.Kind == ChangeKind.Removed)
            {
                fragment.AppendLine($"#strike[#text(fill: {theme.MutedColor})[{Inline(displayText)}]]");
            }
            else if (isContext)
            {
                fragment.AppendLine($"#text(fill: {theme.MutedColor})[{Inline(displayText)}]");
            }
            else
            {
                fragment.AppendLine(Inline(displayText));
            }
            fragment.AppendLine();
        }
        // Context cards never show fields, even if FieldChanges holds entries.
        if (!isContext && node.FieldChanges.Count > 0)
        {
            fragment.AppendLine(FieldGrid(theme, node.FieldChanges));
        }
        fragment.Append(']');
        var body = fragment.ToString();
        // Each level adds 14pt of left padding, capped by MaxIndent; indent 2 gives 28pt.
        if (indent > 0)
        {
            body = $"#pad(left: {Math.Min(indent, MaxIndent) * 14}pt)[{body}]";
        }
        output.WriteLine(body);
    }

    /// <summary>
    /// Returns null unless the node is Moved and has move data. A reparent with an old parent label
    /// gives "moved from". Otherwise the positions are shown 1-based, so OldIndex 0 and NewIndex 2
    /// read as positions 1 and 3; this includes a reparent with a blank old parent label.
    /// </summary>
    static string MovedDescription(ChangeNode node)
    {
        if (node.Kind != ChangeKind.Moved || node.Move == null) { return null; }
        if (node.Move.IsReparent && !string.IsNullOrWhiteSpace(node.Move.OldParentLabel))
        {
            return string.Format(CultureInfo.CurrentCulture, ReportingStrings.MovedFrom0,
                ToSingleLine(node.Move.OldParentLabel));
        }
        return string.Format(CultureInfo.CurrentCulture, ReportingStrings.MovedFromPosition0To1,
            TypstWriter.Int(node.Move.OldIndex + 1), TypstWriter.Int(node.Move.NewIndex + 1));
    }

    /// <summary>
    /// Each field change adds exactly two cells, a label and a value. The two-column grid therefore
    /// pairs them row by row.
    /// </summary>
    static string FieldGrid(DocumentTheme theme, List<FieldChange> fieldChanges)
    {
        var cells = new List<string>();
        foreach (var change in fieldChanges)
        {
            cells.Add("[" + FieldLabelCell(theme, change) + "]");
            cells.Add("[" + FieldValueCell(theme, change) + "]");
        }
        return "#grid(columns: (110pt, 1fr), column-gutter: 10pt, row-gutter: 7pt, "
            + "align: (left + top, left + top), " + string.Join(", ", cells) + ")";
    }

    /// <summary>
    /// A null field name renders as empty. A non-blank language adds a small mono tag on a new line
    /// under the name.
    /// </summary>
    static string FieldLabelCell(DocumentTheme theme, FieldChange change)
    {
        var label = $"#text(size: 9pt, fill: {theme.MutedColor})[{TypstWriter.Escape(change.FieldName ?? string.Empty)}]";
        if (!string.IsNullOrWhiteSpace(change.Language))
        {
            label += $" #linebreak() #box(stroke: 0.5pt + {theme.RuleColor}, radius: 2pt, inset: (x: 4pt, y: 1.5pt))"
                + $"[#text(font: \"{theme.MonoFont}\", size: 7.5pt, fill: {theme.MutedColor})[{TypstWriter.Escape(change.Language)}]]";
        }
        return label;
    }

    /// <summary>
    /// Dispatches on the field style. Any style other than Code, Value or Options falls through to
    /// the inline word diff.
    /// </summary>
    static string FieldValueCell(DocumentTheme theme, FieldChange change)
    {
        switch (change.Style)
        {
            case FieldChangeStyle.Code:
                return LineDiff(theme, change.OldValue, change.NewValue);
            case FieldChangeStyle.Value:
                return ValueChange(theme, change.OldValue, change.NewValue);
            case FieldChangeStyle.Options:
                return OptionChips(theme, change.OptionChanges);
            default:
                return WordDiff(change.OldValue, change.NewValue);
        }
    }

    /// <summary>
    /// Inline word-level diff. Each insertion/deletion piece carries leading/trailing spaces,
    /// so the change segments are trimmed and a plain space is emitted outside the highlight —
    /// every change reads as a word between spaces, never stacked padding ("word word word").
    /// </summary>
    static string WordDiff(string oldValue, string newValue)
    {
        // Null values become empty strings and line endings are unified. Only when both sides are
        // empty is there nothing to render.
        var oldText = NormalizeNewlines(oldValue);
        var newText = NormalizeNewlines(newValue);
        if (oldText.Length == 0 && newText.Length == 0) { return string.Empty; }

        // The third argument, false, makes whitespace changes count as differences in the word
        // diff.
        var diff = new Differ().CreateWordDiffs(oldText, newText, false, WordSeparators);
        var fragment = new StringBuilder();
        // The cursor indexes the new-side pieces. Pieces between the last block's end and the next
        // block's insert start are unchanged and are written plain, while removed text is taken
        // from the old-side pieces.
        var cursor = 0;
        foreach (var block in diff.DiffBlocks)
        {
            fragment.Append(Inline(Join(diff.PiecesNew, cursor, block.InsertStartB - cursor)));
            var removed = Join(diff.PiecesOld, block.DeleteStartA, block.DeleteCountA);
            var inserted = Join(diff.PiecesNew, block.InsertStartB, block.InsertCountB);
            AppendRun(fragment, removed, RemovedColor, strike: true);
            // A small gap is added only when both the removed and inserted runs have visible text,
            // so a replacement reads "old new". Pure inserts and pure deletes get no extra space.
            if (removed.Trim().Length > 0 && inserted.Trim().Length > 0) { fragment.Append("#h(0.25em)"); }
            AppendRun(fragment, inserted, AddedColor, strike: false);
            // The cursor moves past the inserted pieces. For a pure deletion InsertCountB is 0, so
            // the cursor stops at InsertStartB.
            cursor = block.InsertStartB + block.InsertCountB;
        }
        // Writes the unchanged tail after the last block. When there are no blocks at all, this
        // writes the whole new text.
        fragment.Append(Inline(Join(diff.PiecesNew, cursor, diff.PiecesNew.Count - cursor)));
        return fragment.ToString();
    }

    /// <summary>
    /// Emits a changed piece as Inline-escaped text with outer whitespace outside the highlight,
    /// so words breathe between the same plain spaces as unchanged text instead of stacking
    /// padding on both sides of a changed word.
    /// </summary>
    static void AppendRun(StringBuilder fragment, string text, string color, bool strike)
    {
        // An empty run writes nothing, and a whitespace-only run is written plain with no
        // highlight.
        if (text.Length == 0) { return; }
        var core = text.Trim();
        if (core.Length == 0)
        {
            fragment.Append(Inline(text));
            return;
        }
        // Everything before the trimmed core is whitespace and the core starts with a
        // non-whitespace character, so IndexOf finds the core exactly at the leading edge. " foo "
        // becomes " " + highlighted "foo" + " ".
        var leading = text.IndexOf(core, StringComparison.Ordinal);
        fragment.Append(Inline(text.Substring(0, leading)));
        var body = Inline(core);
        if (strike)
        {
            body = "#strike[" + body + "]";
        }
        // The highlight uses the run color at 80% transparency. Removed runs are also struck
        // inside the highlight.
        fragment.Append($"#highlight(fill: {color}.transparentize(80%), extent: 1pt)[{body}]");
        fragment.Append(Inline(text.Substring(leading + core.Length)));
    }

    /// <summary>
    /// The range is clamped: a non-positive count or a start past the end gives an empty string,
    /// and the end never goes beyond the list.
    /// </summary>
    static string Join(IReadOnlyList<string> pieces, int start, int count)
    {
        if (count <= 0 || start >= pieces.Count) { return string.Empty; }
        var sb = new StringBuilder();
        var end = Math.Min(pieces.Count, start + count);
        for (var i = start; i < end; i++) { sb.Append(pieces[i]); }
        return sb.ToString();
    }

    /// <summary>
    /// Multi-line structural field (code, SQL, XML, document-type definitions…): a table with
    /// a prefix column and one raw Typst string per line, so added lines sit on a green wash and
    /// removed lines on a red wash with muted text, while unchanged lines show plain. Lines past
    /// the limit are summarized in a muted "N more lines" row. Preserves whitespace and never
    /// markup-interprets.
    /// </summary>
    static string LineDiff(DocumentTheme theme, string oldValue, string newValue)
    {
        // With ignoreWhiteSpace set, lines that differ only in whitespace are treated as unchanged
        // rows.
        var diff = InlineDiffBuilder.Diff(NormalizeNewlines(oldValue), NormalizeNewlines(newValue), ignoreWhiteSpace: true, ignoreCase: false);
        var rows = new List<string>();
        var rendered = 0;
        var truncated = 0;
        foreach (var line in diff.Lines)
        {
            // Imaginary lines are skipped and do not count toward the limit.
            if (line.Type == ChangeType.Imaginary) { continue; }
            // After MaxCodeLines rows, the remaining lines are only counted. 450 visible lines
            // give 400 rows plus a "50 more lines" row.
            if (rendered >= MaxCodeLines) { truncated++; continue; }
            rendered++;
            // Each line is placed in a raw string literal, so its content shows verbatim and is
            // never read as markup.
            var code = "#raw(\"" + TypstWriter.EscapeLiteral(line.Text ?? string.Empty) + "\")";
            if (line.Type == ChangeType.Inserted)
            {
                var wash = "rgb(\"#107C10\").transparentize(85%)";
                // The plus sign is escaped so Typst reads it as literal text.
                rows.Add($"table.cell(fill: {wash})[#text(fill: {AddedColor}, weight: 700)[\\+]]");
                rows.Add($"table.cell(fill: {wash})[{code}]");
            }
            else if (line.Type == ChangeType.Deleted)
            {
                var wash = "rgb(\"#C42B1C\").transparentize(85%)";
                rows.Add($"table.cell(fill: {wash})[#text(fill: {RemovedColor}, weight: 700)[−]]");
                rows.Add($"table.cell(fill: {wash})[#text(fill: {theme.MutedColor})[{code}]]");
            }
            else
            {
                // Unchanged lines get an empty prefix cell and plain code.
                rows.Add("[]");
                rows.Add("[" + code + "]");
            }
        }
        if (truncated > 0)
        {
            rows.Add("[]");
            rows.Add($"[#text(fill: {theme.MutedColor})[{TypstWriter.Escape(string.Format(CultureInfo.CurrentCulture, ReportingStrings._0MoreLines, TypstWriter.Int(truncated)))}]]");
        }
        // Nothing is written when the diff produced no rows.
        if (rows.Count == 0) { return string.Empty; }
        // Short snippets stay unbreakable; long ones may break across pages.
        var breakable = rendered > 12 ? "true" : "false";
        // clip keeps the colored row fills inside the rounded border.
        return $"#block(width: 100%, breakable: {breakable}, stroke: 0.5pt + {theme.RuleColor}, radius: 3pt, clip: true, inset: 0pt)["
            + $"#set text(font: \"{theme.MonoFont}\", size: 8.5pt); #set par(justify: false, leading: 4pt); "
            + "#table(columns: (14pt, 1fr), stroke: none, inset: (x: 5pt, y: 2.5pt), "
            + "align: (center + top, left + top), " + string.Join(", ", rows) + ")]";
    }

    /// <summary>A single changed scalar value: removed value struck, added value colored, joined by an arrow.</summary>
    static string ValueChange(DocumentTheme theme, string oldValue, string newValue)
    {
        // Whitespace-only values count as absent. The arrow appears only when both sides have
        // values, for example a struck "10" → "20"; a blank old value shows only the new one.
        var hasOld = !string.IsNullOrWhiteSpace(oldValue);
        var hasNew = !string.IsNullOrWhiteSpace(newValue);
        var fragment = new StringBuilder();
        if (hasOld) { fragment.Append($"#strike[#text(fill: {theme.MutedColor})[{Inline(oldValue.Trim())}]]"); }
        if (hasOld && hasNew) { fragment.Append(" #h(6pt) → #h(6pt) "); }
        if (hasNew) { fragment.Append(Inline(newValue.Trim())); }
        return fragment.ToString();
    }

    /// <summary>
    /// Controlled-vocabulary changes as chips: a chip per option, green "added", struck red
    /// "removed", or a gray chip showing the old → new value for an option whose meaning
    /// changed under the same code, with the code shown bold in front.
    /// </summary>
    static string OptionChips(DocumentTheme theme, List<OptionChange> options)
    {
        // A null or empty option list renders nothing.
        if (options == null || options.Count == 0) { return string.Empty; }
        var chips = new List<string>();
        foreach (var option in options)
        {
            // A null option value becomes an empty code, and the code is trimmed.
            var code = (option.Value ?? string.Empty).Trim();
            switch (option.Kind)
            {
                // Added options get a green chip and removed options a struck red chip. Any other
                // kind gets a neutral chip showing the old label struck, then the new one, with
                // the code in bold in front when the code is non-empty.
                case FieldChangeKind.Added:
                    chips.Add(Chip("rgb(\"#107C10\").transparentize(88%)", AddedColor,
                        Inline(OptionDisplay(code, option.NewLabel))));
                    break;
                case FieldChangeKind.Removed:
                    chips.Add(Chip("rgb(\"#C42B1C\").transparentize(88%)", RemovedColor,
                        $"#strike[#text(fill: {theme.MutedColor})[{Inline(OptionDisplay(code, option.OldLabel))}]]"));
                    break;
                default:
                    var text = code.Length > 0 ? "#strong[" + Inline(code) + "]: " : string.Empty;
                    text += $"#strike[#text(fill: {theme.MutedColor})[{Inline((option.OldLabel ?? string.Empty).Trim())}]]"
                        + $" → {Inline((option.NewLabel ?? string.Empty).Trim())}";
                    chips.Add(Chip(theme.TrackColor, theme.RuleColor, text));
                    break;
            }
        }
        // The larger leading keeps wrapped rows of chips apart. Joining the chips with spaces lets
        // them wrap inline like words.
        return "#set par(leading: 10pt)\n" + string.Join(" ", chips);
    }

    static string Chip(string fill, string stroke, string content)
    {
        return $"#box(fill: {fill}, stroke: 0.5pt + {stroke}, radius: 3pt, inset: (x: 6pt, y: 3pt))"
            + $"[#text(size: 9pt)[{content}]]";
    }

    /// <summary>
    /// Value "A" with label "Active" gives "A — Active". A blank label gives the value alone, and a
    /// blank value or one equal to the label gives the label alone.
    /// </summary>
    static string OptionDisplay(string value, string label)
    {
        var cleanLabel = (label ?? string.Empty).Trim();
        if (cleanLabel.Length == 0) { return value; }
        return value.Length == 0 || string.Equals(value, cleanLabel, StringComparison.Ordinal)
            ? cleanLabel
            : value + " — " + cleanLabel;
    }

    // --- Text primitives --------------------------------------------------------------

    /// <summary>
    /// Content-mode escaping that preserves embedded newlines as forced line breaks
    /// (a <c>\</c> at the end of a line).
    /// </summary>
    static string Inline(string text)
    {
        // Null or empty text gives an empty string. Newlines are unified before escaping, then
        // each one becomes a backslash plus newline, which Typst treats as a forced line break.
        if (string.IsNullOrEmpty(text)) { return string.Empty; }
        return TypstWriter.Escape(NormalizeNewlines(text)).Replace("\n", "\\\n");
    }

    /// <summary>
    /// CRLF is replaced before lone CR, so a CRLF pair becomes one newline rather than two.
    /// </summary>
    static string NormalizeNewlines(string text) => (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Line breaks become spaces and repeated spaces are collapsed until none remain; tabs are
    /// kept. "a\r\n\r\nb" becomes "a  b" and then "a b".
    /// </summary>
    static string ToSingleLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }
        var flat = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        while (flat.Contains("  ")) { flat = flat.Replace("  ", " "); }
        return flat.Trim();
    }

    /// <summary>
    /// A non-blank preferred value is returned trimmed; otherwise the fallback is returned
    /// unchanged.
    /// </summary>
    static string FirstNonBlank(string preferred, string fallback)
    {
        return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred.Trim();
    }

    /// <summary>
    /// Card/section label: the comparison pass's resolved display label, falling back to the
    /// item name, the format pool, and finally the type label.
    /// </summary>
    static string GetNodeLabel(ChangeNode node)
    {
        // A null node gives an empty label. The order tried is the flattened display label, the
        // trimmed name, the pool lookup (skipped when ItemType is Guid.Empty) and finally the type
        // label, with null giving an empty string.
        if (node == null) { return string.Empty; }
        var display = ToSingleLine(node.DisplayLabel);
        if (display.Length > 0) { return display; }
        if (!string.IsNullOrWhiteSpace(node.Name)) { return node.Name.Trim(); }
        if (node.ItemType != Guid.Empty)
        {
            var fromPool = Ixvoria.Renbetra.Model.Utility.ItemFormatPool.Instance.GetLabelForItemType(node.ItemType);
            if (!string.IsNullOrWhiteSpace(fromPool)) { return fromPool; }
        }
        return node.TypeLabel ?? string.Empty;
    }
}
