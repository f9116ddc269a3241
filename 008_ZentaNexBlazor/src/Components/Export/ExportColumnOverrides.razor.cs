/*
 * Edits one column's export settings, chosen by Index, in place on the shared
 * DatasetExportSettings. It offers only the fields that fit the target: SPSS print and write
 * formats, Stata storage, a format text for Stata and SAS, SAS format width and decimals, and a
 * string width for all three families. Rendering reads through Hint, which never adds an entry.
 * Every edit goes through Apply, which creates the entry on demand, applies the change, calls
 * ExportReadiness.Prune for the column and then raises Changed. SPSS format text that fails to
 * parse is not stored. Its message stays in component state until a valid or empty entry replaces
 * it or Index changes. Other targets get an empty grid.
 */
using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// Per-variable format settings for the selected export format, shown only when
/// that format is SPSS, Stata or SAS. Empty fields leave the setting unset.
/// </summary>
public class ExportColumnOverrides : ComponentBase
{
    /// <summary>
    /// Starts at -1, which no column index matches, so the first OnParametersSet records Index. The
    /// two error fields belong to the shown column and are dropped when Index changes.
    /// </summary>
    private int shownIndex = -1;
    private string? printError;
    private string? writeError;

    /// <summary>
    /// Mutated in place. Definition inserts into Settings.Columns and Apply edits that entry, so
    /// the host sees changes through the same object when Changed fires.
    /// </summary>
    [Parameter]
    public required DatasetExportSettings Settings { get; set; }

    [Parameter]
    public int Index { get; set; }

    [Parameter]
    public EventCallback Changed { get; set; }

    /// <summary>
    /// A read-only lookup that returns null when the column has no entry, so merely rendering a
    /// column never adds one to Settings.Columns.
    /// </summary>
    private DatasetExportColumn? Hint => Settings.Columns.GetValueOrDefault(Index);

    private bool IsSpss =>
        Settings.Target is DatasetExportTarget.Sav or DatasetExportTarget.Zsav;

    private bool IsStata =>
        Settings.Target is DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119;

    private bool IsSas =>
        Settings.Target is DatasetExportTarget.Sas7bdat
        or DatasetExportTarget.Xport5
        or DatasetExportTarget.Xport8;

    /// <summary>
    /// Any target outside these three families renders only the empty grid container.
    /// </summary>
    private bool IsNative => IsSpss || IsStata || IsSas;

