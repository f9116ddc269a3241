/*
 * Turns report items into Typst markup written to one TextWriter, with branches for an HTML target
 * and for paged output under several theme styles. Key/value rows and list items are held in two
 * buffers and written together when flushed. Every method that writes directly flushes those
 * buffers first, so buffered rows always appear above the markup that follows them. The async
 * helpers populate items through the shared ItemRenderContext before reading them, build composite
 * sections such as citation, coverage, funding, study summaries and instrument flows, and recurse
 * into child items through the context's renderer registry. During recursion they raise
 * Context.Level and lower it again afterwards.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Themes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DdiItemStrings = Ixvoria.Renbetra.Model.Ddi.DdiItemStrings;
using ReportingStrings = Renbetra.Reporting.Typst.Localization.ReportingStrings;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>Semantic markup helpers for item renderers.</summary>
public class ItemMarkupWriter
{
    /// <summary>
    /// Destination for all markup. The writer is received from the caller and this class never
    /// disposes it.
    /// </summary>
    private readonly TextWriter output;
    /// <summary>
    /// Rows collected by AddMetadata, kept in the order they were added, until FlushRows writes
    /// them all as one block or table.
    /// </summary>
    private readonly List<MetadataRow> pendingRows = new();
    /// <summary>
    /// Each entry is already wrapped in square brackets, so FlushList can pass the entries straight
    /// to #list as content arguments.
    /// </summary>
    private readonly List<string> pendingListItems = new();

    public ItemMarkupWriter(TextWriter output, ItemRenderContext context)
    {
        this.output = output;
        Context = context;
    }

    public ItemRenderContext Context { get; }
    public DocumentTheme T => Context.Theme;
    /// <summary>
    /// Nearly every writing method branches on this flag. The HTML target gets semantic headings
    /// and classed fragments, while other targets get styled Typst blocks and bookmarks.
    /// </summary>
    private bool IsHtml => Context.Options.Target == TypstOutputFormat.Html;

    /// <summary>Writes caller-owned markup. Use for existing item-specific structure.</summary>
    public void Raw(string markup)
    {
        // Flushing first keeps any KeyValue rows or list items added earlier above this markup
        // instead of letting them appear after it.
        FlushPending();
        output.WriteLine(markup);
    }

    /// <summary>
    /// Writes caller-owned markup directly to the document output.
    /// </summary>
    public void Raw(Action<TextWriter> write)
    {
        // The null check runs before the flush, so a failing call leaves the pending buffers
        // untouched.
        if (write == null)
            throw new ArgumentNullException(nameof(write));
        FlushPending();
        write(output);
    }

    /// <summary>Ends batched rows and list items.</summary>
    public void FlushPending()
    {
        // Rows always flush before list items, so when both are pending the metadata block comes
        // first regardless of which was added first.
        FlushRows();
        FlushList();
    }

    public void PageBreak()
    {
        // The HTML target returns before flushing, so a page break there neither writes anything
        // nor moves pending rows out.
        if (IsHtml)
            return;
        FlushPending();
        output.WriteLine("#pagebreak(weak: true)");
    }

    public void SectionTitle(string title)
    {
        // A blank title returns before flushing, so pending rows keep collecting and can merge
        // with rows added after the call.
        if (string.IsNullOrWhiteSpace(title))
            return;
        FlushPending();
        if (IsHtml)
        {
            // The HTML heading uses SectionLevel directly and renders the title as inline rich
            // text.
            output.WriteLine($"#heading(level: {Context.SectionLevel})[{TypstRichText.Inline(title, null, IsHtml)}]");
            return;
        }
        // Paged output writes a bookmark line and then a themed heading at the same SectionLevel.
        output.WriteLine(TypstWriter.Bookmark(Context.SectionLevel, title));
        output.WriteLine(TypstWriter.Heading(Context.SectionLevel, TypstWriter.SectionHeader(T, title)));
    }

    /// <summary>Writes a small in-depth section label. Not a PDF bookmark or HTML outline heading.</summary>
    public void SubSectionTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return;
        FlushPending();
        if (IsHtml)
        {
            // Sits one level below the section, capped at 6, the deepest HTML heading. For
            // example, SectionLevel 3 gives 4, and SectionLevel 6 gives 6.
            output.WriteLine($"#heading(level: {Math.Min(Context.SectionLevel + 1, 6)})[{TypstRichText.Inline(title, null, IsHtml)}]");
            return;
        }
        // Paged output writes a styled block rather than a heading, so the label stays out of the
        // outline.
        output.WriteLine($"#block(above: 14pt, below: 6pt)[#text(size: 11pt, weight: 600, fill: {T.InkColor})[{TypstRichText.Inline(title, null, IsHtml)}]]");
    }

    /// <summary>
    /// Picks a name and label from the item, reduces them to what displayLabelType asks for, and
    /// writes a bookmark plus heading at Context.ClampedLevel. The layout depends on the target and
    /// on whether the theme is V7.
    /// </summary>
    public void ItemHeader(IVersionable item, DisplayLabelType displayLabelType = DisplayLabelType.NameAndLabel, string? eyebrow = null)
    {
        // The suppression flag is checked and cleared before the null check, so it is used up by
        // the very next call even when that call passes null.
        if (Context.SuppressNextItemHeader)
        {
            Context.SuppressNextItemHeader = false;
            return;
        }

        if (item == null)
            return;

        string? itemName = null;
        string? label = null;

        // Name and label come first from the describable fields, each resolved by Context.Best.
        if (item is IDescribable describable)
        {
            itemName = Context.Best(describable.ItemName);
            label = Context.Best(describable.Label);
        }

        // The Dublin Core title is used only when both name and label are blank.
        if (item is IDublinCoreDescribable dublinCore && string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(label))
        {
            label = Context.Best(dublinCore.DublinCoreMetadata.Title);
        }

        // An Individual always shows its DisplayLabel as the label, overriding anything found
        // above.
        if (item is Individual individual)
        {
            itemName = null;
            label = individual.DisplayLabel;
        }

        // Filtering happens after all sources are resolved, so with NameOnly an Individual ends up
        // with nothing and no header is written.
        if (displayLabelType == DisplayLabelType.NameOnly)
            label = null;
        else if (displayLabelType == DisplayLabelType.LabelOnly)
            itemName = null;

        // With nothing to show, the method returns before flushing, and pending rows stay
        // buffered.
        if (string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(label))
            return;

        // Bookmark text joins name and label with a space. For example, "Q1" and "Age" give "Q1
        // Age". Identical strings give "Q1", and a blank name gives just the label.
        string bookmark = string.IsNullOrWhiteSpace(itemName) ? label! : (string.IsNullOrWhiteSpace(label) || string.Equals(itemName, label, StringComparison.Ordinal) ? itemName : $"{itemName} {label}");
        FlushPending();
        if (IsHtml)
        {
            if (!string.IsNullOrWhiteSpace(eyebrow))
                output.WriteLine(HtmlFragments.Paragraph(TypstWriter.Escape(eyebrow!), "eyebrow"));
            output.WriteLine($"#heading(level: {Context.ClampedLevel})[{TypstRichText.Inline(bookmark, null, IsHtml)}]");
            return;
        }
        output.WriteLine(TypstWriter.Bookmark(Context.ClampedLevel, bookmark));
        // The V7 heading text uses " - " as the separator instead of a space. For example, "Q1"
        // and "Age" give "Q1 - Age".
        if (T.IsV7)
        {
            string head = string.IsNullOrWhiteSpace(itemName) ? label! : (string.IsNullOrWhiteSpace(label) || string.Equals(itemName, label, StringComparison.Ordinal) ? itemName : $"{itemName} - {label}");
            // Font size by level: 15 for level 2 or less, 14 for level 3, 12 for level 4, and 10
            // for anything deeper.
            int headSize = Context.ClampedLevel <= 2 ? 15 : Context.ClampedLevel == 3 ? 14 : Context.ClampedLevel == 4 ? 12 : 10;
            if (!string.IsNullOrWhiteSpace(eyebrow))
                output.WriteLine($"#block(above: 14pt, below: 5pt)[#text(font: \"{T.MonoFont}\", size: 8.5pt, fill: {T.MutedColor}, tracking: 1.3pt)[#upper[{TypstWriter.Escape(eyebrow!)}]]]");
            // The last argument is 14 without an eyebrow and 4 with one, because the eyebrow block
            // written just above already supplies its own spacing.
            output.WriteLine(TypstWriter.Heading(Context.ClampedLevel, TypstWriter.V7Banner(T, head, headSize, string.IsNullOrWhiteSpace(eyebrow) ? 14 : 4)));
            return;
        }
        // The name is shown in the mono accent style. The label is shown only when it differs from
        // the name (ordinal comparison).
        string? idLabel = string.IsNullOrWhiteSpace(itemName) ? null : $"#text(font: \"{T.MonoFont}\", size: 13pt, fill: {T.AccentColor}, weight: 600)[{TypstRichText.Inline(itemName, null, IsHtml)}]";
        string? nameLabel = string.IsNullOrWhiteSpace(label) || string.Equals(itemName, label, StringComparison.Ordinal) ? null : $"#text(size: 13.5pt, weight: 600)[{TypstRichText.Inline(label, null, IsHtml)}]";
        // When both parts exist, a two-column grid puts the name beside the label, aligned at the
        // bottom. Otherwise whichever part exists is used alone.
        string content = idLabel != null && nameLabel != null ? $"#grid(columns: (auto, 1fr), column-gutter: 10pt, align: bottom, [{idLabel}], [{nameLabel}])" : idLabel ?? nameLabel!;
        if (!string.IsNullOrWhiteSpace(eyebrow))
        {
            string eyebrowMarkup = $"#text(font: \"{T.MonoFont}\", size: 8.5pt, fill: {T.AccentColor}, tracking: 1.3pt)[#upper[{TypstWriter.Escape(eyebrow!)}]]";
            // The eyebrow is stacked above the name and label inside the same heading content.
            content = $"#stack(spacing: 8pt, [{eyebrowMarkup}], [{content}])";
        }
        // breakable: false keeps the whole header block on one page.
        output.WriteLine(TypstWriter.Heading(Context.ClampedLevel, $"#block(width: 100%, above: 16pt, below: 8pt, breakable: false)[{content}]"));
    }

    public void HeaderedText(string header, string? text)
    {
        // A blank text returns before the header is written, so no empty section title appears.
        if (string.IsNullOrWhiteSpace(text))
            return;
        // A blank header skips the title, but the text is still written.
        if (!string.IsNullOrWhiteSpace(header))
            SectionTitle(header);
        BodyText(text);
    }

    public void HeaderedText(string header, MultilingualString? text)
    {
        HeaderedText(header, Context.Best(text));
    }

    public void HeaderedText(string header, CodeValue? value)
    {
        // The null-or-whitespace check runs first, so the null-forgiving access to Value below
        // cannot see null.
        if (CodeValue.IsNullOrWhiteSpace(value))
            return;
        HeaderedText(header, value!.Value);
    }

    public void BodyText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // Rich text rendering can still produce blank markup for non-blank input. In that case
        // nothing is written and nothing is flushed.
        string markup = TypstRichText.Block(text, null, IsHtml);
        if (string.IsNullOrWhiteSpace(markup))
            return;
        FlushPending();
        // HTML gets the markup bare. Paged output wraps it in a full-width block with 6pt spacing
        // above and below.
        if (IsHtml)
            output.WriteLine(markup);
        else
            output.WriteLine($"#block(width: 100%, above: 6pt, below: 6pt)[{markup}]");
    }

    public void BodyText(MultilingualString? text)
    {
        BodyText(Context.Best(text));
    }

    public void KeyValue(string key, string? value)
    {
        // Values added here go through rich-text rendering. LiteralKeyValue escapes the value
        // instead.
        AddMetadata(key, value, false);
    }

    internal void LiteralKeyValue(string key, string? value)
    {
        AddMetadata(key, value, true);
    }

    internal void LiteralKeyValue(string key, MultilingualString? value)
    {
        LiteralKeyValue(key, Context.Best(value));
    }

    private void AddMetadata(string key, string? value, bool literal)
    {
        // Blank values add no row, so optional fields can be passed in without checks.
        if (string.IsNullOrWhiteSpace(value))
            return;
        // Rich text is rendered only for non-literal rows. Literal rows are escaped instead.
        RichTextResult? rich = literal ? null : TypstRichText.Render(value, RichTextMode.Block, null, IsHtml);
        // A row is long when the value has more than 200 characters, contains a newline, or
        // renders to block content. For example, a 201-character single line is long. Long rows
        // put the key above the value and are allowed to break across pages.
        bool isLong = value.Length > 200 || value.Contains('\n') || rich?.HasBlocks == true;
        // The null-forgiving access on rich is safe because rich is non-null exactly when literal
        // is false.
        string markup = literal ? TypstWriter.Escape(value) : rich!.Content;
        // Escaping or rendering can still leave blank markup, and such rows are dropped.
        if (string.IsNullOrWhiteSpace(markup))
            return;
        pendingRows.Add(new MetadataRow(key, markup, isLong));
    }

    public void KeyValue(string key, MultilingualString? value)
    {
        KeyValue(key, Context.Best(value));
    }

    public void KeyValue(string key, CodeValue? value)
    {
        if (CodeValue.IsNullOrWhiteSpace(value))
            return;
        // Code values are shown escaped, not interpreted as rich text.
        LiteralKeyValue(key, value!.Value);
    }

    public void KeyValue(string key, VersionableBase? item)
    {
        // The item's DisplayLabel goes through the rich-text path. A null item gives a null value,
        // so no row is added.
        KeyValue(key, item?.DisplayLabel);
    }

    public void KeyValueJoined(string key, IEnumerable<CodeValue> values)
    {
        // Blank codes are removed before joining with ", ". If all codes are blank, the joined
        // string is empty and AddMetadata drops the row.
        LiteralKeyValue(key, string.Join(", ", values.Where(v => !CodeValue.IsNullOrWhiteSpace(v)).Select(v => v.Value)));
    }

    public void KeyValue(string key, IList? items)
    {
        if (items == null || items.Count == 0)
            return;
        // Only VersionableBase entries contribute labels, and other objects are ignored. A list
        // with none of them gives an empty value and no row.
        string value = string.Join(", ", items.OfType<VersionableBase>().Select(x => x.DisplayLabel));
        KeyValue(key, value);
    }

    public void KeyValue(string key, double? value)
    {
        if (!value.HasValue)
            return;
        // Numbers are formatted by RenderFormat and then escaped literally.
        LiteralKeyValue(key, RenderFormat.Number(value.Value));
    }

    public void KeyValue(string key, int? value)
    {
        if (!value.HasValue)
            return;
        LiteralKeyValue(key, RenderFormat.Count(value.Value));
    }

    /// <summary>Flushes batched metadata rows.</summary>
    public void FlushRows()
    {
        if (pendingRows.Count == 0)
            return;

        // The buffer is copied and cleared before anything is written, so the rows are written
        // once even if this is called again.
        List<MetadataRow> rows = new(pendingRows);
        pendingRows.Clear();

        if (IsHtml)
        {
            // HTML uses a two-column table with the "meta" class. Keys are escaped, and values are
            // already markup.
            StringBuilder cells = new();
            foreach (MetadataRow row in rows)
                cells.AppendLine($"[{TypstWriter.Escape(row.Key)}], [{row.Value}],");
            output.WriteLine(HtmlFragments.ClassedTable("meta", "(auto, auto)", cells.ToString()));
            return;
        }

        // Paged output writes one #stack call whose arguments are one block per row, each followed
        // by a trailing comma.
        output.WriteLine("#stack(spacing: 8pt,");
        foreach (MetadataRow row in rows)
        {
            string keyMarkup = TypstWriter.Escape(row.Key);
            string valueMarkup = row.Value;
            // The registry theme draws each row as a bordered card. Long values use 12pt text and
            // short values 12.5pt.
            if (T.IsRegistry)
            {
                // Card: white face with a mono uppercase key above the value.
                string cardBody = row.IsLong ? "#text(size: 12pt)[" + valueMarkup + "]" : "#text(size: 12.5pt)[" + valueMarkup + "]";
                output.WriteLine($"  block(width: 100%, fill: white, stroke: 0.5pt + {T.RuleColor}, radius: 6pt, inset: (x: 14pt, y: 11pt))[#text(font: \"{T.MonoFont}\", size: 9.5pt, fill: {T.MutedColor})[#upper[{keyMarkup}]] #v(3pt) {cardBody}],");
                continue;
            }
            // Long rows stack the muted key above the value. Short rows put the key in a fixed
            // 150pt column beside the value.
            string body = row.IsLong
                ? $"#text(size: 10pt, fill: {T.MutedColor})[{keyMarkup}] #v(0pt) #text(size: 10pt)[{valueMarkup}]"
                : $"#grid(columns: (150pt, 1fr), column-gutter: 10.5pt, [#text(size: 10pt, fill: {T.MutedColor})[{keyMarkup}]], [#text(size: 10pt)[{valueMarkup}]])";
            string inset = row.IsLong ? "6pt" : "4.5pt";
            // Short rows cannot break across pages, while long rows can. Every row ends with a
            // dotted rule below it.
            output.WriteLine($"  block(width: 100%, breakable: {(row.IsLong ? "true" : "false")}, inset: (y: {inset}), stroke: (bottom: (paint: {T.RuleColor}, thickness: 0.5pt, dash: \"dotted\")))[{body}],");
        }
        output.WriteLine(")");
        // Fixed spacing after the block separates it from whatever comes next.
        output.WriteLine("#v(6pt)");
    }

    public void ListItem(string? text, string? url = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // The text is rendered as inline rich text and, when a usable URL is given, turned into or
        // followed by a link.
        string content = LinkedText(text, url);
        if (!string.IsNullOrWhiteSpace(content))
            pendingListItems.Add("[" + content + "]");
    }

    public void FlushList()
    {
        if (pendingListItems.Count == 0)
            return;
        // The buffer is copied and cleared before writing, the same way FlushRows does it.
        List<string> items = new(pendingListItems);
        pendingListItems.Clear();
        // All pending items go out as one #list call with 6pt indent and 8pt spacing.
        output.WriteLine("#list(indent: 6pt, spacing: 8pt, " + string.Join(", ", items) + ")");
    }

    /// <summary>Adds collected item names and labels to the pending list.</summary>
    public void ItemSummaryList(IList? items)
    {
        // Only DescribableBase entries are listed. FlushList at the end writes just the list, so
        // metadata rows that were pending stay buffered.
        if (items == null || items.Count == 0)
            return;

        foreach (DescribableBase item in items.OfType<DescribableBase>())
        {
            string itemName = Context.Best(item.ItemName);
            string label = Context.Best(item.Label);
            // Shows "name - label" when both are non-empty, for example "V1 - Gender", and
            // otherwise falls back to DisplayLabel.
            string text = !string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(label)
                ? string.Format("{0} - {1}", itemName, label)
                : item.DisplayLabel;
            ListItem(text);
        }

        FlushList();
    }

    /// <summary>DDI Description and Label as body text when Label differs from DisplayLabel.</summary>
    public async Task DescriptiveInformationAsync(IVersionable item)
    {
        if (item is not DescribableBase describable)
            return;
        // The item is populated first, because Label and Description may not be loaded yet.
        await Context.EnsurePopulatedAsync(describable).ConfigureAwait(false);

        string label = Context.Best(describable.Label);
        // The label is shown only when it is not already visible in the display label. For
        // example, DisplayLabel "Q1 Age" and label "Age" shows nothing. A null DisplayLabel makes
        // the comparison false, so the label is skipped then too.
        if (!string.IsNullOrEmpty(label) && describable.DisplayLabel != label && describable.DisplayLabel?.IndexOf(label, StringComparison.Ordinal) < 0)
            BodyText(label);

        string description = Context.Best(describable.Description);
        if (!string.IsNullOrEmpty(description))
            BodyText(description);
    }

    public async Task VersionableInformationAsync(IVersionable item)
    {
        // Each user id except the three excluded types becomes a literal row keyed by its type.
        foreach (UserId uid in item.UserIds)
        {
            if (!uid.Type.Equals("11179-IRDI") && !uid.Type.Equals("ddi2") && !uid.Type.Equals("renbetra:sourceId"))
                LiteralKeyValue(uid.Type, uid.Identifier);
        }

        // Defined type ids already written. Only the first field per defined type is shown, while
        // fields with no type id or an empty one are never deduplicated.
        List<Guid> customFieldsAdded = new();

        foreach (CustomField field in item.CustomFields)
        {
            // Fields with no title, no value, or "ODBC" in their title are skipped.
            if (field.Title == null || !field.HasValue || field.Title.Best.Contains("ODBC"))
                continue;
            if (field.DefinedTypeId.HasValue && field.DefinedTypeId.Value != Guid.Empty)
            {
                if (customFieldsAdded.Contains(field.DefinedTypeId.Value))
                    continue;
                customFieldsAdded.Add(field.DefinedTypeId.Value);
            }

            string value = GetCustomFieldValue(field);
            // Only string, multilingual and related-item values go through rich text. Numbers,
            // dates, URIs, identifiers, codes and booleans are written as literal text.
            bool literal = field.ValueType != CustomFieldType.String &&
                           field.ValueType != CustomFieldType.MultiString &&
                           field.ValueType != CustomFieldType.RelatedItemId &&
                           field.ValueType != CustomFieldType.MultipleRelatedItemIds &&
                           field.ValueType != CustomFieldType.RelatedItemIdMultiString &&
                           field.ValueType != CustomFieldType.MultipleRelatedItemIdsMultiString;
            // Known short titles are replaced with localized captions, and an empty title falls
            // back to the Note caption.
            string key = field.Title.Best;
            if (!string.IsNullOrEmpty(key))
            {
                if (CustomFieldTitleMap.TryGetValue(key, out string mapped))
                    key = mapped;
                AddMetadata(key, value, literal);
            }
            else
            {
                AddMetadata(ReportingStrings.Note, value, literal);
            }
        }

        // Other materials come last and get their own titled section. That section title flushes
        // the custom-field rows added above.
        await OtherMaterialsAsync(item.OtherMaterials, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the default case-sensitive comparer, and a new dictionary is built each time the
    /// property is read.
    /// </summary>
    private static Dictionary<string, string> CustomFieldTitleMap => new Dictionary<string, string>
    {
        { "qstnLit", ReportingStrings.QuestionText },
        { "backward", ReportingStrings.BackwardSkip },
        { "forward", ReportingStrings.ForwardSkip },
        { "preQTxt", ReportingStrings.PreQuestionText },
        { "postQText", ReportingStrings.PostQuestionText },
        { "ivuInstr", ReportingStrings.InterviewerInstructions }
    };

    /// <summary>
    /// Produces display text for each value type and returns an empty string when the value is
    /// missing, which makes AddMetadata drop the row. Multi-valued types join their parts with
    /// newlines, which marks the row as long.
    /// </summary>
    private string GetCustomFieldValue(CustomField field)
    {
        switch (field.ValueType)
        {
            case CustomFieldType.String:
                return field.StringValue;
            case CustomFieldType.MultiString:
                return field.MultilingualStringValue != null ? Context.Best(field.MultilingualStringValue) : string.Empty;
            case CustomFieldType.Number:
                return field.NumberValue.HasValue ? RenderFormat.Number(field.NumberValue.Value) : string.Empty;
            case CustomFieldType.URI:
                return field.UriValue?.ToString() ?? string.Empty;
            case CustomFieldType.Date:
                // Dates are written as year-month-day, for example 2020-03-07.
                return field.DateValue?.ToString("yyyy-MM-dd") ?? string.Empty;
            case CustomFieldType.DateSpecification:
                return field.DateSpecificationValue is { IsEmpty: false } ? field.DateSpecificationValue.ToString() : string.Empty;
            case CustomFieldType.MultipleDateSpecifications:
                // Null and empty date specifications are left out before joining.
                return string.Join("\n", field.MultipleDateSpecificationsValue.Where(x => x != null && !x.IsEmpty).Select(x => x.ToString()));
            case CustomFieldType.RelatedItemId:
                // A related item outside Context.RelatedItems gives an empty string, so its row
                // disappears.
                return GetRelatedItemHeader(field.RelatedItemIdValue) ?? string.Empty;
            case CustomFieldType.MultipleRelatedItemIds:
                if (field.MultipleRelatedItemIdsValue == null)
                    return string.Empty;
                return string.Join("\n", field.MultipleRelatedItemIdsValue.Select(GetRelatedItemHeader).Where(x => !string.IsNullOrEmpty(x)));
            case CustomFieldType.RelatedItemIdMultiString:
                if (field.RelatedItemIdValue == null)
                    return string.Empty;
                // Here an unresolved reference falls back to the id's own text, and the
                // multilingual text follows on a new line.
                string relatedItem = GetRelatedItemHeader(field.RelatedItemIdValue) ?? field.RelatedItemIdValue.ToString();
                if (field.MultilingualStringValue?.HasValue == true)
                    relatedItem += "\n" + Context.Best(field.MultilingualStringValue);
                return relatedItem;
            case CustomFieldType.MultipleRelatedItemIdsMultiString:
                if (field.MultipleRelatedItemIdsValue == null)
                    return string.Empty;
                List<string> rows = new List<string>();
                // Ids and multilingual strings are paired by index. A null id is skipped without
                // shifting the pairing, and ids beyond the end of the string list get no text.
                for (int i = 0; i < field.MultipleRelatedItemIdsValue.Count; i++)
                {
                    TypedIdTriple typedId = field.MultipleRelatedItemIdsValue[i];
                    if (typedId == null)
                        continue;
                    string row = GetRelatedItemHeader(typedId) ?? typedId.ToString();
                    if (i < field.MultipleMultilingualStringValue.Count && field.MultipleMultilingualStringValue[i]?.HasValue == true)
                        row += "\n" + Context.Best(field.MultipleMultilingualStringValue[i]);
                    rows.Add(row);
                }
                return string.Join("\n", rows);
            case CustomFieldType.Identifier:
                return field.StringValue;
            case CustomFieldType.MultiCodeValue:
                // Duplicate code values are removed by ordinal comparison, keeping the first
                // occurrence in order. For example, A, B, A gives two lines, A and B.
                return string.Join("\n", field.MultipleCodeValues.Where(x => !CodeValue.IsNullOrWhiteSpace(x)).GroupBy(x => x.Value, StringComparer.Ordinal).Select(x => x.First().Value));
            case CustomFieldType.Boolean:
                return field.BooleanValue.ToString();
            default:
                return string.Empty;
        }
    }

    /// <summary>Returns the header of a related item when it is among the context's related items.</summary>
    private string? GetRelatedItemHeader(TypedIdTriple? typedId)
    {
        if (typedId == null)
            return null;

        // Searches Context.RelatedItems by CompositeId and tolerates both a null list and null
        // entries in it.
        IVersionable? related = Context.RelatedItems?.FirstOrDefault(x => x?.CompositeId == typedId.CompositeId);
        if (related == null)
            return null;

        return related.GetHeader(false);
    }

    public async Task OtherMaterialsAsync(IList<OtherMaterial>? otherMaterials, string? header = null)
    {
        // A null or empty list writes nothing, not even the section title.
        if (otherMaterials == null || otherMaterials.Count == 0)
            return;
        if (string.IsNullOrEmpty(header))
            header = ReportingStrings.RelatedMaterials;
        SectionTitle(header!);

        // Materials are grouped by type value. A missing type groups under the empty key, and
        // SubSectionTitle skips that blank title.
        foreach (IGrouping<string, OtherMaterial> group in otherMaterials.GroupBy(x => x.MaterialType?.Value ?? string.Empty))
        {
            SubSectionTitle(group.Key);
            List<IReadOnlyList<string>> rows = new();
            foreach (OtherMaterial material in group)
            {
                // Each material is populated before its DisplayLabel and URL are read.
                await Context.EnsurePopulatedAsync(material).ConfigureAwait(false);
                string? url = material.UrlReference?.ToString();
                string title = material.DisplayLabel;
                // A material with no label uses its URL as the title. With neither, it is left out
                // of the table.
                if (string.IsNullOrWhiteSpace(title))
                    title = url;
                if (!string.IsNullOrWhiteSpace(title))
                    rows.Add(new[] { LinkCell(title!, url), TextCell(FileTypeLabel(material)) });
            }
            // One table per type group. If every material in the group was dropped, the table
            // writes nothing but the subsection title is already out.
            MarkupTable(null, new[] { ReportingStrings.Title, ReportingStrings.FileType }, rows, "1fr, auto");
        }
    }

    /// <summary>Short reader-facing name for an attachment: format from its MIME type, else its file extension.</summary>
    private static string FileTypeLabel(OtherMaterial material)
    {
        // The MIME type is trimmed and lowercased so it matches the lowercase keys of
        // MimeTypeLabels.
        string? mime = material.MimeType?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(mime))
        {
            // Parameters after ";" are removed. For example, "text/csv; charset=utf-8" becomes
            // "text/csv", which maps to CSV.
            int parameters = mime.IndexOf(';');
            if (parameters >= 0)
                mime = mime.Substring(0, parameters).Trim();
            if (MimeTypeLabels.TryGetValue(mime, out string? label))
                return label;
            // Unlisted image types all share the generic Image label.
            if (mime.StartsWith("image/", StringComparison.Ordinal))
                return ReportingStrings.Image;
        }

        // For absolute URLs only the path is used, so a query string cannot end up in the file
        // name.
        string? fileName = material.UrlReference != null
            ? DataDictionaryTypstRenderer.LastPathSegment(material.UrlReference.IsAbsoluteUri ? material.UrlReference.AbsolutePath : material.UrlReference.ToString())
            : null;
        if (!string.IsNullOrEmpty(fileName))
        {
            int dot = fileName!.LastIndexOf('.');
            // An extension is accepted only when the dot is not the last character and at most
            // five characters follow it. For example, "data.xlsx" gives "XLSX", while
            // "file.backups" is rejected because seven characters follow the dot.
            if (dot >= 0 && dot < fileName.Length - 1 && fileName.Length - dot <= 6)
                return fileName.Substring(dot + 1).ToUpperInvariant();
        }

        // Last fallback: the MIME type as originally given (original case and spacing), or an em
        // dash when there is none.
        return !string.IsNullOrEmpty(mime) ? material.MimeType! : "—";
    }

    /// <summary>
    /// Lookups use the trimmed, lowercased, parameter-free MIME type and compare ordinally.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypeLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "application/pdf", "PDF" },
        { "text/csv", "CSV" },
        { "text/plain", "Text" },
        { "text/html", "HTML" },
        { "text/xml", "XML" },
        { "application/xml", "XML" },
        { "application/json", "JSON" },
        { "application/zip", "ZIP" },
        { "application/msword", "Word" },
        { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Word" },
        { "application/vnd.ms-excel", "Excel" },
        { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Excel" },
        { "application/vnd.ms-powerpoint", "PowerPoint" },
        { "application/vnd.openxmlformats-officedocument.presentationml.presentation", "PowerPoint" },
        { "application/x-stata", "Stata" },
        { "application/x-stata-dta", "Stata" },
        { "application/x-spss-sav", "SPSS" },
        { "application/x-sas-data", "SAS" },
    };

    /// <summary>Dublin Core citation: title, formats, contributors, identifiers, languages, etc.</summary>
    public void Citation(DublinCore dublinCore, bool includeTitle = true)
    {
        if (dublinCore == null)
            throw new ArgumentNullException(nameof(dublinCore));

        // CommonStudyMetadataAsync passes false here, so the study title is not repeated as a row.
        if (includeTitle)
            KeyValue(ReportingStrings.Title, dublinCore.Title);
        KeyValue(ReportingStrings.Subtitle, dublinCore.SubTitle);
        KeyValue(ReportingStrings.AlternateTitle, dublinCore.AlternateTitle);
        KeyValue(ReportingStrings.Description, dublinCore.Description);
        KeyValue(ReportingStrings.Format, dublinCore.Format);
        KeyValue(ReportingStrings.Type, dublinCore.Type);
        KeyValue(ReportingStrings.License, dublinCore.License);
        KeyValue(ReportingStrings.Coverage, dublinCore.Coverage);
        // The date is added as a literal row using the nullable value's default ToString.
        if (dublinCore.Date.HasValue)
            LiteralKeyValue(ReportingStrings.PublicationDate, dublinCore.Date.ToString());
        KeyValue(ReportingStrings.Copyright, dublinCore.Rights);
        KeyValue(ReportingStrings.AccessRights, dublinCore.AccessRights);
        KeyValue(ReportingStrings.Relation, dublinCore.Relation);
        KeyValue(ReportingStrings.Source, dublinCore.Source);
        // Each identifier and each language gets its own row, with the same caption repeated as
        // the key.
        foreach (InternationalIdentifier identifier in dublinCore.Identifiers)
            LiteralKeyValue(ReportingStrings.Identifier, identifier.Identifier);
        foreach (CodeValue language in dublinCore.Languages)
            LiteralKeyValue(ReportingStrings.Language, language.Value);

        if (dublinCore.Creators.Any())
        {
            // People tables go through MarkupTable, which flushes the rows above first, so the
            // scalar citation fields appear above the tables.
            PeopleTable(
                ReportingStrings.Creator,
                new[] { ReportingStrings.Name, ReportingStrings.Affiliation, ReportingStrings.ContactOrganization },
                dublinCore.Creators.Select(creator => new[]
                {
                    Context.Best(creator.Name) ?? string.Empty,
                    creator.Affiliation ?? string.Empty,
                    creator.AgentReference?.GetHeader(false) ?? string.Empty
                }));
        }
        if (dublinCore.Contributors.Any())
        {
            PeopleTable(
                ReportingStrings.Contributor,
                new[] { ReportingStrings.Name, ReportingStrings.Affiliation, ReportingStrings.ContactOrganization, ReportingStrings.Role },
                dublinCore.Contributors.Select(contributor => new[]
                {
                    Context.Best(contributor.Name) ?? string.Empty,
                    contributor.Affiliation ?? string.Empty,
                    contributor.AgentReference?.GetHeader(false) ?? string.Empty,
                    string.Join(", ", contributor.Roles.Select(x => x.Value))
                }));
        }
        if (dublinCore.Publishers.Any())
        {
            PeopleTable(
                ReportingStrings.Publisher,
                new[] { ReportingStrings.Name, ReportingStrings.Affiliation, ReportingStrings.ContactOrganization, ReportingStrings.Role },
                dublinCore.Publishers.Select(publisher => new[]
                {
                    Context.Best(publisher.Name) ?? string.Empty,
                    publisher.Affiliation ?? string.Empty,
                    publisher.AgentReference?.GetHeader(false) ?? string.Empty,
                    string.Join(", ", publisher.Roles.Select(x => x.Value))
                }));
        }
    }

    /// <summary>
    /// Every cell value is rendered as inline rich text at 10.5pt. Without a column spec, the
    /// columns share the width equally.
    /// </summary>
    public void PeopleTable(string? title, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows, string? columnSpec = null)
    {
        MarkupTable(
            title,
            headers,
            rows.Select(row => row.Select(value => "[#text(size: 10.5pt)[" + TypstRichText.Inline(value, null, IsHtml) + "]]").ToList()),
            columnSpec);
    }

    private void MarkupTable(string? title, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> cellMarkup, string? columnSpec = null)
    {
        using IEnumerator<IReadOnlyList<string>> rows = cellMarkup.GetEnumerator();
        if (!rows.MoveNext())
            return;
        // The flush happens only when there is at least one row, so an empty table call leaves
        // pending rows buffered.
        FlushPending();
        if (!string.IsNullOrWhiteSpace(title))
            output.WriteLine("#block(above: 10pt, below: 4pt)[#text(size: 11pt, weight: 600)[" + TypstRichText.Inline(title!, null, IsHtml) + "]]");
        // Default columns are one 1fr per header. For example, three headers give "1fr, 1fr, 1fr".
        string columns = columnSpec ?? string.Join(", ", headers.Select(_ => "1fr"));

        output.Write($"#table(columns: ({columns}), stroke: 0.5pt + {T.RuleColor}, inset: (x: 10pt, y: 7pt), table.header(");
        // Header text is escaped and styled as mono uppercase, not rendered as rich text.
        output.Write(string.Join(", ", headers.Select(h => "[" + ColumnHeading(h) + "]")));
        output.WriteLine("),");
        do
        {
            // Cancellation is checked once per row, so long tables can be stopped between rows.
            Context.CancellationToken.ThrowIfCancellationRequested();
            output.Write(string.Join(", ", rows.Current));
            output.WriteLine(",");
        } while (rows.MoveNext());
        output.WriteLine(")");
    }

    private string ColumnHeading(string text)
    {
        return $"#text(font: \"{T.MonoFont}\", size: 9.5pt, fill: {T.MutedColor})[#upper[{TypstWriter.Escape(text)}]]";
    }

    private static string TextCell(string? text)
    {
        // Unlike PeopleTable cells, text here is escaped literally and never rendered as rich
        // text.
        return "[#text(size: 10.5pt)[" + TypstWriter.Escape(text) + "]]";
    }

    private string LinkCell(string text, string? url)
    {
        return "[#text(size: 10.5pt)[" + LinkedText(text, url, styleExternalLink: true) + "]]";
    }

    /// <summary>Renders cell text with DDI markup; external URLs only via cell/list link helpers.</summary>
    private string LinkedText(string text, string? url, bool styleExternalLink = false)
    {
        // Renders inline rich text and then adds the URL in one of three ways. Text with no links
        // of its own becomes the link label. Text whose links do not include the URL gets the
        // escaped URL appended after a line break. Text that already links to the URL is left as
        // is.
        RichTextResult rich = TypstRichText.Render(text, RichTextMode.Inline, null, IsHtml);
        string content = rich.Content;
        if (TypstRichText.TryLink(url, out string? target))
        {
            // The target is escaped for use inside a quoted string literal in #link.
            string escapedUrl = TypstWriter.EscapeLiteral(target!);

            string Link(string label) =>
                "#link(\"" + escapedUrl + "\")[" +
                (styleExternalLink && !IsHtml ? $"#text(fill: {T.AccentColor})[#underline(offset: 2pt, stroke: 0.5pt + {T.AccentColor})[{label}]]" : label) +
                "]";

            if (rich.Links.Count == 0)
                content = Link(content);
            else if (!rich.Links.Contains(target!, StringComparer.Ordinal))
                content += "#linebreak()" + Link(TypstWriter.Escape(target));
        }
        return content;
    }

    public void Coverage(Coverage? coverage)
    {
        // Nothing is written unless the coverage object reports a value.
        if (coverage == null || !coverage.HasValue)
            return;
        if (coverage.TopicalCoverage.HasValue)
        {
            // Subjects and keywords are each joined into one comma-separated rich-text row.
            if (coverage.TopicalCoverage.Subjects.Count > 0)
                KeyValue(ReportingStrings.Subjects, string.Join(", ", coverage.TopicalCoverage.Subjects.Select(x => x.Value)));
            if (coverage.TopicalCoverage.Keywords.Count > 0)
                KeyValue(ReportingStrings.Keywords, string.Join(", ", coverage.TopicalCoverage.Keywords.Select(x => x.Value)));
        }
        if (coverage.TemporalCoverage.HasValue)
            foreach (DateSpecification date in coverage.TemporalCoverage.Dates)
                LiteralKeyValue(ReportingStrings.Date, date.ToString());
        if (coverage.SpatialCoverage.HasValue)
        {
            KeyValue(ReportingStrings.SpatialCoverage, coverage.SpatialCoverage.Description);
            KeyValue(ReportingStrings.HighestLevel, coverage.SpatialCoverage.HighestLevel);
            KeyValue(ReportingStrings.LowestLevel, coverage.SpatialCoverage.LowestLevel);
            foreach (CountryCode country in coverage.SpatialCoverage.CountryCodes)
                LiteralKeyValue(ReportingStrings.Country, country.Value?.Value);
            if (coverage.SpatialCoverage.BoundingBox != null && coverage.SpatialCoverage.BoundingBox.HasValue)
            {
                // The four bounding-box edges are written as separate literal rows using the
                // values' default ToString.
                LiteralKeyValue(ReportingStrings.WestLongitude, coverage.SpatialCoverage.BoundingBox.WestLongitude.ToString());
                LiteralKeyValue(ReportingStrings.EastLongitude, coverage.SpatialCoverage.BoundingBox.EastLongitude.ToString());
                LiteralKeyValue(ReportingStrings.NorthLatitude, coverage.SpatialCoverage.BoundingBox.NorthLatitude.ToString());
                LiteralKeyValue(ReportingStrings.SouthLatitude, coverage.SpatialCoverage.BoundingBox.SouthLatitude.ToString());
            }
        }
    }

    public async Task FundingInformationAsync(FundingInformation fundingInfo)
    {
        // The content check also populates the funders, so an entry with nothing to show writes
        // nothing, not even its grant title.
        if (!await FundingHasContentAsync(fundingInfo).ConfigureAwait(false))
            return;
        // The grant number becomes the entry's section title.
        if (!string.IsNullOrEmpty(fundingInfo.GrantNumber))
            SectionTitle(fundingInfo.GrantNumber!);
        KeyValue(ReportingStrings.Role, fundingInfo.Role);
        BodyText(fundingInfo.Description);
        // For each funder, the funder row is added and DescriptiveInformationAsync may then write
        // body text, which flushes that row so it sits directly above the funder's description.
        foreach (Agent funder in fundingInfo.Funders)
        {
            if (funder != null)
            {
                await Context.EnsurePopulatedAsync(funder).ConfigureAwait(false);
                KeyValue(ReportingStrings.Funder, funder);
                await DescriptiveInformationAsync(funder).ConfigureAwait(false);
            }
        }
        // The funding period is the last row and stays buffered until the next flush.
        if (fundingInfo.FundingPeriod != null && !fundingInfo.FundingPeriod.IsEmpty)
            LiteralKeyValue(ReportingStrings.Period, fundingInfo.FundingPeriod.ToString());
    }

    /// <summary>
    /// Indicates whether the funding entry has any metadata (grant number, role, description, period, or funders).
    /// </summary>
    public async Task<bool> FundingHasContentAsync(FundingInformation? fundingInfo)
    {
        if (fundingInfo == null)
            return false;
        // Scalar fields are checked first, so funders are populated only when nothing else
        // qualifies.
        if (!string.IsNullOrEmpty(fundingInfo.GrantNumber) || !CodeValue.IsNullOrWhiteSpace(fundingInfo.Role)
            || fundingInfo.Description?.HasValue == true || fundingInfo.FundingPeriod?.IsEmpty == false)
            return true;
        foreach (Agent funder in fundingInfo.Funders)
        {
            if (funder != null)
            {
                await Context.EnsurePopulatedAsync(funder).ConfigureAwait(false);
                // A funder counts only if it has a display label after population.
                if (!string.IsNullOrWhiteSpace(funder.DisplayLabel))
                    return true;
            }
        }
        return false;
    }

    public async Task AuthorizationSourceAsync(AuthorizationSource source)
    {
        // The authorization date is written literally, followed by one row per authorizing agency,
        // each populated before its label is read.
        if (source.AuthorizationDate.HasValue)
            LiteralKeyValue(ReportingStrings.AuthorizationDate, source.AuthorizationDate.ToString());
        foreach (Organization org in source.AuthorizingAgencies)
        {
            await Context.EnsurePopulatedAsync(org).ConfigureAwait(false);
            KeyValue(ReportingStrings.AuthorizingAgency, org.DisplayLabel);
        }
        KeyValue(ReportingStrings.LegalMandate, source.LegalMandate);
        KeyValue(ReportingStrings.StatementOfAuthorization, source.StatementOfAuthorization);
    }

    public void NotSupportedNote()
    {
        FlushPending();
        // The fixed italic note flushes pending rows first, so it always follows them.
        output.WriteLine("#block(above: 10pt)[#text(size: 10.5pt, style: \"italic\", fill: " + T.MutedColor + ")[" + TypstWriter.Escape(ReportingStrings.ReportsForThisItemTypeAreNotCurrentlySupported) + "]]");
    }

    public void ResponseDomain(ResponseDomain domain, bool allowCodeScheme = true)
    {
        // Each domain type is checked in turn. Code domains are shown only when they have codes,
        // code schemes are allowed and Context.ShowCodes is set, and allowCodeScheme is then
        // passed on as includeSelectionType.
        if (domain is TextDomain textDomain)
            TextDomainDetails(textDomain);
        if (domain is NumericDomain numericDomain)
            NumericDomainDetails(numericDomain);
        if (domain is DateTimeDomain dateTimeDomain)
            DateTimeDomainDetails(dateTimeDomain);
        if (domain is CodeDomain codeDomain && codeDomain.Codes != null && allowCodeScheme && Context.ShowCodes)
            CodeDomainDetails(codeDomain, allowCodeScheme);
    }

    public void CodeDomainDetails(CodeDomain codeDomain, bool includeSelectionType = true)
    {
        // Context.ShowCodes is checked again for callers that reach this method directly.
        if (!Context.ShowCodes)
            return;
        KeyValue(ReportingStrings.Label, codeDomain.Label);
        KeyValue(ReportingStrings.Description, codeDomain.Description);
        if (includeSelectionType)
        {
            // The selection type row appears only for domains that are not SelectOne. The upper
            // limit appears only for SelectUpToN domains that have one.
            if (codeDomain.MultipleChoiceType != MultipleChoiceType.SelectOne)
                KeyValue(ReportingStrings.SelectionType, codeDomain.MultipleChoiceType.ToString());
            if (codeDomain.MultipleChoiceType == MultipleChoiceType.SelectUpToN && codeDomain.SelectUpTo.HasValue)
                LiteralKeyValue(ReportingStrings.SelectUpTo, codeDomain.SelectUpTo.Value.ToString());
        }
        // The code table flushes the rows above it first. The classification row added after the
        // table stays pending until the next flush.
        CodeListTable(codeDomain.Codes);
        KeyValue(DdiItemStrings.StatisticalClassification_Singular, codeDomain.Classification);
    }

    public void CodeListTable(CodeList? codeList)
    {
        if (codeList == null)
            return;
        // The flush runs before the emptiness check, so even an empty code list writes out pending
        // rows.
        FlushPending();
        if (!codeList.Codes.Any())
            return;

        // Two-column table: mono value column, prose label column.
        output.Write("#block(above: 6pt, below: 8pt)[#table(columns: (auto, 1fr), stroke: 0.5pt + " + T.RuleColor + ", inset: (x: 10pt, y: 5pt), align: (right, left), ");
        output.Write($"table.header([{ColumnHeading(ReportingStrings.Value)}], [{ColumnHeading(ReportingStrings.Label)}]), ");
        // Rows are written directly to the output inside the open #table call, and nested codes
        // are added recursively.
        AppendCodeRows(output, codeList.Codes, 0);
        output.WriteLine(")]");
    }

    private void AppendCodeRows(TextWriter cells, IEnumerable<Code> codes, int level)
    {
        foreach (Code code in codes)
        {
            Context.CancellationToken.ThrowIfCancellationRequested();
            // Each category custom field that has a title and a string value adds a "Title: value"
            // line under the label.
            string label = Context.Best(code.Category?.Label) ?? string.Empty;
            IEnumerable<string> categoryFields = code.Category?.CustomFields
                .Where(x => x.Title?.HasValue == true && !string.IsNullOrWhiteSpace(x.StringValue))
                .Select(x => x.Title!.Best + ": " + x.StringValue)
                ?? Enumerable.Empty<string>();
            string labelCell = TypstRichText.Inline(label.Trim(), null, IsHtml);
            foreach (string field in categoryFields)
                labelCell += " #linebreak() " + TypstRichText.Inline(field, null, IsHtml);
            // Nested codes are indented 12pt per level. For example, level 2 gives #h(24pt), and
            // level 0 gets no indent.
            string indent = level > 0 ? $"#h({level * 12}pt)" : string.Empty;

            // The code value is shown in the mono accent style at weight 400.
            cells.Write("[" + TypstWriter.Mono(T, code.Value?.Trim() ?? string.Empty, 10.5, T.AccentColor, 400) + "], ");
            cells.Write($"[{indent}#text(size: 10.5pt)[{labelCell}]],\n");
            // Child rows follow their parent directly, so the table reads depth-first.
            if (code.ChildCodes.Any())
                AppendCodeRows(cells, code.ChildCodes, level + 1);
        }
    }

    private void DateTimeDomainDetails(DateTimeDomain domain)
    {
        // The date-time type is placed into the DateTime0 template, and a blank type adds no row.
        if (!CodeValue.IsNullOrWhiteSpace(domain.DateTimeType))
            KeyValue(ReportingStrings.Type, string.Format(ReportingStrings.DateTime0, domain.DateTimeType.Value));
        KeyValue(ReportingStrings.Label, domain.Label);
        KeyValue(ReportingStrings.Description, domain.Description);
        // The format string is escaped literally and not interpreted as markup.
        LiteralKeyValue(ReportingStrings.Format, domain.DateFormat);
    }

    private void NumericDomainDetails(NumericDomain domain)
    {
        KeyValue(ReportingStrings.Label, domain.Label);
        KeyValue(ReportingStrings.Description, domain.Description);
        KeyValue(ReportingStrings.Scale, domain.Scale);
        KeyValue(ReportingStrings.Interval, domain.Interval);
        if (domain.Low.HasValue)
            KeyValue(ReportingStrings.Low, RenderFormat.Number(domain.Low.Value) + (domain.InclusiveLow ? ReportingStrings.inclusive : ReportingStrings.exclusive));
        if (domain.High.HasValue)
            KeyValue(ReportingStrings.High, RenderFormat.Number(domain.High.Value) + (domain.InclusiveHigh ? ReportingStrings.inclusive : ReportingStrings.exclusive));
        KeyValue(ReportingStrings.TopCode, domain.TopCode);
        KeyValue(ReportingStrings.BottomCode, domain.BottomCode);
    }

    private void TextDomainDetails(TextDomain domain)
    {
        // The Type row is always added for text domains, even when every other field is empty.
        KeyValue(ReportingStrings.Type, ReportingStrings.Text);
        KeyValue(ReportingStrings.Label, domain.Label);
        KeyValue(ReportingStrings.Description, domain.Description);
        KeyValue(ReportingStrings.MaximumLength, domain.MaxLength);
        KeyValue(ReportingStrings.MinimumLength, domain.MinLength);
        LiteralKeyValue(ReportingStrings.RegularExpression, domain.Regex);
    }

    public void ReferenceItem(IVersionable? item)
    {
        if (item == null)
            return;
        // Writes the referenced item's header as body text, which flushes pending rows before it.
        BodyText(item.GetHeader(false));
    }

    public async Task CommonGroupInformationAsync(IVersionableGroup group)
    {
        // Description and label go first, then user ids, custom fields and other materials, and
        // then the concept, universe and type rows.
        await DescriptiveInformationAsync(group).ConfigureAwait(false);
        await VersionableInformationAsync(group).ConfigureAwait(false);
        if (group.Concept != null)
        {
            SectionTitle(ReportingStrings.Concept);
            ReferenceItem(group.Concept);
        }
        if (group.Universes.Count > 0)
        {
            SectionTitle(ReportingStrings.Universe);
            foreach (Universe item in group.Universes)
                ReferenceItem(item);
        }
        // The group type is added as a row and stays pending until the subjects or keywords title,
        // or a later call, flushes it.
        KeyValue(ReportingStrings.Type, group.TypeOfGroup);
        if (group.Subjects.Count > 0)
        {
            SectionTitle(ReportingStrings.Subjects);
            // Each list is flushed straight away so it sits under its own title and not under the
            // next one.
            foreach (CodeValue subject in group.Subjects)
                ListItem(subject.Value);
            FlushList();
        }
        if (group.Keywords.Count > 0)
        {
            SectionTitle(ReportingStrings.Keywords);
            foreach (CodeValue keyword in group.Keywords)
                ListItem(keyword.Value);
            FlushList();
        }
    }

    public void StudyAbstract(StudyBase study)
    {
        // Abstract and purpose each appear only when non-blank, each under its own title.
        HeaderedText(ReportingStrings.Abstract, study.StudyAbstract);
        HeaderedText(ReportingStrings.Purpose, study.Purpose);
    }

    public async Task CommonStudyMetadataAsync(StudyBase study)
    {
        Citation(study.DublinCoreMetadata, includeTitle: false);
        if (study.DefiningConcept != null)
        {
            await Context.EnsurePopulatedAsync(study.DefiningConcept).ConfigureAwait(false);
            SectionTitle(ReportingStrings.DefiningConcept);
            ReferenceItem(study.DefiningConcept);
        }
        // The universe is populated before it is checked for a display label, so a universe whose
        // label appears only after population is still shown.
        if (study.StudyUniverse != null)
            await Context.EnsurePopulatedAsync(study.StudyUniverse).ConfigureAwait(false);
        if (study.StudyUniverse != null && !string.IsNullOrWhiteSpace(study.StudyUniverse.DisplayLabel))
        {
            SectionTitle(ReportingStrings.Sample);
            BodyText(study.StudyUniverse.DisplayLabel);
            await DescriptiveInformationAsync(study.StudyUniverse).ConfigureAwait(false);
        }
        await VersionableInformationAsync(study).ConfigureAwait(false);
        if (study.SeriesStatement != null && study.SeriesStatement.HasValue)
        {
            // The series name is the header. When it is blank, HeaderedText writes the description
            // without a title.
            HeaderedText(Context.Best(study.SeriesStatement.SeriesName), Context.Best(study.SeriesStatement.Description));
            if (study.SeriesStatement.SeriesRepositoryLocation != null)
                HeaderedText(ReportingStrings.Location, study.SeriesStatement.SeriesRepositoryLocation.ToString());
        }
        Coverage(study.Coverage);
        // Entries are filtered first, so the Funding Information title appears only when at least
        // one entry has content.
        List<FundingInformation> fundingSources = new();
        foreach (FundingInformation fundingInfo in study.FundingSources)
        {
            if (await FundingHasContentAsync(fundingInfo).ConfigureAwait(false))
                fundingSources.Add(fundingInfo);
        }
        if (fundingSources.Count > 0)
        {
            SectionTitle(ReportingStrings.FundingInformation);
            // Context.Level is raised for the funding entries and restored when the using block
            // ends, even if an entry throws.
            using (NestedLevel())
            {
                foreach (FundingInformation fundingInfo in fundingSources)
                    await FundingInformationAsync(fundingInfo).ConfigureAwait(false);
            }
        }
        if (study.AuthorizationSources.Count > 0)
        {
            SectionTitle(ReportingStrings.AuthorizationSources);
            foreach (AuthorizationSource source in study.AuthorizationSources)
                await AuthorizationSourceAsync(source).ConfigureAwait(false);
        }
        // The Data section appears when any of the four fields is set. Rows for blank fields are
        // still dropped individually.
        if (study.AnalysisUnits.Count > 0 || study.AnalysisUnitsCovered.HasValue || study.KindsOfData.Count > 0 || study.GeneralDataFormat.Count > 0)
        {
            SectionTitle(ReportingStrings.Data);
            KeyValueJoined(ReportingStrings.AnalysisUnit, study.AnalysisUnits);
            KeyValue(ReportingStrings.AnalysisUnitsCovered, study.AnalysisUnitsCovered);
            KeyValueJoined(ReportingStrings.KindOfData, study.KindsOfData);
            KeyValueJoined(ReportingStrings.GeneralDataFormat, study.GeneralDataFormat);
        }
    }

    /// <summary>
    /// Counters filled by TallyStudyContentsAsync while it walks the study tree.
    /// </summary>
    private sealed class StudyTally
    {
        public int SubSeries { get; set; }
        public int Studies { get; set; }
        public int DataFiles { get; set; }
        public int Instruments { get; set; }
    }

    /// <summary>Summary statistics drawn from the whole study tree, in document order.</summary>
    public async Task StudyDashboardAsync(StudyBase study)
    {
        StudyTally tally = new();
        // The visited set holds CompositeId strings and stops the walk from entering the same
        // study twice.
        await TallyStudyContentsAsync(study, new HashSet<string>(), tally).ConfigureAwait(false);

        List<KeyValuePair<string, int>> stats = new();
        if (tally.SubSeries > 0)
            stats.Add(new KeyValuePair<string, int>(ReportingStrings.SubSeries, tally.SubSeries));
        if (tally.Studies > 0)
            stats.Add(new KeyValuePair<string, int>(ReportingStrings.Studies, tally.Studies));
        if (tally.DataFiles > 0)
            stats.Add(new KeyValuePair<string, int>(ReportingStrings.DataFiles, tally.DataFiles));
        if (tally.Instruments > 0)
            stats.Add(new KeyValuePair<string, int>(ReportingStrings.Instruments, tally.Instruments));

        // A dashboard of nothing but "1" under a small heading is just noise.
        if (stats.Count == 0 || (stats.Count == 1 && stats[0].Value == 1))
            return;

        // Pending rows are flushed so they appear above the dashboard.
        FlushPending();
        if (IsHtml)
        {
            StringBuilder cells = new();
            foreach (KeyValuePair<string, int> stat in stats)
                cells.Append($"#html.elem(\"div\", attrs: (class: \"stat\"))[#html.elem(\"div\", attrs: (class: \"stat-number\"))[{RenderFormat.Count(stat.Value)}]#html.elem(\"div\", attrs: (class: \"stat-label\"))[{TypstWriter.Escape(stat.Key)}]]");
            output.WriteLine($"#html.elem(\"div\", attrs: (class: \"dashboard\"))[{cells}]");
            return;
        }
        string cellMarkup(KeyValuePair<string, int> stat)
        {
            // V7 uses light 24pt numbers and plain uppercase labels. Other themes use bold 21pt
            // numbers and mono labels.
            string number = T.IsV7 ? $"#text(size: 24pt, weight: 300, fill: {T.InkColor})[{RenderFormat.Count(stat.Value)}]" : $"#text(size: 21pt, weight: 700, fill: {T.InkColor})[{RenderFormat.Count(stat.Value)}]";
            string label = T.IsV7 ? $"#text(size: 8pt, fill: {T.MutedColor}, tracking: 1pt)[#upper[{TypstWriter.Escape(stat.Key)}]]" : $"#text(font: \"{T.MonoFont}\", size: 8pt, fill: {T.MutedColor}, tracking: 1.4pt)[#upper[{TypstWriter.Escape(stat.Key)}]]";
            return $"[#stack(spacing: 5pt, [{number}], [{label}])]";
        }

        // One grid column per statistic. For example, three non-zero counts give a three-column
        // grid.
        output.WriteLine($"#block(above: 18pt, below: 10pt, breakable: false)[#grid(columns: {stats.Count}, column-gutter: 34pt, {string.Join(", ", stats.Select(s => cellMarkup(s)))})]");
    }

    private async Task TallyStudyContentsAsync(StudyBase? item, HashSet<string> visited, StudyTally tally)
    {
        // HashSet.Add returns false for an id already seen, so shared or cyclic references are not
        // walked again.
        if (item == null || !visited.Add(item.CompositeId.ToString()))
            return;

        await Context.EnsurePopulatedAsync(item).ConfigureAwait(false);
        // Every physical instance counts as a data file. Instruments are counted only after each
        // data collection is populated.
        tally.DataFiles += item.PhysicalInstances.Count;
        foreach (DataCollection dataCollection in item.DataCollections)
        {
            await Context.EnsurePopulatedAsync(dataCollection).ConfigureAwait(false);
            tally.Instruments += InstrumentCount(dataCollection);
        }

        if (item is Group group)
        {
            // Sub-series and study counts go up for every reference before recursing, so a
            // repeated reference is counted again even though its contents are not.
            foreach (Group sub in group.SubGroups)
            {
                tally.SubSeries++;
                await TallyStudyContentsAsync(sub, visited, tally).ConfigureAwait(false);
            }
            foreach (StudyUnit unit in group.StudyUnits)
            {
                tally.Studies++;
                await TallyStudyContentsAsync(unit, visited, tally).ConfigureAwait(false);
            }
        }
    }

    public async Task StudyContentSectionsAsync(StudyBase study)
    {
        if (study.DataCollections.Count > 0)
        {
            // All collections are populated before the summary table reads their labels and
            // instruments.
            foreach (DataCollection dataCollection in study.DataCollections)
                await Context.EnsurePopulatedAsync(dataCollection).ConfigureAwait(false);

            SectionTitle(ReportingStrings.DataCollections);
            PeopleTable(null, new[] { ReportingStrings.Label, ReportingStrings.Instruments }, study.DataCollections.Select(dataCollection =>
            {
                string label = Context.Best(dataCollection.Label);
                // A blank label falls back to DisplayLabel and then to an empty string.
                if (string.IsNullOrWhiteSpace(label))
                    label = dataCollection.DisplayLabel ?? string.Empty;
                return new[] { label, RenderFormat.Count(InstrumentCount(dataCollection)) };
            }), "1fr, auto");
            foreach (DataCollection dataCollection in study.DataCollections)
            {
                // Collections with details are rendered as nested items. Others, when
                // SummarizeInstruments is set, only hand their instruments to the context for a
                // later summary.
                if (await DataCollectionHasDetailsAsync(dataCollection).ConfigureAwait(false))
                    await NestedItemAsync(dataCollection).ConfigureAwait(false);
                else if (Context.SummarizeInstruments)
                {
                    foreach (Instrument instrument in AllInstruments(dataCollection))
                        Context.CollectInstrument(instrument);
                }
            }
        }
        if (study.PhysicalInstances.Count > 0)
        {
            foreach (PhysicalInstance dataset in study.PhysicalInstances)
                await Context.EnsurePopulatedAsync(dataset).ConfigureAwait(false);

            SectionTitle(ReportingStrings.Data);
            PeopleTable(null, new[] { ReportingStrings.Title, ReportingStrings.FileName, ReportingStrings.Cases, ReportingStrings.Variables }, study.PhysicalInstances.Select(dataset =>
            {
                string title = Context.Best(dataset.DublinCoreMetadata.Title);
                if (string.IsNullOrWhiteSpace(title))
                    title = dataset.DisplayLabel ?? string.Empty;
                // The first non-blank file name among the file identifications is used, and a dash
                // is shown when there is none.
                string? fileName = dataset.FileIdentifications
                    .Select(f => DataDictionaryTypstRenderer.GetFileName(f))
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
                int? cases = dataset.FileStructure?.CaseQuantity;
                // The variable count is shown only when it is positive, and a dash is shown
                // otherwise.
                int variables = VariableCount(dataset);
                return new[]
                {
                    title,
                    string.IsNullOrWhiteSpace(fileName) ? "—" : fileName!,
                    cases.HasValue ? RenderFormat.Count(cases.Value) : "—",
                    variables > 0 ? RenderFormat.Count(variables) : "—"
                };
            }), "1fr, 1fr, auto, auto");
            foreach (PhysicalInstance dataset in study.PhysicalInstances)
            {
                // Datasets with details are rendered in full. Otherwise, with SummarizeDatasets
                // set, they are only collected by the context.
                if (await DatasetHasDetailsAsync(dataset).ConfigureAwait(false))
                    await NestedItemAsync(dataset).ConfigureAwait(false);
                else if (Context.SummarizeDatasets)
                    Context.CollectDataset(dataset);
            }
        }
        if (study.QualityStatements.Count > 0)
        {
            SectionTitle(ReportingStrings.QualityStatements);
            // Each quality statement is rendered as a nested item under the shared title.
            foreach (QualityStatement statement in study.QualityStatements)
                await NestedItemAsync(statement).ConfigureAwait(false);
        }
    }

    private static int InstrumentCount(DataCollection dataCollection)
    {
        // Counts instruments held directly plus those inside every instrument scheme.
        return dataCollection.Instruments.Count
            + dataCollection.InstrumentSchemes.Sum(scheme => scheme.Instruments.Count);
    }

    private static IEnumerable<Instrument> AllInstruments(DataCollection dataCollection)
    {
        // Direct and scheme instruments in that order, with null entries skipped.
        return dataCollection.Instruments.Concat(dataCollection.InstrumentSchemes.SelectMany(scheme => scheme.Instruments))
            .Where(x => x != null);
    }

    private static int VariableCount(PhysicalInstance dataset)
    {
        // Sums the variables of every logical record across all data relationships.
        return dataset.DataRelationships.SelectMany(x => x.LogicalRecords).Sum(x => x.VariablesInRecord.Count);
    }

    private async Task<bool> DataCollectionHasDetailsAsync(DataCollection dataCollection)
    {
        await Context.EnsurePopulatedAsync(dataCollection).ConfigureAwait(false);
        // When instruments are not being summarized, any instrument or scheme is enough to render
        // the collection in full.
        if (!Context.SummarizeInstruments && (dataCollection.Instruments.Count > 0 || dataCollection.InstrumentSchemes.Count > 0))
            return true;
        // Otherwise only a description, a methodology, collection or processing events, or a
        // coverage counts as detail.
        return !string.IsNullOrWhiteSpace(Context.Best(dataCollection.Description))
            || (dataCollection.Methodology != null && !dataCollection.Methodology.IsEmpty)
            || dataCollection.CollectionEvents.Count > 0
            || dataCollection.ProcessingEvents.Count > 0
            || (dataCollection.Coverage != null && dataCollection.Coverage.HasValue);
    }

    private async Task<bool> DatasetHasDetailsAsync(PhysicalInstance dataset)
    {
        await Context.EnsurePopulatedAsync(dataset).ConfigureAwait(false);
        if (!Context.SummarizeDatasets && VariableCount(dataset) > 0)
            return true;
        // Uses the same title, value and ODBC filter and the same excluded user id types as
        // VersionableInformationAsync.
        bool hasCustomFields = dataset.CustomFields.Any(field => field.Title != null && field.HasValue && !field.Title.Best.Contains("ODBC"));
        bool hasUserIds = dataset.UserIds.Any(uid => !uid.Type.Equals("11179-IRDI") && !uid.Type.Equals("ddi2") && !uid.Type.Equals("renbetra:sourceId"));
        return !string.IsNullOrWhiteSpace(Context.Best(dataset.Description))
            || (dataset.Coverage != null && dataset.Coverage.HasValue)
            || dataset.OtherMaterials.Count > 0
            || hasCustomFields
            || hasUserIds;
    }

    public void ConceptHierarchy(IReadOnlyList<ConceptNode> roots)
    {
        if (roots == null || roots.Count == 0)
            return;
        // Pending rows are flushed once, before all concept rows are written directly.
        FlushPending();
        foreach (ConceptNode root in roots)
            AppendConceptRow(root, 0);
    }

    private void AppendConceptRow(ConceptNode node, int depth)
    {
        string itemName = Context.Best(node.Concept.ItemName);
        string label = Context.Best(node.Concept.Label);
        // A name equal to the label is dropped. When both are blank, the concept's DisplayLabel is
        // used as the label.
        if (string.Equals(itemName, label, StringComparison.Ordinal))
            itemName = null;
        if (string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(label))
            label = node.Concept.DisplayLabel;

        if (IsHtml)
        {
            string line = string.IsNullOrWhiteSpace(itemName)
                ? TypstRichText.Inline(label, null, IsHtml)
                : "#strong[" + TypstRichText.Inline(itemName, null, IsHtml) + "]" + (string.IsNullOrWhiteSpace(label) ? "" : " " + TypstRichText.Inline(label, null, IsHtml));
            // HTML uses Typst list syntax indented two spaces per depth. For example, depth 2 gets
            // four spaces before "- ".
            output.WriteLine(new string(' ', depth * 2) + "- " + line);
        }
        else
        {
            string? idMarkup = string.IsNullOrWhiteSpace(itemName) ? null : $"#text(font: \"{T.MonoFont}\", size: 10pt, fill: {T.AccentColor}, weight: 600)[{TypstRichText.Inline(itemName, null, IsHtml)}]";
            string? labelMarkup = string.IsNullOrWhiteSpace(label) ? null : "#text(size: 10.5pt)[" + TypstRichText.Inline(label, null, IsHtml) + "]";
            // Name and label are joined by a 9pt gap when both exist, and otherwise whichever one
            // exists is written.
            string row = idMarkup != null && labelMarkup != null ? $"{idMarkup}#h(9pt){labelMarkup}" : idMarkup ?? labelMarkup!;
            // Paged output insets each row 16pt per depth with zero block spacing, so the rows sit
            // tightly as a tree.
            output.WriteLine($"#block(above: 0pt, below: 0pt, inset: (left: {depth * 16}pt, y: 3.2pt))[{row}]");
        }

        // Children are written straight after their parent, giving depth-first order.
        foreach (ConceptNode child in node.Children)
            AppendConceptRow(child, depth + 1);
    }

    /// <summary>
    /// One buffered row: the raw key, the already rendered value markup, and whether it uses the
    /// long layout.
    /// </summary>
    private sealed class MetadataRow
    {
        public MetadataRow(string key, string value, bool isLong)
        {
            Key = key;
            Value = value;
            IsLong = isLong;
        }
        public string Key { get; }
        public string Value { get; }
        public bool IsLong { get; }
    }

    /// <summary>Moves to the next level until the returned object is disposed.</summary>
    public IDisposable NestedLevel()
    {
        // The level goes up immediately and comes down only when the returned object is disposed,
        // so calls must be paired with a using block.
        Context.Level++;
        return new LevelPopper(Context);
    }

    private sealed class LevelPopper : IDisposable
    {
        private readonly ItemRenderContext context;
        public LevelPopper(ItemRenderContext context) { this.context = context; }
        /// <summary>
        /// Each Dispose call lowers the level by one.
        /// </summary>
        public void Dispose() { context.Level--; }
    }

    public void InstrumentSequence(CustomSequenceActivity? sequence, bool includeHeader = true)
    {
        if (sequence == null)
            return;
        // includeHeader is false when the caller has already written the sequence's header. It
        // also lets SuppressNextItemHeader skip it.
        if (includeHeader)
            ItemHeader(sequence);
        // Activities are rendered in order. Nested sequences recurse through InstrumentActivity
        // and InstrumentSequence.
        foreach (object activity in sequence.Activities)
        {
            InstrumentActivity(activity);
        }
    }

    /// <summary>
    /// The type checks are independent ifs, so an object matching more than one type is rendered by
    /// each matching branch.
    /// </summary>
    private void InstrumentActivity(object item)
    {
        if (item is ActionActivity action)
        {
            BodyText(Context.Best(action.ItemName));
            // Source code is escaped and shown in a small mono block, and only when it is
            // non-empty.
            if (action.CurrentSourceCode != null && !string.IsNullOrEmpty(action.CurrentSourceCode.Code))
                Raw($"#block(above: 4pt, below: 8pt)[#text(font: \"{T.MonoFont}\", size: 9.5pt)[{TypstWriter.Escape(action.CurrentSourceCode.Code)}]]");
        }
        if (item is QuestionActivity question && question.Question != null)
        {
            SectionTitle(Context.Best(question.Question.ItemName));
            BodyText(question.Question.QuestionText);
            // Response domain rows are added after the question text.
            foreach (ResponseDomain domain in question.Question.ResponseDomains)
                ResponseDomain(domain);
            // The flush keeps those rows directly under their question instead of letting them
            // drift below the next activity's output.
            FlushPending();
        }
        if (item is StatementActivity statement)
        {
            SectionTitle(Context.Best(statement.ItemName));
            BodyText(statement.StatementText);
        }
        if (item is CustomIfElseActivity ifElse)
        {
            SectionTitle(ReportingStrings.Conditional);
            foreach (CustomIfElseBranchActivity branch in ifElse.Branches.OfType<CustomIfElseBranchActivity>())
            {
                if (branch.ChildSequence != null)
                {
                    // Only branches with a child sequence are shown. Each gets its condition as
                    // body text and then the child sequence with its own header.
                    BodyText(string.Format(ReportingStrings.Branch0, branch.Condition));
                    InstrumentSequence(branch.ChildSequence);
                }
            }
        }
        if (item is CustomLoopActivity loop)
        {
            // The loop title is filled from the initial value, condition and step value.
            SectionTitle(string.Format(ReportingStrings.LoopFrom0To1Step2, loop.InitialValue, loop.Condition, loop.StepValue));
            InstrumentSequence(loop.ChildSequence);
        }
        if (item is CustomSequenceActivity seq)
        {
            InstrumentSequence(seq);
        }
        if (item is CustomUntilActivity until)
        {
            SectionTitle(string.Format(ReportingStrings.Until0, until.Condition));
            InstrumentSequence(until.ChildSequence);
        }
        if (item is CustomWhileActivity @while)
        {
            SectionTitle(string.Format(ReportingStrings.While0, @while.Condition));
            InstrumentSequence(@while.ChildSequence);
        }
    }

    public async Task ChildSectionAsync(string header, IEnumerable? items)
    {
        // Only IVersionable entries are kept. With none, no section title is written.
        List<IVersionable>? list = items?.OfType<IVersionable>().ToList();
        if (list == null || list.Count == 0)
            return;
        SectionTitle(header);
        foreach (IVersionable item in list)
            await NestedItemAsync(item).ConfigureAwait(false);
    }

    /// <summary>Renders an item one level deeper, used for named report sections.</summary>
    public Task NestedItemAsync(IVersionable? item)
    {
        // Named sections go two levels deeper. ChildItemAsync goes one level deeper.
        return RenderChildItemAsync(item, 2);
    }

    /// <summary>Renders a child item one level deeper for recursive group and study reports.</summary>
    public Task ChildItemAsync(IVersionable? item)
    {
        return RenderChildItemAsync(item, 1);
    }

    private async Task RenderChildItemAsync(IVersionable? item, int levels)
    {
        // Already visited items are skipped, which guards against rendering an item twice and
        // against reference cycles.
        if (item == null || !Context.MarkVisited(item))
            return;
        Context.CancellationToken.ThrowIfCancellationRequested();
        // The parent's pending rows are flushed before the child writes anything.
        FlushPending();
        await Context.EnsurePopulatedAsync(item).ConfigureAwait(false);
        // The level is raised only after population. The finally block restores it even when
        // rendering throws.
        Context.Level += levels;
        try
        {
            // The renderer is chosen by item type and given this same writer, so the child shares
            // the buffers and the context.
            await Context.Renderers.Resolve(item.ItemType).RenderAsync(item, this).ConfigureAwait(false);
            // The child's leftover rows are flushed while its level is still in effect.
            FlushPending();
        }
        finally
        {
            Context.Level -= levels;
        }
        // The context is notified only after a successful render, not when rendering throws.
        Context.OnItemRendered();
    }
}
