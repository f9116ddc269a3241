/*
 * Renders a Blazor options editor for an export settings object by building the render tree in
 * code rather than markup. Each bound control writes straight into the caller's Settings instance
 * and then raises Changed. Which sections appear depends on the Show flags and on Settings.Target,
 * so picking another format re-renders a different set of sections. Small helpers open elements
 * and regions, and some of them leave a section or field open for BuildRenderTree to close, so
 * opens and closes must stay paired. An option that differs from its computed default gets a
 * Changed chip, and its Use default button resets the option through ExportReadiness.
 */
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// Every frame uses a literal sequence number, so the diff matches frames across renders. Helpers
/// wrap their content in regions, which lets their inner numbers restart at zero without clashing
/// with the caller's numbers.
/// </summary>
public class DatasetExportOptionsEditor : ComponentBase
{
    /// <summary>
    /// The settings being edited. The caller owns the instance.
    /// </summary>
    [Parameter] public required DatasetExportSettings Settings { get; set; }

    /// <summary>
    /// Fired whenever <see cref="Settings"/> is changed.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Show the output section with the target format and the overwrite switch.
    /// </summary>
    [Parameter] public bool ShowTarget { get; set; } = true;

    /// <summary>
    /// Show the label-language chooser.
    /// </summary>
    [Parameter] public bool ShowLanguage { get; set; } = true;

    /// <summary>
    /// Show the per-column overrides for the native formats beneath the rest of the options.
    /// </summary>
    [Parameter] public bool ShowColumnOverrides { get; set; } = true;

    /// <summary>
    /// Indexed column names for the per-column overrides.
    /// </summary>
    [Parameter] public IReadOnlyList<(int Index, string Name)> Columns { get; set; } = [];

    /// <summary>
    /// The CSV on the Web switch offered with delimited text, <see langword="null"/> to leave it out.
    /// </summary>
    [Parameter] public CsvwExportContent? Csvw { get; set; }

    /// <summary>
    /// Shows a Changed chip and a Use default button for the named option while it differs from
    /// the value the export computes when nothing is chosen.
    /// </summary>
    private RenderFragment<string> Marker => property => builder =>
    {
        // Checked on every render, so the chip appears or disappears as soon as the value moves
        // away from or back to its default. While the option is at its default the fragment writes
        // nothing.
        if (!ExportReadiness.IsDefault(Settings, property))
        {
            // Sequence 0 does not clash with the caller, because a fragment added through
            // AddContent renders inside its own region.
            AddChangedChip(builder, 0, () => UseDefaultAsync(property));
        }
    };

    private bool IsSas => Settings.Target == DatasetExportTarget.Sas7bdat;

    private bool IsXport =>
        Settings.Target is DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8;

    /// <summary>
    /// Everything except Csv, Excel and Feather counts as native. For example Sav, Stata118 and
    /// Xport5 give true and Csv gives false. This gates the missing-data section and the per-column
    /// overrides.
    /// </summary>
    private bool IsNative =>
        Settings.Target is not DatasetExportTarget.Csv
            and not DatasetExportTarget.Excel
            and not DatasetExportTarget.Feather;

    /// <summary>
    /// Shared by every binding, the language picker and the child override components, so any edit
    /// reaches the caller through one callback.
    /// </summary>
    private Task NotifyChanged() => Changed.InvokeAsync();

