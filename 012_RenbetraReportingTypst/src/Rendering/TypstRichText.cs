/*
 * Converts authored Markdown, which may carry embedded HTML and {{ name }} placeholders, into
 * Typst markup or into plain text. Render first rewrites xhtml:-prefixed tags outside code,
 * converts Markdown to HTML with Markdig and parses it with AngleSharp. It then strips dangerous
 * subtrees and images, records complex tables, sanitizes the DOM against a narrow whitelist and
 * rechecks every href. The Renderer walks the resulting DOM in Inline, Block or Plain mode. Any
 * failure other than cancellation or out-of-memory falls back to escaped literal text. The
 * pipeline, regexes and sanitizer are static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Css;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Ganss.Xss;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Syntax;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>A rendered rich-text field with its block structure and links.</summary>
internal sealed record RichTextResult
{
    /// <summary>The Typst content fragment.</summary>
    public required string Content { get; init; }
    /// <summary>Whether the content contains source block structure such as paragraphs, lists, or hard breaks.</summary>
    public bool HasBlocks { get; init; }
    /// <summary>The distinct, syntactically validated link destinations in source document order.</summary>
    public IReadOnlyList<string> Links { get; init; } = [];
}

/// <summary>
/// Static entry points share one render path; Inline, Block and Plain differ only in the mode
/// passed to Render and in how they post-process its content.
/// </summary>
internal static class TypstRichText
{
    /// <summary>
    /// Narrows the sanitizer to the Tags set, the href and start attributes, http/https/mailto
    /// schemes and no CSS. KeepChildNodes keeps the text of disallowed elements instead of dropping
    /// it.
    /// </summary>
    private static HtmlSanitizer CreateSanitizer()
    {
        var sanitizer = new HtmlSanitizer();
        sanitizer.AllowedTags.Clear();
        sanitizer.AllowedTags.UnionWith(Tags);
        sanitizer.AllowedAttributes.Clear();
        sanitizer.AllowedAttributes.UnionWith(["href", "start"]);
        sanitizer.AllowedSchemes.Clear();
        sanitizer.AllowedSchemes.UnionWith(["http", "https", "mailto"]);
        sanitizer.UriAttributes.Clear();
        sanitizer.UriAttributes.Add("href");
        sanitizer.AllowedCssProperties.Clear();
        sanitizer.AllowedAtRules.Clear();
        sanitizer.KeepChildNodes = true;
        return sanitizer;
    }

    /// <summary>
    /// Soft line breaks become hard breaks, so a single newline in the source yields a br element,
    /// which the renderer turns into a Typst line break.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough | EmphasisExtraOptions.Subscript | EmphasisExtraOptions.Superscript)
        .UsePipeTables()
        .UseAutoLinks()
        .UseSoftlineBreakAsHardlineBreak()
        .Build();
    /// <summary>
    /// Group 1 is the placeholder name without braces or surrounding whitespace; for example "{{
    /// client }}" captures "client".
    /// </summary>
    private static readonly Regex Fills = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
    /// <summary>
    /// Captures an optional closing slash, a tag name that may contain a colon prefix, and the
    /// attribute tail, where quoted values may contain '&gt;' without ending the match.
    /// </summary>
    private static readonly Regex HtmlTags = new(@"<(?<close>/?)(?<name>[A-Za-z][A-Za-z0-9:-]*)(?<tail>(?:[^<>""']|""[^""]*""|'[^']*')*)>", RegexOptions.Compiled);
    private static readonly HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "span", "br", "b", "strong", "i", "em", "u", "s", "strike", "del", "sup", "sub",
        "a", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "blockquote", "code", "pre", "hr",
        "table", "thead", "tbody", "tfoot", "tr", "td", "th", "caption"
    };

    /// <summary>
    /// Elements dropped together with all their content in Normalize, unlike non-whitelisted tags,
    /// whose text the sanitizer keeps.
    /// </summary>
    private static readonly HashSet<string> RemovedTrees = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "frame", "frameset", "object", "embed", "form", "input", "button",
        "select", "textarea", "svg", "math", "canvas", "audio", "video", "source", "track", "template",
        "link", "meta", "base", "noscript"
    };
    /// <summary>
    /// Declared after Tags because static initializers run in textual order, and CreateSanitizer
    /// reads Tags.
    /// </summary>
    private static readonly HtmlSanitizer Sanitizer = CreateSanitizer();

    /// <summary>Renders a single-line Markdown field to primitive Typst content.</summary>
    public static string Inline(string? text, Func<string, string>? fill = null, bool html = false, bool breakable = false) =>
        Render(text, RichTextMode.Inline, fill, html, breakable).Content;

    /// <summary>Renders a multiline Markdown field to paragraph-level Typst content.</summary>
    public static string Block(string? text, Func<string, string>? fill = null, bool html = false) =>
        Render(text, RichTextMode.Block, fill, html).Content;

    /// <summary>Removes formatting to produce searchable plain text.</summary>
    public static string Plain(string? text) =>
        Regex.Replace(Render(text, RichTextMode.Plain).Content, @"\s+", " ").Trim();

    /// <summary>Reports whether a link destination is safe and returns its normalized form.</summary>
    public static bool TryLink(string? value, out string url)
    {
        // On every failure path url is left null.
        url = null!;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Control characters and backslashes are rejected before Uri parsing.
        if (value.Any(char.IsControl) || value.Contains('\\')) return false;
        var text = value.Trim();
        // The string must be absolute, in already-escaped form, and use only the http, https or
        // mailto scheme.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.IsWellFormedOriginalString()
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto) return false;
        // Web links must name a host; mailto links are exempt from this check.
        if ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && string.IsNullOrEmpty(uri.Host)) return false;
        // Returns the trimmed input rather than Uri.ToString(), so the author's spelling is
        // preserved.
        url = text; return true;
    }

    /// <summary>Converts a possibly authored string to isolated Typst fragments; malformed or oversized input falls back to literal text.</summary>
    public static RichTextResult Render(string? text, RichTextMode mode, Func<string, string>? fill = null, bool html = false, bool breakable = false)
    {
        // Null or blank input yields empty content, HasBlocks false and no links.
        if (string.IsNullOrWhiteSpace(text)) return new() { Content = "" };
        try
        {
            var parser = new HtmlParser();
            // xhtml: tags are rewritten before Markdown conversion, so that Markdig treats them as
            // ordinary raw HTML.
            using var document = parser.ParseDocument(Markdown.ToHtml(NormalizeXhtmlTags(text), Pipeline));
            Normalize(document.Body!);
            // Must run before sanitizing, because colspan and rowspan are not in the allowed
            // attributes and would be stripped. A table counts as complex if it nests another
            // table or spans cells.
            var complexTables = new HashSet<IElement>(document.Body!.QuerySelectorAll("table").Where(t => t.QuerySelector("table") != null || t.QuerySelectorAll("td,th").Any(c => c.HasAttribute("colspan") || c.HasAttribute("rowspan"))));
            Sanitizer.SanitizeDom(document, document.Body!, "");
            // The sanitizer already filters schemes; TryLink applies stricter rules, removes a
            // failing href so the link renders as plain content, and otherwise stores the trimmed
            // form.
            foreach (var link in document.Body!.QuerySelectorAll("a"))
                if (!TryLink(link.GetAttribute("href"), out var href)) link.RemoveAttribute("href");
                else link.SetAttribute("href", href);
            // Without a fill callback, a placeholder renders as its escaped bare name, so "{{ x
            // }}" becomes "x".
            var renderer = new Renderer(mode, fill ?? TypstWriter.Escape, html, complexTables, breakable);
            // A single paragraph alone does not count as block structure; at least two p/div
            // elements, a list, a heading, a table, a rule, a quote, preformatted code or a br are
            // needed.
            return new()
            {
                Content = renderer.Finish(document.Body!),
                HasBlocks = document.Body!.QuerySelector("ul,ol,blockquote,pre,table,hr,h1,h2,h3,h4,h5,h6,br") != null || document.Body!.QuerySelectorAll("p,div").Length > 1,
                Links = document.Body!.QuerySelectorAll("a[href]").Select(a => a.GetAttribute("href")!).Distinct().ToArray()
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Plain mode returns the raw text unchanged; the other modes escape it and turn each
            // newline into a line break. No links are reported.
            return new()
            {
                Content = mode == RichTextMode.Plain ? text : Literal(text),
                HasBlocks = text.Contains('\n')
            };
        }
    }

    /// <summary>
    /// Turns "&lt;xhtml:b&gt;" into "&lt;b&gt;" only outside code spans and code blocks, only when
    /// the '&lt;' is not escaped, and only for known names.
    /// </summary>
    private static string NormalizeXhtmlTags(string text)
    {
        // Fast path: without the prefix anywhere, the text is returned untouched and never parsed.
        if (text.IndexOf("xhtml:", StringComparison.OrdinalIgnoreCase) < 0) return text;
        var syntax = Markdown.Parse(text, Pipeline);
        // Source spans of code nodes; a tag starting inside one stays literal.
        var protectedRanges = syntax.Descendants()
            .Where(n => n is CodeBlock or Markdig.Syntax.Inlines.CodeInline)
            .Select(n => n.Span)
            .ToArray();
        return HtmlTags.Replace(text, match =>
        {
            var name = match.Groups["name"].Value;
            if (!name.StartsWith("xhtml:", StringComparison.OrdinalIgnoreCase)
                || protectedRanges.Any(span => match.Index >= span.Start && match.Index <= span.End))
                return match.Value;
            // Counts the backslashes directly before '<'. An odd count means the bracket is
            // escaped, so "\<xhtml:b>" is kept while "\\<xhtml:b>" is rewritten.
            var backslashes = 0; for (var i = match.Index - 1; i >= 0 && text[i] == '\\'; i--) backslashes++;
            if (backslashes % 2 != 0) return match.Value;
            // Drops the six-character "xhtml:" prefix and lowercases the name.
            var local = name[6..].ToLowerInvariant();
            // RemovedTrees names and img are rewritten too, so Normalize can later strip them or
            // replace them with alt text.
            if (!Tags.Contains(local) && !RemovedTrees.Contains(local) && local != "img") return match.Value;
            // Rebuilds the tag with its original closing slash and attribute tail.
            return $"<{match.Groups["close"].Value}{local}{match.Groups["tail"].Value}>";
        });
    }

    /// <summary>
    /// Recurses through the DOM. Nesting deeper than 128 levels throws FormatException, which
    /// Render turns into the literal fallback.
    /// </summary>
    private static void Normalize(INode parent, int depth = 0)
    {
        if (depth > 128) throw new FormatException("Rich text nesting exceeds the supported depth.");
        // Iterates over a snapshot because the loop replaces and removes children.
        foreach (var element in parent.ChildNodes.OfType<IElement>().ToArray())
        {
            var result = element;
            var local = result.LocalName.ToLowerInvariant();
            if (local.StartsWith("xhtml:", StringComparison.Ordinal))
            {
                local = local[6..];
                if (Tags.Contains(local) || RemovedTrees.Contains(local) || local == "img")
                {
                    // Copies attributes into an unprefixed element and moves every child into it,
                    // so the subtree is kept in place.
                    result = element.Owner!.CreateElement(local);
                    foreach (var attribute in element.Attributes) result.SetAttribute(attribute.Name, attribute.Value);
                    while (element.FirstChild != null) result.AppendChild(element.FirstChild);
                    parent.ReplaceChild(result, element);
                }
            }
            // Removed trees vanish with their content, an img becomes its alt text (empty if
            // missing), and only the remaining elements are descended into.
            if (RemovedTrees.Contains(local)) parent.RemoveChild(result);
            else if (local == "img") parent.ReplaceChild(result.Owner!.CreateTextNode(result.GetAttribute("alt") ?? ""), result);
            else Normalize(result, depth + 1);
        }
    }

    /// <summary>
    /// Escapes first and inserts #linebreak() afterwards, so the markup itself is not escaped.
    /// </summary>
    private static string Literal(string text) =>
        TypstWriter.Escape(text.Replace("\r\n", "\n").Replace('\r', '\n')).Replace("\n", "#linebreak()");

    /// <summary>
    /// Walks one sanitized DOM and produces a string. Block mode emits Typst block calls, each
    /// ending in a newline, while Inline and Plain flatten structure into Break separators.
    /// complexTables matches elements by identity.
    /// </summary>
    private sealed class Renderer(RichTextMode mode, Func<string, string> fill, bool html, HashSet<IElement> complexTables, bool breakable = false)
    {
        private string Break => mode == RichTextMode.Plain ? "\n" : "#linebreak()";

        public string Children(INode node) => string.Concat(node.ChildNodes.Select(Node));
        /// <summary>
        /// In Inline mode, trailing breaks are stripped repeatedly, so "a#linebreak()#linebreak()"
        /// becomes "a".
        /// </summary>
        public string Finish(INode node)
        {
            var result = Children(node).Trim();
            while (mode == RichTextMode.Inline && result.EndsWith(Break, StringComparison.Ordinal))
                result = result[..^Break.Length].TrimEnd();
            return result;
        }

        /// <summary>
        /// Plain mode keeps placeholder names without braces. Otherwise the text around
        /// placeholders is escaped and the fill result is inserted unescaped, so "Hi {{ n }}!"
        /// becomes Escape("Hi ") + fill("n") + Escape("!").
        /// </summary>
        private string Text(string value)
        {
            if (mode == RichTextMode.Plain) return Fills.Replace(value, m => m.Groups[1].Value);
            var result = new StringBuilder(); var start = 0;
            foreach (Match match in Fills.Matches(value))
            { result.Append(Escape(value[start..match.Index])); result.Append(fill(match.Groups[1].Value)); start = match.Index + match.Length; }
            result.Append(Escape(value[start..]));
            return result.ToString();
        }

        private string Escape(string value) => breakable ? TypstWriter.EscapeBreakable(value) : TypstWriter.Escape(value);

        /// <summary>
        /// Outside Block mode a group is its content followed by Break; Block mode wraps it in
        /// #par, or in an html.elem named after the element when html output is requested.
        /// </summary>
        private string Group(string content, string element = "p")
        {
            if (mode != RichTextMode.Block) return content + Break;
            if (!html) return $"#par[{content}]" + "\n";
            return $"#html.elem(\"{element}\")[{content}]" + "\n";
        }

        private string Node(INode node)
        {
            if (node is IText text)
            {
                // Author-provided hard line breaks must survive while source indentation is removed.
                var value = Regex.Replace(text.Data.Replace("\r\n", "\n").Replace('\r', '\n'), @"[\t ]+", " ");
                // Whitespace-only nodes collapse to one space so adjacent inline content stays
                // separated.
                if (string.IsNullOrWhiteSpace(value)) return " ";
                // A leading newline is dropped at the start of a parent or after a br, so it does
                // not double an existing break; a trailing newline is dropped at the end of a
                // parent for the same reason.
                if ((node.PreviousSibling is null && value.TrimStart(' ').StartsWith("\n", StringComparison.Ordinal)) || node.PreviousSibling is IElement { LocalName: "br" }) value = value.TrimStart([' ', '\n']);
                if (node.NextSibling is null && value.TrimEnd(' ').EndsWith("\n", StringComparison.Ordinal)) value = value.TrimEnd([' ', '\n']);
                return string.Join(Break, value.Split('\n').Select(Text));
            }
            if (node is not IElement el) return "";
            var tag = el.LocalName;
            if (tag == "br") return Break;
            // TextContent flattens any inner markup into literal text. Only pre in Block mode
            // becomes a block raw; Plain mode emits the text, with a break after pre.
            if (tag is "code" or "pre")
            {
                var literal = el.TextContent;
                return mode == RichTextMode.Plain ? literal + (tag == "pre" ? Break : "")
                    : $"#raw(\"{TypstWriter.EscapeLiteral(literal)}\", block: {(tag == "pre" && mode == RichTextMode.Block ? "true" : "false")})";
            }
            if (tag == "table") return Table(el);
            if (tag is "ul" or "ol") return List(el);
            var content = Children(el);
            // Paragraph-like elements become groups; in html mode a div keeps the "div" element
            // name and the others use "p".
            if (tag is "p" or "div" or "li" or "caption") return Group(content, tag == "div" ? "div" : "p");
            if (tag == "hr") return mode == RichTextMode.Block ? (html ? "#html.elem(\"hr\")\n" : "#line(length: 100%)\n") : Break;
            // Headings of every level become one strong paragraph; the level is not kept.
            if (tag.Length == 2 && tag[0] == 'h' && tag[1] is >= '1' and <= '6') return Group(mode == RichTextMode.Plain ? content : $"#strong[{content}]");
            if (tag == "blockquote") return mode == RichTextMode.Block ? (html ? $"#html.elem(\"blockquote\")[{content}]" + "\n" : $"#quote(block: true)[{content}]" + "\n") : Group(content, "p");
            // Plain mode drops all remaining inline formatting.
            if (mode == RichTextMode.Plain) return content;
            return tag switch
            {
                "strong" or "b" => $"#strong[{content}]",
                "em" or "i" => $"#emph[{content}]",
                "u" => html ? $"#html.elem(\"u\")[{content}]" : $"#underline[{content}]",
                "strike" or "del" or "s" => html ? $"#html.elem(\"s\")[{content}]" : $"#strike[{content}]",
                "sup" => html ? $"#html.elem(\"sup\")[{content}]" : $"#super[{content}]",
                "sub" => html ? $"#html.elem(\"sub\")[{content}]" : $"#sub[{content}]",
                "a" when TryLink(el.GetAttribute("href"), out var url) => $"#link(\"{TypstWriter.EscapeLiteral(url)}\")[{content}]",
                _ => content
            };
        }

        /// <summary>
        /// Only direct li children count. The start attribute is used when it is a positive
        /// integer; otherwise numbering starts at 1.
        /// </summary>
        private string List(IElement list)
        {
            var items = list.Children.Where(c => c.LocalName == "li").ToArray();
            var start = int.TryParse(list.GetAttribute("start"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : 1;
            // Flattened lists put one item per line, prefixed "3. ", "4. " and so on for start 3,
            // or with a bullet; Plain mode has no prefix. The long cast keeps a start near
            // int.MaxValue from overflowing.
            if (mode != RichTextMode.Block)
                return string.Join(Break, items.Select((item, index) => (mode == RichTextMode.Plain ? "" : TypstWriter.Escape(list.LocalName == "ol" ? ((long)start + index).ToString(CultureInfo.InvariantCulture) + ". " : "• ")) + Children(item).Trim())) + Break;
            var formatted = string.Join(", ", items.Select(item => "[" + Children(item).Trim() + "]"));
            // A list without items renders as nothing.
            if (items.Length == 0) return "";
            if (list.LocalName != "ol") return $"#list({formatted})" + "\n";
            return $"#enum(start: {start}, {formatted})" + "\n";
        }

        private string Table(IElement table)
        {
            // Keeps only rows whose nearest table is this one, so rows of nested tables are
            // excluded; rows without td/th cells are dropped.
            var rows = table.QuerySelectorAll("tr").Where(r => r.Closest("table") == table).Select(r => r.Children.Where(c => c.LocalName is "td" or "th").ToArray()).Where(r => r.Length > 0).ToArray();
            if (rows.Length == 0) return "";
            var caption = table.Children.FirstOrDefault(c => c.LocalName == "caption");
            // Flattened tables put each row on its own line with " | " between cells. Each cell is
            // rendered by a fresh Renderer in Inline mode, or Plain mode when plain output is
            // requested.
            if (mode != RichTextMode.Block || complexTables.Contains(table))
                return (caption is null ? "" : Group(Children(caption))) + string.Join(Break, rows.Select(row => string.Join(" | ", row.Select(cell => new Renderer(mode == RichTextMode.Plain ? RichTextMode.Plain : RichTextMode.Inline, fill, html, complexTables).Children(cell).Trim())))) + Break;
            // Short rows are padded with empty cells; rows of 3 and 2 cells give 3 columns, and
            // the second row gets one "[]".
            var columns = rows.Max(r => r.Length);
            var items = new StringBuilder();
            for (var r = 0; r < rows.Length; r++)
            {
                // Only a first row made entirely of th cells becomes a repeated table header.
                var isHeader = r == 0 && rows[r].All(c => c.LocalName == "th");
                if (isHeader) items.Append("table.header(");
                for (var c = 0; c < columns; c++)
                {
                    var cell = c < rows[r].Length ? Children(rows[r][c]) : "";
                    if (c < rows[r].Length && rows[r][c].LocalName == "th") cell = $"#strong[{cell}]";
                    items.Append('[').Append(cell).Append("], ");
                }
                if (isHeader) items.Append("), ");
            }
            // The caption renders as a paragraph before the table.
            return (caption is null ? "" : Group(Children(caption))) + $"#table(columns: {columns}, {items})" + "\n";
        }
    }
}
