/*
 * Builds a Blazor pane of publication-detail fields for an export by writing the render tree by
 * hand. `Options` picks the options object out of `Content`, and `Plan` (from
 * `ExportDisplay.PublicationFields`) decides which fields appear. Each field writes its value
 * straight into that options object and then raises `Changed`, so the parent learns of every edit.
 * When `Content` is an HTML or PDF dictionary whose document options are `PdfExportOptions`,
 * style, paper-size and citation controls follow. Metadata exports with a `Preview` also get an
 * issue checklist. The helper methods open a region per field, so the numbers inside each helper
 * start at 0 without clashing with the caller's.
 */
using System.Globalization;
using ZentaNex.Blazor.Interaction;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// What the chosen metadata and document formats still need before their
/// publication details are complete, and the fields that say it.
///
/// Anything already known from the dataset's citation stays out of the
/// dialog and is cited back here, so it is not asked for twice.
/// </summary>
public class MetadataDetailsPane : ComponentBase
{
    /// <summary>
    /// Required. It decides the pane title, which options object the fields edit, and whether the
    /// issue checklist can appear.
    /// </summary>
    [Parameter]
    public required ExportContent Content { get; set; }

    /// <summary>
    /// The consequences of the chosen options, listed under the fields when a
    /// metadata format is chosen, so the author sees the cost of a choice as
    /// they make it.
    /// </summary>
    [Parameter]
    public ExportPreview? Preview { get; set; }

    /// <summary>
    /// Passed to every input, select and the checklist. Disabled fields still render and show their
    /// current values.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Notified when a field changes.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    /// <summary>
    /// Forwarded unchanged to the issue checklist. The string it carries is whatever the checklist
    /// supplies.
    /// </summary>
    [Parameter]
    public EventCallback<string> FillInRequested { get; set; }

    /// <summary>
    /// Runs after every write to the options, so the parent sees each change as soon as the field
    /// updates it.
    /// </summary>
    Task NotifyChanged() => Changed.InvokeAsync();

    /// <summary>Where the citation is printed, named so the option explains itself.</summary>
    string CitationPlace =>
        Content is DictionaryExportContent { Format: DataDictionaryFormat.Html }
            ? "in the footer of every page"
            : "at the end of the page";

    /// <summary>
    /// The checkbox's checked state is read back from `document.Citation`, so this method is the
    /// one place that state is set. Including stores the citation's `Line` text, and excluding
    /// stores null.
    /// </summary>
    async Task SetCitationAsync(PdfExportOptions document, OutputCitation citation, bool include)
    {
        // Turning the option off removes the printed line. The dataset is not changed.
        document.Citation = include ? citation.Line : null;

        await NotifyChanged();
    }

    /// <summary>
    /// A metadata export yields its `Options`, and a dictionary export yields its `Document`. Any
    /// other content gives null, and `Plan` then turns every field off.
    /// </summary>
    MetadataExportOptions? Options =>
        Content switch
        {
            MetadataExportContent metadata => metadata.Options,
            DictionaryExportContent dictionary => dictionary.Document,
            _ => null
        };

    /// <summary>
    /// Null unless the options are standard metadata options. The `Standard!` uses below are
    /// reached only under a `Plan` flag, so they depend on `PublicationFields` setting those flags
    /// only for options of this type.
    /// </summary>
    StandardMetadataExportOptions? Standard =>
        Options as StandardMetadataExportOptions;

    /// <summary>
    /// Non-null only for `PdfExportOptions`, which is one of the two conditions for the style,
    /// paper and citation block.
    /// </summary>
    PdfExportOptions? Document => Options as PdfExportOptions;

    /// <summary>
    /// Under the HealthDCAT-AP profile, the help text tells the author that an empty title is the
    /// expected choice.
    /// </summary>
    string CatalogTitleHelp =>
        Options is DcatExportOptions { Profile: DcatProfile.HealthDcatAp }
            ? "Leave empty to describe the dataset alone, as a health data catalogue expects."
            : "The catalog or repository the dataset is published in.";

    /// <summary>
    /// Which fields the chosen format asks for, worked out before any markup,
    /// so the pane's fields and its empty message are decided in one place.
    /// </summary>
    PublicationFieldPlan Plan =>
        Options is null
            ? new PublicationFieldPlan(false, false, false, false, false, false,
                  false, false, false, false, false, false)
            : ExportDisplay.PublicationFields(Options);

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor's diff can match frames across renders even
    /// when a block is skipped. `Plan` is a computed property, so each `Plan.X` read below calls
    /// `PublicationFields` again against the current options.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div holds the title and the scroll area; the issue checklist sits inside the
        // scroll area.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-pane exp-details-pane");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dlg-pane-title");
        // A dictionary export is titled "Document", and every other kind "Publication details".
        builder.AddContent(4, Content is DictionaryExportContent ? "Document" : "Publication details");
        builder.CloseElement();
        // A single space between sibling elements, matching the whitespace Razor markup would
        // emit.
        builder.AddMarkupContent(5, " ");