    private string EncodingChoice
    {
        // A null name maps to the empty string, so the "Format default" option, whose value is
        // empty, renders selected.
        get => Settings.EncodingName ?? string.Empty;
        // An empty or whitespace value from the select maps back to null. For example choosing
        // "Format default" sends "" and clears EncodingName.
        set => Settings.EncodingName = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private string StrictChoice
    {
        // Maps the flag onto the two option values of the transport select.
        get => Settings.StrictMetadata ? "stop" : "shorten";
        // Any value other than "stop" clears the flag, so "shorten" or an unexpected value gives
        // false.
        set => Settings.StrictMetadata = value == "stop";
    }

    private string DelimiterChoice
    {
        // Bound to a select with one option per common separator, so the option whose value matches
        // the character renders selected; a delimiter outside that set is added as its own option.
        get => Settings.CsvDelimiter.ToString();
        // A value that is not exactly one character leaves the delimiter unchanged. "\t" is one
        // character, so Tab is stored.
        set { if (value.Length == 1) Settings.CsvDelimiter = value[0]; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-opt");

        // Sections are emitted in a fixed order, and each block uses its own numbering range, so
        // toggling one block does not disturb the sequence numbers of the others.
        if (ShowTarget)
        {
            OpenSection(builder, 10, "Output");
            OpenField(builder, 20);
            AddLabel(builder, 22, "Format");
            builder.OpenElement(23, "select");
            // Binding the target means a new choice re-renders this method with different sections
            // below.
            AddBinding(builder, 24, "value", Settings.Target, value => Settings.Target = value);
            // One optgroup is rendered per group, and every option in the loop reuses sequence 28.
            foreach (var (group, formats) in ExportFormatNames.Groups)
            {
                builder.OpenElement(26, "optgroup");
                builder.AddAttribute(27, "label", group);
                foreach (var (target, name) in formats)
                {
                    AddOption(builder, 28, target, name);
                }
                builder.CloseElement();
            }
            // Closes the select and then the field label opened by OpenField. The section stays
            // open for the overwrite check.
            builder.CloseElement();
            builder.CloseElement();
            AddCheck(builder, 31, "Replace an existing file", Settings.Overwrite, value => Settings.Overwrite = value);
            builder.CloseElement();
        }

        if (ShowLanguage)
        {
            OpenSection(builder, 40, "Labels");
            builder.OpenComponent<LanguagePickerControl>(45);
            builder.AddComponentParameter(46, "Label", "Labels in");
            builder.AddComponentParameter(47, "SelectedLanguage", Settings.Language);
            // The picker reports the chosen language as a string, which is stored before Changed
            // is raised.
            builder.AddComponentParameter(48, "SelectedLanguageChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                Settings.Language = value;
                return NotifyChanged();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // One Dataset section covers SAS, transport and Sav. The inner checks decide which fields
        // it holds.
        if (IsSas || IsXport || Settings.Target == DatasetExportTarget.Sav)
        {
            OpenSection(builder, 50, "Dataset");
            if (IsSas || IsXport)
            {
                OpenField(builder, 55);
                AddLabel(builder, 57, "Dataset name");
                builder.OpenElement(58, "input");
                builder.AddAttribute(59, "type", "text");
                builder.AddAttribute(60, "maxlength", "32");
                // AddBinding uses 61 and 62, which is why the help text starts at 63.
                AddBinding(builder, 61, "value", Settings.DatasetName, value => Settings.DatasetName = value);
                builder.CloseElement();
                AddHelp(builder, 63, "The member name inside the file. Up to 32 characters, or 8 for transport V5.");
                builder.CloseElement();
            }
            if (IsSas)
            {
                OpenField(builder, 70);
                AddLabelRow(builder, 72, "Compression", "Compression");
                // For SAS the Default value is captioned "None", while for Sav the same Default
                // value is captioned "Bytecode" and None is a separate choice. The same enum value
                // therefore reads differently per target.
                AddCompressionSelect(builder, 73,
                    (DatasetExportCompression.Default, "None"),
                    (DatasetExportCompression.Rle, "RLE"),
                    (DatasetExportCompression.Rdc, "RDC"));
                AddHelp(builder, 74, "RLE suits repeated values. RDC suits mixed data. Both read more slowly.");
                builder.CloseElement();
                // Passing the property name adds the Changed marker beside the checkbox.
                AddCheck(builder, 75, "Write value labels to a companion catalog", Settings.IncludeSasCatalog,
                    value => Settings.IncludeSasCatalog = value, "IncludeSasCatalog");
                AddHelp(builder, 76, "Writes a .sas7bcat beside the dataset. Without it the value labels are left out.");
            }
            if (Settings.Target == DatasetExportTarget.Sav)
            {
                OpenField(builder, 80);
                AddLabelRow(builder, 82, "Compression", "Compression");
                AddCompressionSelect(builder, 83,
                    (DatasetExportCompression.Default, "Bytecode"),
                    (DatasetExportCompression.None, "None"));
                AddHelp(builder, 84, "Bytecode is what SPSS writes. None is larger but every tool reads it.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Feather gets its own Dataset section with no length cap on the name, and its Default
        // compression is captioned "LZ4 Frame".
        if (Settings.Target == DatasetExportTarget.Feather)
        {
            OpenSection(builder, 90, "Dataset");
            OpenField(builder, 93);
            AddLabel(builder, 95, "Dataset name");
            builder.OpenElement(96, "input");
            builder.AddAttribute(97, "type", "text");
            AddBinding(builder, 98, "value", Settings.DatasetName, value => Settings.DatasetName = value);
            builder.CloseElement();
            builder.CloseElement();
            OpenField(builder, 100);
            AddLabelRow(builder, 102, "Compression", "Compression");
            AddCompressionSelect(builder, 103,
                (DatasetExportCompression.Default, "LZ4 Frame"),
                (DatasetExportCompression.Zstandard, "Zstandard"),
                (DatasetExportCompression.None, "Uncompressed"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The Text section appears for every target except Stata118, Stata119, Excel and Feather.
        // For example Csv, Sas7bdat and Sav all show it.
        if (Settings.Target is not (DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119
            or DatasetExportTarget.Excel or DatasetExportTarget.Feather))
        {
            OpenSection(builder, 110, "Text");
            OpenField(builder, 113);
            AddLabelRow(builder, 115, "Text encoding", "EncodingName");
            builder.OpenElement(116, "select");
            AddBinding(builder, 117, "value", EncodingChoice, value => EncodingChoice = value);
            // The empty value pairs with EncodingChoice returning "" when no encoding is set.
            AddOption(builder, 119, string.Empty, "Format default");
            builder.OpenElement(120, "optgroup");
            builder.AddAttribute(121, "label", "Common");
            foreach (var choice in EncodingChoices.Common)
            {
                AddOption(builder, 122, choice.Value, choice.Text);
            }
            builder.CloseElement();
            builder.OpenElement(123, "optgroup");
            builder.AddAttribute(124, "label", "Other encodings");
            foreach (var choice in EncodingChoices.OthersWithCurrent(Settings.EncodingName))
            {
                AddOption(builder, 125, choice.Value, choice.Text);
            }
            builder.CloseElement();
            builder.CloseElement();
            // The help wording depends only on IsXport: transport targets name ISO-8859-1 and all
            // other shown targets name UTF-8.
            AddHelp(builder, 126,
                (IsXport ? "The default is ISO-8859-1." : "The default is UTF-8.") + " The labels' language is chosen separately.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Both branches below write StrictMetadata. Transport targets get a two-choice select, and
        // other native targets get a checkbox.
        if (IsNative)
        {
            OpenSection(builder, 130, "When something does not fit");
            if (IsXport)
            {
                OpenField(builder, 133);
                AddLabelRow(builder, 135, "Text that is too long", "StrictMetadata");
                builder.OpenElement(136, "select");
                AddBinding(builder, 137, "value", StrictChoice, value => StrictChoice = value);
                AddOption(builder, 139, "shorten", "Shorten to fit");
                AddOption(builder, 140, "stop", "Stop the export");
                builder.CloseElement();
                AddHelp(builder, 141, "Transport files keep names to 8 or 32 characters and labels to 40 or 256.");
                builder.CloseElement();
            }
            else
            {
                AddCheck(builder, 142, "Stop the export when source metadata cannot be mapped", Settings.StrictMetadata,
                    value => Settings.StrictMetadata = value, "StrictMetadata");
                AddHelp(builder, 143, "Otherwise the unmapped metadata is left out and listed as a change.");
            }
            AddCheck(builder, 144, "Keep missing reasons the format cannot store in companion columns",
                Settings.KeepUnrepresentableMissingColumns,
                value => Settings.KeepUnrepresentableMissingColumns = value, "KeepUnrepresentableMissingColumns");
            AddHelp(builder, 145, "Otherwise the export stops when a reason has no native code.");
            // The caption names the format family of the current target, so the wording changes
            // with the chosen format.
            AddCheck(builder, 146, "Reuse missing codes only when the source was " + ExportFormatNames.Family(Settings.Target),
                Settings.StrictMissingCodes, value => Settings.StrictMissingCodes = value, "StrictMissingCodes");
            AddHelp(builder, 147, "Otherwise codes declared by another format are reassigned to fit.");
            builder.CloseElement();
        }

        if (Settings.Target == DatasetExportTarget.Csv)
        {
            OpenSection(builder, 150, "Delimited text");
            OpenField(builder, 153);
            AddLabelRow(builder, 155, "Delimiter", "CsvDelimiter");
            builder.OpenElement(156, "select");
            AddBinding(builder, 157, "value", DelimiterChoice, value => DelimiterChoice = value);
            AddOption(builder, 159, ",", "Comma");
            AddOption(builder, 160, ";", "Semicolon");
            AddOption(builder, 161, "\t", "Tab");
            AddOption(builder, 162, "|", "Pipe");
            // A delimiter outside the four listed ones, for example ':', gets an option of its
            // own, so the select can still show it as selected.
            if (Settings.CsvDelimiter is not (',' or ';' or '\t' or '|'))
            {
                AddOption(builder, 163, Settings.CsvDelimiter.ToString(), Settings.CsvDelimiter.ToString());
            }
            builder.CloseElement();
            builder.CloseElement();

            OpenField(builder, 165);
            AddLabelRow(builder, 167, "Line ending", "CsvNewLine");
            builder.OpenElement(168, "select");
            // The option values are the actual control characters, so CsvNewLine holds "\r\n",
            // "\n" or "\r" directly.
            AddBinding(builder, 169, "value", Settings.CsvNewLine, value => Settings.CsvNewLine = value);
            AddOption(builder, 171, "\r\n", "CRLF (Windows)");
            AddOption(builder, 172, "\n", "LF (Unix)");
            AddOption(builder, 173, "\r", "CR");
            builder.CloseElement();
            builder.CloseElement();

            OpenField(builder, 175);
            AddLabelRow(builder, 177, "Text for missing cells", "CsvNull");
            builder.OpenElement(178, "input");
            builder.AddAttribute(179, "type", "text");
            builder.AddAttribute(180, "placeholder", "Leave empty");
            AddBinding(builder, 181, "value", Settings.CsvNull, value => Settings.CsvNull = value);
            builder.CloseElement();
            builder.CloseElement();

            AddCheck(builder, 183, "Include a byte-order mark", Settings.CsvBom, value => Settings.CsvBom = value, "CsvBom");
            AddCheck(builder, 184, "Include column headers", Settings.IncludeHeaders,
                value => Settings.IncludeHeaders = value, "IncludeHeaders");
            AddCheck(builder, 185, "Include missing-reason columns", Settings.IncludeCompanions,
                value => Settings.IncludeCompanions = value, "IncludeCompanions");

            // The pattern binds a non-null instance to a local, which the binding and the chip
            // lambdas then capture.
            if (Csvw is { } csvw)
            {
                builder.OpenElement(186, "label");
                builder.AddAttribute(187, "class", "dlg-opt-check");
                builder.OpenElement(188, "input");
                builder.AddAttribute(189, "type", "checkbox");
                AddBinding(builder, 190, "checked", csvw.Enabled, value => csvw.Enabled = value);
                builder.CloseElement();
                builder.AddContent(192, " ");
                builder.OpenElement(193, "span");
                builder.AddContent(194, "Write CSV on the Web metadata");
                builder.CloseElement();
                // This chip compares against ShowFirst instead of asking ExportReadiness, because
                // this switch is not part of Settings.
                if (csvw.Enabled != csvw.ShowFirst)
                {
                    AddChangedChip(builder, 196, () => UseCsvwDefaultAsync(csvw));
                }
                builder.CloseElement();
                AddHelp(builder, 197,
                    "A .csv-metadata.json file beside the CSV that describes its columns, the value labels, and the dataset.");
            }
            builder.CloseElement();
        }

        // The 31-character cap is enforced only by the input's maxlength attribute.
        if (Settings.Target == DatasetExportTarget.Excel)
        {
            OpenSection(builder, 200, "Excel");
            OpenField(builder, 203);
            AddLabelRow(builder, 205, "Worksheet name", "WorksheetName");
            builder.OpenElement(206, "input");
            builder.AddAttribute(207, "type", "text");
            builder.AddAttribute(208, "maxlength", "31");
            AddBinding(builder, 209, "value", Settings.WorksheetName, value => Settings.WorksheetName = value);
            builder.CloseElement();
            builder.CloseElement();
            AddCheck(builder, 211, "Split large datasets across worksheets", Settings.SplitWorksheets,
                value => Settings.SplitWorksheets = value, "SplitWorksheets");
            AddCheck(builder, 212, "Shade missing cells", Settings.ShadeMissingCells,
                value => Settings.ShadeMissingCells = value, "ShadeMissingCells");
            // IncludeHeaders and IncludeCompanions are also bound in the CSV section. Only one of
            // the two sections renders, because Target holds a single value.
            AddCheck(builder, 213, "Include column headers", Settings.IncludeHeaders,
                value => Settings.IncludeHeaders = value, "IncludeHeaders");
            AddCheck(builder, 214, "Include missing-reason columns", Settings.IncludeCompanions,
                value => Settings.IncludeCompanions = value, "IncludeCompanions");
            AddCheck(builder, 215, "Stop the export when a number would lose precision", Settings.RejectExcelPrecisionLoss,
                value => Settings.RejectExcelPrecisionLoss = value, "RejectExcelPrecisionLoss");
            AddHelp(builder, 216, "Otherwise such numbers are written as text.");
            builder.CloseElement();
        }

        // Needs all three conditions: the flag, a native target and at least one column. An empty
        // Columns list hides the whole section.
        if (ShowColumnOverrides && IsNative && Columns.Count > 0)
        {
            OpenSection(builder, 220, "Variables");
            AddHelp(builder, 223, "Blank fields leave the writer's own choice in place.");
            foreach (var (index, name) in Columns)
            {
                // Each column reuses sequences 224 to 232 and no key is set, so the diff matches
                // these fieldsets by position in the list.
                builder.OpenElement(224, "fieldset");
                builder.AddAttribute(225, "class", "dlg-opt-section");
                builder.OpenElement(226, "legend");
                builder.AddAttribute(227, "class", "dlg-opt-label");
                builder.AddContent(228, name);
                builder.CloseElement();
                builder.OpenComponent<ExportColumnOverrides>(229);
                // The child edits the same Settings instance for its column index and raises the
                // editor's own change notification.
                builder.AddComponentParameter(230, "Settings", Settings);
                builder.AddComponentParameter(231, "Index", index);
                builder.AddComponentParameter(232, "Changed", EventCallback.Factory.Create(this, NotifyChanged));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Closes the outer div opened at the start of the method.
        builder.CloseElement();
    }

    /// <summary>
    /// Opens a section with its heading; the caller closes it.
    /// </summary>
    private static void OpenSection(RenderTreeBuilder builder, int sequence, string heading)
    {
        // Uses sequence, sequence + 1 and sequence + 2, so callers leave a gap. A section at 110
        // is followed by a field at 113.
        builder.OpenElement(sequence, "section");
        builder.AddAttribute(sequence + 1, "class", "dlg-opt-section");
        // The heading sits in a region, so its numbers 0 to 2 cannot collide with the caller's
        // numbers.
        builder.OpenRegion(sequence + 2);
        builder.OpenElement(0, "h4");
        builder.AddAttribute(1, "class", "dlg-opt-heading");
        builder.AddContent(2, heading);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Opens a field label; the caller closes it.
    /// </summary>
    private static void OpenField(RenderTreeBuilder builder, int sequence)
    {
        // A label element is used so the control placed inside it is tied to its caption. Uses
        // sequence and sequence + 1.
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "dlg-opt-field");
    }

    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text)
    {
        // Uses only the one outer sequence number, so callers can put the next item at sequence +
        // 1.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "dlg-opt-label");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddLabelRow(RenderTreeBuilder builder, int sequence, string text, string property)
    {
        // Pairs a caption with the default marker for the named property in one row.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "dlg-opt-label-row");
        // Clicks on the caption row do not activate the surrounding label, so the Use default
        // button is only run when it is clicked itself.
        builder.AddEventPreventDefaultAttribute(2, "onclick", true);
        AddLabel(builder, 3, text);
        // The marker is added as a fragment and not rendered inline, so its frames stay inside
        // this region at sequence 4.
        builder.AddContent(4, Marker(property));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddHelp(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "dlg-opt-help");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddOption(RenderTreeBuilder builder, int sequence, object? value, string text)
    {
        // The value is taken as an object, so enum values are turned into attribute text by the
        // renderer, which lets enum-bound selects reuse this helper.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds an attribute of the open element to a value, notifying <see cref="Changed"/> after each change.
    /// Uses <paramref name="sequence"/> and the number after it.
    /// </summary>
    private void AddBinding<T>(RenderTreeBuilder builder, int sequence, string attribute, T current, Action<T> assign)
    {
        // FormatValue turns the current value into the attribute's form, for example a bool for
        // "checked" or a string for "value".
        builder.AddAttribute(sequence, attribute, BindConverter.FormatValue(current));
        // The binder converts the browser's new value back to T, stores it through assign and then
        // raises Changed. A caller at sequence 24 therefore reserves 24 and 25.
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder<T>(this, value =>
        {
            assign(value);
            return NotifyChanged();
        }, current));
        // Marks the onchange handler as updating this attribute, so the renderer keeps the
        // browser's current value in step with the rendered one.
        builder.SetUpdatesAttributeName(attribute);
    }

    private void AddCheck(RenderTreeBuilder builder, int sequence, string text, bool current, Action<bool> assign, string? property = null)
    {
        // The region lets the checkbox use fixed inner numbers 0 to 10, with the binding taking 4
        // and 5.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "dlg-opt-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        AddBinding(builder, 4, "checked", current, assign);
        builder.CloseElement();
        builder.AddContent(6, " ");
        builder.OpenElement(7, "span");
        builder.AddContent(8, text);
        builder.CloseElement();
        // Without a property name no marker is drawn, so checks like Overwrite never show a
        // Changed chip.
        if (property is not null)
        {
            builder.AddContent(9, " ");
            builder.AddContent(10, Marker(property));
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// All three compression selects bind Settings.Compression. Only the option list and captions
    /// differ per target.
    /// </summary>
    private void AddCompressionSelect(RenderTreeBuilder builder, int sequence, params (DatasetExportCompression Value, string Text)[] options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        AddBinding(builder, 1, "value", Settings.Compression, value => Settings.Compression = value);
        foreach (var (value, text) in options)
        {
            // Every option reuses sequence 3, since the options are built in a loop.
            AddOption(builder, 3, value, text);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddChangedChip(RenderTreeBuilder builder, int sequence, Func<Task> useDefault)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "dlg-opt-changed");
        builder.AddContent(2, "Changed");
        builder.CloseElement();
        builder.AddContent(3, " ");
        builder.OpenElement(4, "button");
        // A button type of "button" keeps the click from submitting any surrounding form.
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "dlg-csv-link");
        // The callback runs the supplied reset, so one chip helper serves both Settings options
        // and the CSVW switch.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, useDefault));
        builder.AddContent(8, "Use default");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Restores the CSV on the Web switch to the value it was first shown with.
    /// </summary>
    private Task UseCsvwDefaultAsync(CsvwExportContent csvw)
    {
        // ShowFirst holds the value this switch was first shown with, so a reset makes Enabled
        // equal to it again and the chip disappears on the next render.
        csvw.Enabled = csvw.ShowFirst;
        return Changed.InvokeAsync();
    }

    /// <summary>
    /// Restores the export option a marker names to the value the export computes when nothing is
    /// chosen.
    /// </summary>
    private Task UseDefaultAsync(string property)
    {
        // ExportReadiness rewrites the named option in Settings. After Changed triggers a
        // re-render, IsDefault returns true and the marker for that option goes away.
        ExportReadiness.UseDefault(Settings, property);
        return Changed.InvokeAsync();
    }
}
