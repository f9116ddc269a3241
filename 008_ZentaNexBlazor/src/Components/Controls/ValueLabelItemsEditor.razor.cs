/*
 * Renders an editable grid of value labels held in an inline entity collection, with one row per
 * inline entity and one column per distinct ValueLabel property found in the loaded metadata
 * profiles. OnParametersSet rebuilds the column list from MetadataContext, and BuildRenderTree
 * then emits a header and rows that share one grid template so every cell lines up. Edits go
 * through SetStringAsync, SetLangAsync, RemoveAsync and AddAsync, which change the Property's
 * inline entities in place and then raise Changed for the parent. When RecordCounts is supplied,
 * each row also shows a bar and a formatted count looked up by the row's notation, and ReadOnly
 * swaps inputs for text and drops the add and delete buttons.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZentaNex.Blazor.Components.Controls;

public class ValueLabelItemsEditor : ComponentBase
{
    /// <summary>
    /// The column whose property id equals this value is treated as the notation (value) column: it
    /// gets the narrow 110px track and the extra notation CSS class, both in the inputs and in
    /// read-only text.
    /// </summary>
    private static readonly string NotationUri = "https://datadocumentation.org/ns/datadoc#notation";

    [Inject] private MetadataContext MetadataContext { get; set; } = default!;

    [Parameter] public required EntityResponse Entity { get; set; }
    [Parameter] public required PropertyInlineEntityCollection Property { get; set; }
    [Parameter] public EventCallback Changed { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Optional per-row record counts: notation -> count. When set a data bar
    /// (width relative to <see cref="RecordTotal"/>) is rendered in its own column
    /// beside the formatted count.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, long>? RecordCounts { get; set; }

    /// <summary>The total records value labels the bars are relative to.</summary>
    [Parameter] public double? RecordTotal { get; set; }

    /// <summary>Accessible language tags configured for the study.</summary>
    [Parameter] public List<string> ConfiguredLanguages { get; set; } = new();

    [Parameter] public string AddLabel { get; set; } = "Add value label";

    /// <summary>
    /// CSS color for the count bar (used when a form paints its own background a
    /// color the theme cannot express); omitted renders the accent theme token.
    /// </summary>
    [Parameter] public string? AccentColor { get; set; }

    /// <summary>
    /// With no configured languages this falls back to a single "en", so language columns still
    /// render one input per row; with only one language the "(tag)" suffix is left out, because the
    /// render checks Count &gt; 1.
    /// </summary>
    private List<string> Languages => ConfiguredLanguages is { Count: > 0 } ? ConfiguredLanguages : new() { "en" };

    /// <summary>
    /// Replaced as a whole on every parameter set; it stays empty until OnParametersSet has run, so
    /// a first render before then shows no columns.
    /// </summary>
    private List<ItemColumn> columns = new();

    /// <summary>
    /// Track order must match the order BuildRenderTree emits cells: the data columns, then the
    /// optional records column, then the 36px delete column. For a notation column and a label
    /// column with counts this yields "grid-template-columns: 110px minmax(0, 1fr) 150px 36px;".
    /// </summary>
    private string GridTemplate =>
        "grid-template-columns: " + string.Join(" ", columns.Select(c => c.IsNotation ? "110px" : "minmax(0, 1fr)")) +
        (RecordCounts != null ? " 150px" : string.Empty) + " 36px;";

    /// <summary>The record counts' accent as an inline variable (for backgrounds
    /// the theme cannot express); empty renders the accent theme token.</summary>
    private string? AccentStyle => AccentColor != null ? $"--metaform-vl-bar: {AccentColor};" : null;

    /// <summary>
    /// RecordTotal takes precedence when given; otherwise the bars are relative to the sum of all
    /// counts, and with neither set the total is 0.
    /// </summary>
    private double BarTotal => RecordTotal ?? (RecordCounts != null ? RecordCounts.Values.Sum() : 0);

    /// <summary>
    /// Example: count 25 against a total of 200 gives 0.125, then 12.5, then "12.5%". Clamp caps
    /// counts above the total at "100%", and a total of 0 gives "0%". The invariant culture keeps
    /// the decimal point a "." so the CSS width parses under any UI culture.
    /// </summary>
    private string BarWidth(long count)
    {
        var total = BarTotal;
        var fraction = total > 0 ? Math.Clamp(count / total, 0d, 1d) : 0d;
        return (fraction * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Active profiles come first and the DataDoc profile is appended last, so when two profiles
    /// define the same property id the first one seen supplies the column and later ones are
    /// skipped.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Column set from every loaded vocabulary's ValueLabel properties.
        // notation renders as the value column.
        var found = new List<ItemColumn>();
        var seen = new HashSet<string>();
        var profiles = MetadataContext.DataDocProfile != null
            ? MetadataContext.ActiveProfiles.Append(MetadataContext.DataDocProfile)
            : MetadataContext.ActiveProfiles;
        foreach (var dcTap in profiles)
        {
            foreach (var property in dcTap.GetProperties("https://datadocumentation.org/ns/datadoc#ValueLabel"))
            {
                // Properties without an id are dropped, and seen.Add returns false for an id
                // already taken, which keeps each column unique.
                if (property.PropertyId == null || !seen.Add(property.PropertyId)) continue;
                // Any data type other than plain string or language string becomes Unsupported,
                // which renders a dash placeholder in both modes instead of an input.
                var kind = property.ValueDataType switch
                {
                    "xsd:string" => ColumnKind.Text,
                    "rdf:langString" => ColumnKind.LangText,
                    _ => ColumnKind.Unsupported,
                };
                // Header text is the English label if present, else the first label of any
                // language, else the property id when no label exists or it is blank.
                string? english = null;
                if (property.PropertyLabel != null)
                    if (!property.PropertyLabel.TryGetValue("en", out english))
                        english = property.PropertyLabel.Values.FirstOrDefault();
                found.Add(new ItemColumn(property.PropertyId,
                    string.IsNullOrWhiteSpace(english) ? property.PropertyId : english, kind));
            }
        }
        columns = found;
    }

    private sealed record ItemColumn(string Uri, string Label, ColumnKind Kind)
    {
        public bool IsNotation => Uri == NotationUri;
    }

    private enum ColumnKind { Text, LangText, Unsupported }

    /// <summary>
    /// Returns the value of the first PropertyString with the given URI, or an empty string when
    /// there is none or its value is null, so inputs never receive null.
    /// </summary>
    private static string GetString(InlineEntity item, string uri)
        => item.Properties.Select(p => p.Value).OfType<PropertyString>()
            .FirstOrDefault(v => v.Uri == uri)?.Value ?? string.Empty;

    /// <summary>
    /// Returns an empty string when the URI has no language-string collection, when its Values is
    /// null, or when it has no entry for the language.
    /// </summary>
    private string GetLang(InlineEntity item, string uri, string language)
    {
        var collection = item.Properties.Select(p => p.Value).OfType<PropertyLangStringCollection>()
            .FirstOrDefault(v => v.Uri == uri);
        return collection?.Values != null && collection.Values.TryGetValue(language, out var text)
            ? text : string.Empty;
    }

    /// <summary>
    /// On the first edit of a cell the property does not exist yet, so it is created with an empty
    /// Etag, marked user-editable and appended to the item. A null input is stored as an empty
    /// string, and Changed is raised only after the value is written.
    /// </summary>
    private async Task SetStringAsync(InlineEntity item, string uri, string? value)
    {
        var existing = item.Properties.Select(p => p.Value).OfType<PropertyString>()
            .FirstOrDefault(e => e.Uri == uri);
        if (existing == null)
        {
            existing = new PropertyString(uri);
            item.Properties.Add(new EntityProperty { Etag = string.Empty, UserEditable = true, Value = existing });
        }
        existing.Value = value ?? string.Empty;
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Only the entry for the given language is written; other languages in the same collection are
    /// left as they are.
    /// </summary>
    private async Task SetLangAsync(InlineEntity item, string uri, string language, string? value)
    {
        var existing = item.Properties.Select(p => p.Value).OfType<PropertyLangStringCollection>()
            .FirstOrDefault(e => e.Uri == uri);
        if (existing == null)
        {
            existing = new PropertyLangStringCollection(uri) { Values = new Dictionary<string, string>() };
            item.Properties.Add(new EntityProperty { Etag = string.Empty, UserEditable = true, Value = existing });
        }
        // Covers an existing collection whose Values is still null, which the creation branch
        // above does not reach.
        existing.Values ??= new Dictionary<string, string>();
        existing.Values[language] = value ?? string.Empty;
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// When Values is null nothing is removed, but Changed is still raised.
    /// </summary>
    private async Task RemoveAsync(InlineEntity item)
    {
        Property.Values?.Remove(item);
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Picks a notation one above the highest integer notation already present. Example: notations
    /// "1", "2", "5" and "x" give highest 5 and add "6"; non-numeric and negative notations are
    /// ignored because highest starts at 0, so an empty list gets "1". The while loop then skips
    /// any value whose exact string is already taken.
    /// </summary>
    private async Task AddAsync()
    {
        // The next free explicit integer notation.
        Property.Values ??= new List<InlineEntity>();
        var notations = Property.Values.Select(ValueLabelEditHelpers.GetNotation).Where(n => n != null).Select(n => n!).ToHashSet();
        long highest = 0;
        foreach (var existing in notations)
            if (long.TryParse(existing, out var number) && number > highest) highest = number;
        var next = highest + 1;
        while (notations.Contains(next.ToString())) next++;
        Property.Values.Add(ValueLabelEditHelpers.CreateValueLabel(
            next.ToString(), ValueLabelEditHelpers.GetNotationType(Entity)));
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed per source position as the diff requires. SetKey on columns, on
    /// rows by item.Id and on language rows lets Blazor match elements across renders, so inputs
    /// stay tied to their own entity when rows are added or removed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-vl");
        builder.AddAttribute(2, "style", AccentStyle);

        // Header row
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "metaform-vl-head");
        builder.AddAttribute(5, "style", GridTemplate);
        foreach (var column in columns)
        {
            builder.OpenElement(6, "span");
            builder.SetKey(column.Uri);
            builder.AddContent(7, column.Label);
            builder.CloseElement();
        }
        // The records header appears only when counts are supplied, mirroring the optional 150px
        // track; the empty span after it fills the delete-button column.
        if (RecordCounts != null)
            builder.AddMarkupContent(8, "<span class=\"metaform-vl-records-head\">Records</span>");
        builder.AddMarkupContent(9, "<span></span>");
        builder.CloseElement();

        // A null Values renders only the header row.
        foreach (var item in Property.Values ?? new List<InlineEntity>())
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "metaform-vl-row");
            builder.AddAttribute(12, "style", GridTemplate);
            builder.SetKey(item.Id);

            foreach (var column in columns)
            {
                // Read-only mode shows the same columns as plain text, so the grid template and
                // column alignment are the same as in edit mode.
                if (ReadOnly)
                {
                    if (column.Kind == ColumnKind.Text)
                    {
                        builder.OpenElement(13, "span");
                        builder.AddAttribute(14, "class", column.IsNotation ? "metaform-vl-text metaform-vl-notation" : "metaform-vl-text");
                        builder.AddContent(15, GetString(item, column.Uri));
                        builder.CloseElement();
                    }
                    else if (column.Kind == ColumnKind.LangText)
                    {
                        builder.OpenElement(16, "div");
                        builder.AddAttribute(17, "class", "metaform-vl-labels");
                        foreach (var language in Languages)
                        {
                            builder.OpenElement(18, "div");
                            builder.AddAttribute(19, "class", "metaform-vl-langtag-row");
                            builder.SetKey(language);
                            builder.OpenElement(20, "span");
                            builder.AddAttribute(21, "class", "metaform-vl-text");
                            builder.AddContent(22, GetLang(item, column.Uri, language));
                            builder.CloseElement();
                            if (Languages.Count > 1)
                            {
                                builder.OpenElement(23, "span");
                                builder.AddAttribute(24, "class", "metaform-langtag");
                                builder.AddContent(25, "(");
                                builder.AddContent(26, language);
                                builder.AddContent(27, ")");
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(28, "<span class=\"metaform-readonly-empty\">–</span>");
                    }
                }
                else if (column.Kind == ColumnKind.Text)
                {
                    builder.OpenElement(29, "input");
                    builder.AddAttribute(30, "type", "text");
                    builder.AddAttribute(31, "class", column.IsNotation ? "metaform-vl-input metaform-vl-notation" : "metaform-vl-input");
                    builder.AddAttribute(32, "aria-label", column.Label);
                    builder.AddAttribute(33, "value", GetString(item, column.Uri));
                    // onchange fires when the edit is committed rather than on each keystroke. The
                    // lambda captures this row's item and column, so each input writes only to its
                    // own entity and property.
                    builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        args => SetStringAsync(item, column.Uri, args.Value?.ToString())));
                    builder.CloseElement();
                }
                else if (column.Kind == ColumnKind.LangText)
                {
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "metaform-vl-labels");
                    foreach (var language in Languages)
                    {
                        builder.OpenElement(37, "div");
                        builder.AddAttribute(38, "class", "metaform-vl-langtag-row");
                        builder.SetKey(language);
                        builder.OpenElement(39, "input");
                        builder.AddAttribute(40, "type", "text");
                        builder.AddAttribute(41, "class", "metaform-vl-input");
                        // The language is added to the accessible name so screen readers can tell
                        // the per-language inputs of one column apart.
                        builder.AddAttribute(42, "aria-label", column.Label + " (" + language + ")");
                        builder.AddAttribute(43, "value", GetLang(item, column.Uri, language));
                        builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            args => SetLangAsync(item, column.Uri, language, args.Value?.ToString())));
                        builder.CloseElement();
                        if (Languages.Count > 1)
                        {
                            builder.OpenElement(45, "span");
                            builder.AddAttribute(46, "class", "metaform-langtag");
                            builder.AddContent(47, "(");
                            builder.AddContent(48, language);
                            builder.AddContent(49, ")");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(50, "<span class=\"metaform-readonly-empty\">–</span>");
                }
            }

            if (RecordCounts != null)
            {
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "metaform-vl-records");
                // A row without a notation is looked up under an empty-string key. When no count
                // matches, the records cell is still emitted empty so the row keeps all its grid
                // tracks.
                if (RecordCounts.TryGetValue(ValueLabelEditHelpers.GetNotation(item) ?? string.Empty, out var count))
                {
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "metaform-vl-bar");
                    builder.OpenElement(55, "span");
                    // The outer span is the bar track, and this inner span's width is the row's
                    // share of BarTotal.
                    builder.AddAttribute(56, "style", "width: " + BarWidth(count) + ";");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\r\n                        ");
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "metaform-vl-count");
                    builder.AddContent(60, StatFormatting.Count(count));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // An empty span fills the delete track in read-only mode so rows keep the same number
            // of cells as the header.
            if (ReadOnly)
            {
                builder.AddMarkupContent(61, "<span></span>");
            }
            else
            {
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "metaform-vl-delete");
                builder.AddAttribute(65, "title", "Remove this value label");
                // The notation is included so each delete button has a distinct accessible name; a
                // row without a notation ends the label with "value ".
                builder.AddAttribute(66, "aria-label", "Remove the label for value " + ValueLabelEditHelpers.GetNotation(item));
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
                // Custom color set to currentColor makes the icon follow the button's text color,
                // not a theme color.
                builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Delete>>(68);
                builder.AddComponentParameter(69, "Value", new Icons.Regular.Size16.Delete());
                builder.AddComponentParameter(70, "Color", (Color?)Color.Custom);
                builder.AddComponentParameter(71, "CustomColor", "currentColor");
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The add button is emitted after the grid container is closed, so it sits below the rows
        // and outside the grid layout.
        if (!ReadOnly)
        {
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "class", "metaform-ref-add");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
            builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Add>>(76);
            builder.AddComponentParameter(77, "Value", new Icons.Regular.Size16.Add());
            builder.AddComponentParameter(78, "Color", (Color?)Color.Custom);
            builder.AddComponentParameter(79, "CustomColor", "currentColor");
            builder.CloseComponent();
            builder.AddMarkupContent(80, "\r\n        ");
            builder.AddContent(81, AddLabel);
            builder.CloseElement();
        }
    }
}