        // The scroll area wraps the field group and, after it, the checklist. The inner `dlg-opt`
        // div holds only the fields and the empty message.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dlg-pane-scroll");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dlg-opt");

        // Each text field gets the current value and a setter lambda. Typing writes into
        // `Standard` and notifies on every keystroke.
        if (Plan.DatasetUrl)
        {
            AddTextField(builder, 10, "Dataset web page (URL)", "url", "https://",
                Standard!.DatasetUrl, value => Standard!.DatasetUrl = value);
        }

        if (Plan.DownloadUrl)
        {
            AddTextField(builder, 11, "Download URL", "url", "https://",
                Standard!.DownloadUrl, value => Standard!.DownloadUrl = value);
        }

        if (Plan.Doi)
        {
            // The help text says a bare DOI or a doi.org URL is accepted, and that this value is
            // used only when the document carries none.
            AddTextField(builder, 12, "DOI", "text", "10.1234/example",
                Standard!.Doi, value => Standard!.Doi = value,
                "Bare, or as a doi.org URL. Used when the document carries none.");
        }

        if (Plan.Catalog)
        {
            // The help text depends on the DCAT profile, through `CatalogTitleHelp`.
            AddTextField(builder, 13, "Catalog title", "text", null,
                Standard!.CatalogTitle, value => Standard!.CatalogTitle = value,
                CatalogTitleHelp);
            builder.AddMarkupContent(14, " ");
            AddTextField(builder, 15, "Catalog URL", "url", "https://",
                Standard!.CatalogUrl, value => Standard!.CatalogUrl = value);
        }

