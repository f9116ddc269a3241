/*
 * Renders the detail panel for one export column by building the render tree by hand. It shows the
 * column name, a reset link when overrides exist, a type chip with facts, the label, an override
 * editor for native targets, the missing-code reassignments and the diagnostics. Settings is
 * shared mutable state: UseDefaultsAsync edits Settings.Columns in place, and the nested
 * ExportColumnOverrides gets the same Settings object and column index. Changed tells the parent
 * that Settings was touched here, and Closed is raised by the close button. The component keeps no
 * state of its own beyond its parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Dismiss = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Dismiss;

namespace ZentaNex.Blazor.Components.Export;

public class ExportVariableDetail : ComponentBase
{
    /// <summary>
    /// Column.Index is the key into Settings.Columns for both the override check and the reset.
    /// </summary>
    [Parameter] public required ExportColumnInfo Column { get; set; }
    /// <summary>
    /// Mutated in place by the reset action, so the parent sees edits through its own reference,
    /// not through a returned copy.
    /// </summary>
    [Parameter] public required DatasetExportSettings Settings { get; set; }
    /// <summary>
    /// Only the reset button receives this; the close button and the overrides editor stay active.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Invoked after a reset and handed on to the overrides editor; it is the parent's only signal
    /// that Settings changed here.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }
    [Parameter] public EventCallback Closed { get; set; }

    /// <summary>
    /// Empty by default, so the Count checks while rendering have a list to read unless a caller
    /// passes null explicitly.
    /// </summary>
    [Parameter]
    public IReadOnlyList<DatasetExportDiagnostic> Diagnostics { get; set; } = System.Array.Empty<DatasetExportDiagnostic>();

    [Parameter]
    public IReadOnlyList<DatasetMissingCodeAssignment> Assignments { get; set; } = System.Array.Empty<DatasetMissingCodeAssignment>();

    /// <summary>
    /// Recomputed on each access; BuildRenderTree reads it twice, once for the length test and once
    /// for the content.
    /// </summary>
    private string Label => ExportDisplay.Label(Column, Settings.Language);

    /// <summary>
    /// Every target other than these three (no typed columns of their own) counts as native; only native targets get the
    /// per-variable "Written as" settings.
    /// </summary>
    private bool IsNative => Settings.Target is not (DatasetExportTarget.Csv or DatasetExportTarget.Excel or DatasetExportTarget.Feather);

    /// <summary>
    /// True only when an entry exists and ExportReadiness.IsEmpty reports it non-empty; an entry
    /// whose fields are all blank still hides the Use defaults link.
    /// </summary>
    private bool HasOverrides =>
        Settings.Columns.TryGetValue(Column.Index, out var overrides) &&
        !ExportReadiness.IsEmpty(overrides);

    private Task UseDefaultsAsync()
    {
        // Removing the whole entry, rather than blanking its fields, makes HasOverrides false on
        // the next render, so the link disappears.
        Settings.Columns.Remove(Column.Index);
        return Changed.InvokeAsync();
    }

    /// <summary>
    /// Each sequence number is a constant tied to its place in the source so the renderer's diff
    /// can match frames between renders; loop bodies reuse the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-csv-detail exp-detail");

        // Header: name, reset link and close button
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dlg-csv-detail-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "dlg-csv-detail-name");
        builder.AddAttribute(6, "title", Column.Name);
        builder.AddContent(7, Column.Name);
        builder.CloseElement();
        // The empty spacer sits between the name and the buttons that follow it.
        builder.AddMarkupContent(8, "\r\n        <span class=\"dlg-csv-spacer\"></span>");
        if (HasOverrides)
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "dlg-csv-link");
            // A false value makes Blazor omit the disabled attribute entirely, so the button is
            // then enabled.
            builder.AddAttribute(12, "disabled", Disabled);
            // Creating the callback with this as receiver makes the component re-render once
            // UseDefaultsAsync and the parent's Changed handler have finished.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseDefaultsAsync));
            builder.AddContent(14, "Use defaults");
            builder.CloseElement();
        }
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "dlg-close");
        builder.AddAttribute(18, "title", "Close details");
        builder.AddAttribute(19, "aria-label", "Close details");
        // The click's MouseEventArgs is dropped, and the parent's Closed callback runs with no
        // arguments.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Closed));
        builder.OpenComponent<FluentIcon<Dismiss>>(21);
        builder.AddComponentParameter(22, "Value", new Dismiss());
        builder.AddComponentParameter(23, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(24, "CustomColor", "currentColor");
        builder.CloseComponent();
        builder.CloseElement();
        // Closes the header div opened above the name span.
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "dlg-csv-detail-scroll");

        // Type and facts
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "dlg-csv-detail-chips");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "dlg-csv-chip " + ExportDisplay.TypeChipClass(Column.DataType));
        builder.AddContent(32, CsvColumnDisplay.StorageLabel(Column.DataType));
        builder.CloseElement();
        // A count of 1 renders "1 value label"; 2500 renders "2,500 value labels" under a culture
        // that groups with commas, because N0 follows the current culture.
        if (Column.ValueLabelCount > 0)
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "dlg-csv-fact");
            builder.AddContent(35, Column.ValueLabelCount == 1 ? "1 value label" : $"{Column.ValueLabelCount:N0} value labels");
            builder.CloseElement();
        }
        if (Column.HasMissingCompanion)
        {
            builder.AddMarkupContent(36, "<span class=\"dlg-csv-fact\">missing reasons</span>");
        }
        builder.CloseElement();

        // An empty label falls through to the muted "No label." placeholder instead of an empty
        // paragraph.
        if (Label.Length > 0)
        {
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "dlg-csv-desc");
            builder.AddContent(39, Label);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(40, "<p class=\"dlg-csv-desc dlg-csv-muted\">No label.</p>");
        }

        // Per-variable output settings
        if (IsNative)
        {
            // Only native targets get the "Written as" section; CSV, Excel and Feather skip
            // straight to missing values.
            builder.AddMarkupContent(41, "<div class=\"dlg-csv-sec\">Written as</div>\r\n            ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "dlg-opt");
            builder.OpenComponent<ExportColumnOverrides>(44);
            builder.AddComponentParameter(45, "Settings", Settings);
            builder.AddComponentParameter(46, "Index", Column.Index);
            // Wraps the parent's callback again with this component as receiver, so edits in the
            // child also re-render this panel.
            builder.AddComponentParameter(47, "Changed", EventCallback.Factory.Create(this, Changed));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n            ");
            builder.AddMarkupContent(49, "<div class=\"dlg-csv-muted\">Blank fields leave the writer's own choice in place.</div>");
        }

        // Missing code reassignments
        builder.AddMarkupContent(50, "<div class=\"dlg-csv-sec\">Missing values</div>");
        // Each row shows the source code, its kind in parentheses, and the code it is written as.
        if (Assignments.Count > 0)
        {
            builder.OpenElement(51, "table");
            builder.AddAttribute(52, "class", "dlg-csv-labels");
            builder.AddMarkupContent(53, "<thead><tr><th>Source</th><th class=\"r\">Written as</th></tr></thead>\r\n                ");
            builder.OpenElement(54, "tbody");
            // No key is set on the rows, so a re-render matches them by position in the list.
            foreach (var assignment in Assignments)
            {
                builder.OpenElement(55, "tr");
                builder.OpenElement(56, "td");
                builder.AddContent(57, assignment.Source);
                builder.AddContent(58, " ");
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "dlg-csv-muted");
                builder.AddContent(61, "(");
                builder.AddContent(62, assignment.SourceKind);
                builder.AddContent(63, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(64, "\r\n                            ");
                builder.OpenElement(65, "td");
                builder.AddAttribute(66, "class", "r");
                builder.AddContent(67, assignment.Target);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(68, "<div class=\"dlg-csv-muted\">No missing codes are reassigned.</div>");
        }

        // Diagnostics
        builder.AddMarkupContent(69, "<div class=\"dlg-csv-sec\">Changes</div>");
        if (Diagnostics.Count > 0)
        {
            builder.OpenElement(70, "ul");
            builder.AddAttribute(71, "class", "exp-detail-notes");
            foreach (var diagnostic in Diagnostics)
            {
                builder.OpenElement(72, "li");
                builder.OpenElement(73, "span");
                // The severity enum's name is lower-cased into a CSS class, so a value named
                // Warning gives "dlg-sev dlg-sev-warning".
                builder.AddAttribute(74, "class", "dlg-sev dlg-sev-" + ExportReadiness.Severity(diagnostic).ToString().ToLowerInvariant());
                builder.AddAttribute(75, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n                        ");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "exp-detail-note-text");
                // Describe supplies the readable text, and the raw diagnostic code follows it in
                // its own code element.
                builder.AddContent(79, ExportReadiness.Describe(diagnostic));
                builder.CloseElement();
                builder.AddMarkupContent(80, "\r\n                        ");
                builder.OpenElement(81, "code");
                builder.AddAttribute(82, "class", "dlg-note-code");
                builder.AddContent(83, diagnostic.Code);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // Shown when the list is empty, so the Changes section always has content.
            builder.AddMarkupContent(84, "<div class=\"dlg-csv-muted\">Nothing changes for this variable.</div>");
        }

        // Closes the scroll div and then the outer panel div; these must pair with the two opens
        // at the top of the body.
        builder.CloseElement();
        builder.CloseElement();
    }
}