    /// <summary>
    /// Clearing only when Index changes keeps an error visible across host-driven re-renders while
    /// the same column stays shown.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (shownIndex != Index)
        {
            shownIndex = Index;
            printError = null;
            writeError = null;
        }
    }

    /// <summary>
    /// Returns the stored entry for Index, first inserting a new DatasetExportColumn if there is
    /// none, so edits always land on an object held in Settings.Columns.
    /// </summary>
    private DatasetExportColumn Definition()
    {
        if (!Settings.Columns.TryGetValue(Index, out var hint))
        {
            Settings.Columns[Index] = hint = new DatasetExportColumn();
        }

        return hint;
    }

    /// <summary>
    /// Order matters here. The edit lands on the stored entry, ExportReadiness.Prune then runs for
    /// this column on the updated settings, and only after that is Changed raised, so the host sees
    /// the result of both steps.
    /// </summary>
    private Task Apply(Action<DatasetExportColumn> edit)
    {
        edit(Definition());
        ExportReadiness.Prune(Settings, Index);
        return Changed.InvokeAsync();
    }

    private Task SetFormat(ChangeEventArgs args)
    {
        var text = args.Value?.ToString();
        // Blank or whitespace input clears the format to null. Anything else is stored trimmed, so
        // " DATE9. " becomes "DATE9.".
        return Apply(hint => hint.Format = string.IsNullOrWhiteSpace(text) ? null : text.Trim());
    }

    private Task SetStorage(ChangeEventArgs args)
    {
        var text = args.Value?.ToString();
        // Blank input clears the storage type to null. Other values from the select are stored
        // exactly as given.
        return Apply(hint => hint.StataStorageType = string.IsNullOrWhiteSpace(text) ? null : text);
    }

    private Task SetNumber(ChangeEventArgs args, Action<DatasetExportColumn, int?> set)
    {
        var text = args.Value?.ToString();
        // Anything int.TryParse rejects becomes null and clears the setting, including an empty
        // field or "1.5"; "12" stores 12.
        int? value = int.TryParse(text, out var parsed) ? parsed : null;
        return Apply(hint => set(hint, value));
    }

    /// <summary>
    /// Print and write formats share SetSpssFormat. They differ only in which three fields they set
    /// and which error field they report to.
    /// </summary>
    private Task SetPrintFormat(ChangeEventArgs args) => SetSpssFormat(args, (hint, type, width, decimals) =>
    {
        hint.SpssPrintType = type;
        hint.SpssPrintWidth = width;
        hint.SpssPrintDecimals = decimals;
    }, error => printError = error);

    private Task SetWriteFormat(ChangeEventArgs args) => SetSpssFormat(args, (hint, type, width, decimals) =>
    {
        hint.SpssWriteType = type;
        hint.SpssWriteWidth = width;
        hint.SpssWriteDecimals = decimals;
    }, error => writeError = error);

    private Task SetSpssFormat(
        ChangeEventArgs args,
        Action<DatasetExportColumn, int?, int?, int?> set,
        Action<string?> report)
    {
        var text = args.Value?.ToString();
        // An empty field clears type, width and decimals together and drops any earlier error for
        // this field.
        if (string.IsNullOrWhiteSpace(text))
        {
            report(null);
            return Apply(hint => set(hint, null, null, null));
        }

        // SpssFormats.TryParse splits the text into type, width and decimals, which are stored as
        // one triple. The input shows them again through SpssFormats.Format.
        if (SpssFormats.TryParse(text, out var type, out var width, out var decimals))
        {
            report(null);
            return Apply(hint => set(hint, type, width, decimals));
        }

        // Invalid text only sets the message and returns without Apply, so the stored format is
        // untouched, Prune does not run and Changed is not raised.
        report("Enter a format like F8.2, A20, or DATE11.");
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-opt-grid");
        if (IsNative)
        {
            if (IsSpss)
            {
                builder.OpenElement(2, "label");
                builder.AddAttribute(3, "class", "dlg-opt-field");
                builder.AddMarkupContent(4, "<span class=\"dlg-opt-label\">Print format</span>");
                builder.OpenElement(5, "input");
                builder.AddAttribute(6, "type", "text");
                builder.AddAttribute(7, "placeholder", "F8.2");
                // With no entry, Hint is null and all three arguments are null.
                builder.AddAttribute(8, "value", SpssFormats.Format(Hint?.SpssPrintType, Hint?.SpssPrintWidth, Hint?.SpssPrintDecimals));
                builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetPrintFormat));
                builder.CloseElement();
                // The message appears after a rejected entry because an EventCallback created with
                // this component re-renders it after the handler, even though Changed was not
                // raised.
                if (printError is not null)
                {
                    builder.OpenElement(10, "span");
                    builder.AddAttribute(11, "class", "dlg-note");
                    builder.AddContent(12, printError);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(14, "label");
                builder.AddAttribute(15, "class", "dlg-opt-field");
                builder.AddMarkupContent(16, "<span class=\"dlg-opt-label\">Write format</span>");
                builder.OpenElement(17, "input");
                builder.AddAttribute(18, "type", "text");
                builder.AddAttribute(19, "placeholder", "F8.2");
                builder.AddAttribute(20, "value", SpssFormats.Format(Hint?.SpssWriteType, Hint?.SpssWriteWidth, Hint?.SpssWriteDecimals));
                builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetWriteFormat));
                builder.CloseElement();
                if (writeError is not null)
                {
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "dlg-note");
                    builder.AddContent(24, writeError);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (IsStata)
            {
                builder.OpenElement(25, "label");
                builder.AddAttribute(26, "class", "dlg-opt-field");
                builder.AddMarkupContent(27, "<span class=\"dlg-opt-label\">Storage</span>");
                builder.OpenElement(28, "select");
                // An unset storage type maps to the empty string, so the select falls on the
                // Automatic option.
                builder.AddAttribute(29, "value", Hint?.StataStorageType ?? string.Empty);
                builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetStorage));
                builder.OpenElement(31, "option");
                builder.AddAttribute(32, "value");
                builder.AddContent(33, "Automatic");
                builder.CloseElement();
                builder.OpenElement(35, "option");
                builder.AddAttribute(36, "value", "Byte");
                builder.AddContent(37, "Byte");
                builder.CloseElement();
                builder.OpenElement(39, "option");
                builder.AddAttribute(40, "value", "Int");
                builder.AddContent(41, "Int");
                builder.CloseElement();
                builder.OpenElement(43, "option");
                builder.AddAttribute(44, "value", "Long");
                builder.AddContent(45, "Long");
                builder.CloseElement();
                builder.OpenElement(47, "option");
                builder.AddAttribute(48, "value", "Float");
                builder.AddContent(49, "Float");
                builder.CloseElement();
                builder.OpenElement(51, "option");
                builder.AddAttribute(52, "value", "Double");
                builder.AddContent(53, "Double");
                builder.CloseElement();
                builder.OpenElement(55, "option");
                builder.AddAttribute(56, "value", "String");
                builder.AddContent(57, "String");
                builder.CloseElement();
                builder.OpenElement(59, "option");
                builder.AddAttribute(60, "value", "StrL");
                builder.AddContent(61, "StrL");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Stata and SAS share one format field. The label and placeholder follow the family,
            // and both store into Format through SetFormat.
            if (IsSas || IsStata)
            {
                builder.OpenElement(62, "label");
                builder.AddAttribute(63, "class", "dlg-opt-field");
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "dlg-opt-label");
                builder.AddContent(66, IsStata ? "Display format" : "Format");
                builder.CloseElement();
                builder.OpenElement(68, "input");
                builder.AddAttribute(69, "type", "text");
                builder.AddAttribute(70, "placeholder", IsStata ? "%9.2f" : "DATE9.");
                builder.AddAttribute(71, "value", Hint?.Format);
                builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetFormat));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (IsSas)
            {
                builder.OpenElement(73, "label");
                builder.AddAttribute(74, "class", "dlg-opt-field");
                builder.AddMarkupContent(75, "<span class=\"dlg-opt-label\">Format width</span>");
                builder.OpenElement(76, "input");
                builder.AddAttribute(77, "type", "number");
                builder.AddAttribute(78, "min", "0");
                // The cast sends an unset width as a null object, which leaves the value attribute
                // out, so the field renders empty.
                builder.AddAttribute(79, "value", (object?)Hint?.FormatWidth);
                builder.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    args => SetNumber(args, (hint, value) => hint.FormatWidth = value)));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(82, "label");
                builder.AddAttribute(83, "class", "dlg-opt-field");
                builder.AddMarkupContent(84, "<span class=\"dlg-opt-label\">Format decimals</span>");
                builder.OpenElement(85, "input");
                builder.AddAttribute(86, "type", "number");
                builder.AddAttribute(87, "min", "0");
                builder.AddAttribute(88, "value", (object?)Hint?.FormatDecimals);
                builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    args => SetNumber(args, (hint, value) => hint.FormatDecimals = value)));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "class", "dlg-opt-field");
            builder.AddMarkupContent(92, "<span class=\"dlg-opt-label\">String width</span>");
            builder.OpenElement(93, "input");
            builder.AddAttribute(94, "type", "number");
            // Shown for every native family. The min attribute only constrains the browser's
            // number input; the stored value is whatever SetNumber parses.
            builder.AddAttribute(95, "min", "1");
            builder.AddAttribute(96, "value", (object?)Hint?.StringWidth);
            builder.AddAttribute(97, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                args => SetNumber(args, (hint, value) => hint.StringWidth = value)));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