        // This block needs both the plan flag and the concrete DCAT options type. The pattern
        // variable `dcat` is captured by every setter lambda in the block.
        if (Plan.DcatCatalog && Options is DcatExportOptions dcat)
        {
            AddTextField(builder, 16, "Catalog publisher", "text", null,
                dcat.CatalogPublisher, value => dcat.CatalogPublisher = value,
                "Defaults to the dataset publisher.");

            // Nested inside the catalog block, so the DCAT-AP fields appear only when
            // `DcatCatalog` is set as well.
            if (Plan.DcatAp)
            {
                // A choice field stores the selected key, or the "Not stated" option's value, in
                // `PublisherType`.
                AddChoiceField(builder, 17, "Catalog publisher type",
                    dcat.PublisherType, value => dcat.PublisherType = value,
                    DcatPublisherType.Choices,
                    "An ADMS publisher type, recommended by DCAT-AP.");
                builder.AddMarkupContent(18, " ");
                AddTextField(builder, 19, "Catalog home page", "url", "https://",
                    dcat.CatalogHomepage, value => dcat.CatalogHomepage = value);
                builder.AddMarkupContent(20, " ");
                AddTextField(builder, 21, "Catalog licence (URL)", "url", "https://",
                    dcat.CatalogLicense, value => dcat.CatalogLicense = value,
                    "The licence of the catalogue's metadata, not of the data.");
                builder.AddMarkupContent(22, " ");
                AddTextField(builder, 23, "Catalog description", "text", null,
                    dcat.CatalogDescription, value => dcat.CatalogDescription = value);
            }

            // Also nested, so availability needs both `DcatCatalog` and the DCAT options type.
            if (Plan.Availability)
            {
                AddChoiceField(builder, 24, "Distribution availability",
                    dcat.DistributionAvailability, value => dcat.DistributionAvailability = value,
                    DcatAvailability.Choices,
                    "How long the download is planned to stay available.");
            }

            // The inventoried date is built inline rather than through `AddTextField`, because it
            // binds a `DateOnly?`, not a string.
            if (Plan.DcatUs)
            {
                builder.OpenElement(25, "label");
                builder.AddAttribute(26, "class", "dlg-opt-field");
                AddFieldLabel(builder, 27, "Inventoried date");
                builder.OpenElement(28, "input");
                builder.AddAttribute(29, "type", "date");
                builder.AddAttribute(30, "disabled", Disabled);
                // Formatted as "yyyy-MM-dd" with the invariant culture, the form an HTML date
                // input exchanges. The binder parses the same pattern on change.
                builder.AddAttribute(31, "value",
                    BindConverter.FormatValue(dcat.InventoriedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this,
                    (DateOnly? value) =>
                    {
                        dcat.InventoriedDate = value;
                        return NotifyChanged();
                    },
                    dcat.InventoriedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                // Tells the renderer that the browser changes `value` itself, so its record of the
                // attribute is updated when the event fires and the next diff does not fight the
                // user's edit.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                AddHelp(builder, 33, "When the dataset was added to the agency's inventory.");
                builder.CloseElement();
                builder.AddMarkupContent(34, " ");
                AddTextField(builder, 35, "Data dictionary URL", "url", "https://",
                    dcat.DataDictionaryUrl, value => dcat.DataDictionaryUrl = value,
                    "A published data dictionary describing the distribution.");
            }
        }

        // Only Frictionless options have a data path; the flag alone is not enough.
        if (Plan.DataPath && Options is FrictionlessExportOptions frictionless)
        {
            AddTextField(builder, 36, "Data file path within the package", "text", null,
                frictionless.DataPath, value => frictionless.DataPath = value);
        }

        // Only DDI options have an agency identifier.
        if (Plan.AgencyId && Options is DdiExportOptions ddi)
        {
            AddTextField(builder, 37, "DDI agency identifier", "text", "int.example",
                ddi.AgencyId, value => ddi.AgencyId = value);
        }

        // The checkbox binds a bool through `onchange` and `checked`, rather than the string
        // binder the text fields use.
        if (Plan.IncludeVariables)
        {
            builder.OpenElement(38, "label");
            builder.AddAttribute(39, "class", "dlg-opt-check");
            builder.OpenElement(40, "input");
            builder.AddAttribute(41, "type", "checkbox");
            builder.AddAttribute(42, "disabled", Disabled);
            builder.AddAttribute(43, "checked", BindConverter.FormatValue(Standard!.IncludeVariables));
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this,
                (bool value) =>
                {
                    Standard!.IncludeVariables = value;
                    return NotifyChanged();
                },
                Standard!.IncludeVariables));
            // The attribute the browser updates here is `checked`, not `value`.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(45, " ");
            builder.OpenElement(46, "span");
            builder.AddContent(47, "Describe each variable");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Read once into a local, so the lambdas below capture one options reference instead of
        // re-evaluating `Document` later.
        var document = Document;
        // Only HTML or PDF dictionary formats get these controls, and only when the document
        // options are `PdfExportOptions`.
        if (document is not null
            && Content is DictionaryExportContent { Format: DataDictionaryFormat.Html or DataDictionaryFormat.Pdf } dictionary)
        {
            builder.OpenElement(48, "label");
            builder.AddAttribute(49, "class", "dlg-opt-field");
            AddFieldLabel(builder, 50, "Style");
            builder.OpenElement(51, "select");
            builder.AddAttribute(52, "disabled", Disabled);
            // The select binds the `DocumentStyle` enum. Its two options are listed by hand, so a
            // new enum member would not appear here.
            builder.AddAttribute(53, "value", BindConverter.FormatValue(document.Style));
            builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this,
                (DocumentStyle value) =>
                {
                    document.Style = value;
                    return NotifyChanged();
                },
                document.Style));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(55, "option");
            // Cast to object so the enum value itself is passed as the attribute value.
            builder.AddAttribute(56, "value", (object)DocumentStyle.Monograph);
            builder.AddContent(57, "Monograph");
            builder.CloseElement();
            builder.AddMarkupContent(58, " ");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", (object)DocumentStyle.Registry);
            builder.AddContent(61, "Registry");
            builder.CloseElement();
            builder.CloseElement();
            AddHelp(builder, 62,
                "Monograph is an academic serif on warm paper; Registry a modern sans with tabular grids.");
            builder.CloseElement();
            builder.AddMarkupContent(63, " ");

