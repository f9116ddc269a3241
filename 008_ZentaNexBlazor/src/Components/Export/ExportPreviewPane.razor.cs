using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// The preview pane: the first lines of what the export will write, or a summary of what it
/// includes.
/// </summary>
/// <remarks>
/// The markup keeps its <c>dlg-*</c> class names.
/// </remarks>
public partial class ExportPreviewPane : ComponentBase
{
    // Enough lines to read a header and a few rows; the file itself has the rest.
    private const int PreviewLines = 400;

    [Parameter]
    public ExportPreview? Preview { get; set; }

    [Parameter]
    public string FormatLabel { get; set; } = string.Empty;

    [Parameter]
    public bool HasPreview { get; set; }

    [Parameter]
    public bool Rendering { get; set; }

    [Parameter]
    public string? Error { get; set; }

    /// <summary>The tab strip shown above a card's preview; null for the table preview.</summary>
    [Parameter]
    public RenderFragment? ViewSwitch { get; set; }

    // The text is split and tokenized once when the preview changes rather than on every render.
    private List<IReadOnlyList<PreviewToken>> lines = [];
    private ExportPreview? tokenized;
    private int hidden;

    protected override void OnParametersSet()
    {
        // The same preview instance means the same text, so the tokenized lines are kept. A new
        // instance holding equal text is still tokenized again.
        if (ReferenceEquals(tokenized, Preview))
        {
            return;
        }

        tokenized = Preview;
        lines = [];
        hidden = 0;

        var text = Preview?.Text;
        if (text is null)
        {
            return;
        }

        // Text ending in a newline yields a trailing empty line, which is counted and shown.
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF endings.
        var all = text.Split('\n');
        var shown = Math.Min(all.Length, PreviewLines);
        for (var i = 0; i < shown; i++)
        {
            lines.Add(PreviewSyntax.Tokenize(all[i].TrimEnd('\r'), Preview!.Syntax));
        }

        // For example, 1,000 lines give 400 shown and 600 hidden; the count drives the "more
        // lines" note.
        hidden = all.Length - shown;
    }
}