            builder.OpenElement(64, "label");
            builder.AddAttribute(65, "class", "dlg-opt-field");
            AddFieldLabel(builder, 66, "Paper size");
            builder.OpenElement(67, "select");
            builder.AddAttribute(68, "disabled", Disabled);
            builder.AddAttribute(69, "value", BindConverter.FormatValue(document.PaperSize));
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this,
                (PaperSize value) =>
                {
                    document.PaperSize = value;
                    return NotifyChanged();
                },
                document.PaperSize));
            builder.SetUpdatesAttributeName("value");
            // The paper-size options come from every `PaperSize` member in declaration order. Each
            // option's text is the member name.
            foreach (var size in Enum.GetValues<PaperSize>())
            {
                builder.OpenElement(71, "option");
                builder.AddAttribute(72, "value", (object)size);
                builder.AddContent(73, size);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // An optional citation becomes a checkbox. A fixed citation becomes a read-only note.
            // With no citation, nothing is shown.
            if (dictionary.Citation is { Optional: true } optional)
            {
                builder.OpenElement(74, "label");
                builder.AddAttribute(75, "class", "dlg-opt-check");
                builder.OpenElement(76, "input");
                builder.AddAttribute(77, "type", "checkbox");
                builder.AddAttribute(78, "disabled", Disabled);
                // `checked` is computed from `document.Citation` rather than bound. A checkbox
                // change event carries a bool, so `args.Value is true` is the new state.
                builder.AddAttribute(79, "checked", document.Citation != null);
                builder.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    args => SetCitationAsync(document, optional, args.Value is true)));
                builder.CloseElement();
                builder.AddMarkupContent(81, " ");
                builder.OpenElement(82, "span");
                builder.AddContent(83, $"Include \"{optional.Text}\"");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(84, " ");
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "dlg-opt-help");
                // `CitationPlace` says "in the footer of every page" for HTML dictionaries and "at
                // the end of the page" otherwise.
                builder.AddContent(87, $"Printed {CitationPlace}.");
                builder.CloseElement();
            }
            else if (dictionary.Citation is { } citation)
            {
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "dlg-opt-help");
                // A citation that cannot be turned off is only reported, quoting the exact line
                // that will be printed.
                builder.AddContent(90, $"This edition prints \"{citation.Line}\" {CitationPlace}.");
                builder.CloseElement();
            }
        }

        // When the plan asks for nothing, a muted message explains that the format has no details
        // to fill in.
        if (!Plan.Any)
        {
            builder.AddMarkupContent(91,
                "<div class=\"dlg-csv-muted\">This format has no publication details to fill in.</div>");
        }

        // Closes the `dlg-opt` field group. The checklist goes after it, still inside the scroll
        // area.
        builder.CloseElement();

        // The checklist appears only for metadata exports that have a preview, listing its issues
        // under the fields.
        if (Preview is { } preview && Content is MetadataExportContent)
        {
            builder.OpenComponent<ExportIssueChecklist>(92);
            builder.AddComponentParameter(93, "Issues", preview.Issues);
            builder.AddComponentParameter(94, "FormatLabel", Content.FormatLabel);
            builder.AddComponentParameter(95, "Disabled", Disabled);
            // The parent's fill-in callback is passed through to the checklist as an
            // `EventCallback<string>`.
            builder.AddComponentParameter(96, "FillInRequested",
                EventCallback.Factory.Create<string>(this, FillInRequested));
            builder.CloseComponent();
        }

        // Closes the scroll area, then the outer pane div.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>A labelled text input that reports every keystroke.</summary>
    void AddTextField(RenderTreeBuilder builder, int sequence, string label, string type,
        string? placeholder, string? value, Action<string?> set, string? help = null)
    {
        // The region gives the field its own sequence space, so numbers 0–9 repeat for every
        // field. The caller's `sequence` keeps fields apart.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "dlg-opt-field");
        AddFieldLabel(builder, 2, label);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", type);
        // With no placeholder, frame 5 is simply absent; regions tolerate gaps in sequence
        // numbers.
        if (placeholder is not null)
        {
            builder.AddAttribute(5, "placeholder", placeholder);
        }
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        // Bound to `oninput`, so the value is written on each keystroke, not only when the field
        // loses focus.
        builder.AddAttribute(8, "oninput", Bind(value, set));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        AddHelp(builder, 9, help);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A labelled list of choices, led by one that states nothing.</summary>
    void AddChoiceField(RenderTreeBuilder builder, int sequence, string label, string? value,
        Action<string?> set, IEnumerable<KeyValuePair<string, string>> choices, string help)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "dlg-opt-field");
        AddFieldLabel(builder, 2, label);
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "disabled", Disabled);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", Bind(value, set));
        builder.SetUpdatesAttributeName("value");
        // A leading option with an empty value lets the author leave the choice unset.
        builder.OpenElement(7, "option");
        builder.AddAttribute(8, "value");
        builder.AddContent(9, "Not stated");
        builder.CloseElement();
        // Choices keep the caller's order. The key is the stored value, and the value is the text
        // shown.
        foreach (var choice in choices)
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", choice.Key);
            builder.AddContent(12, choice.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        // `help` is required here, so choice fields always show their explanation.
        AddHelp(builder, 13, help);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared string binder for text and choice fields. It runs the setter, then `NotifyChanged`.
    /// The current value is also passed to `CreateBinder`.
    /// </summary>
    EventCallback<ChangeEventArgs> Bind(string? value, Action<string?> set) =>
        EventCallback.Factory.CreateBinder(this,
            (string? changed) =>
            {
                set(changed);
                return NotifyChanged();
            },
            value);

    static void AddFieldLabel(RenderTreeBuilder builder, int sequence, string label)
    {
        // A region again, so the label's inner numbers do not collide with the enclosing field's
        // numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "dlg-opt-label");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");
        builder.CloseRegion();
    }

    static void AddHelp(RenderTreeBuilder builder, int sequence, string? help)
    {
        // Null help adds nothing, not even the region, so the caller's help sequence number is
        // simply unused.
        if (help is null)
        {
            return;
        }

        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, " ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "dlg-opt-help");
        builder.AddContent(3, help);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
