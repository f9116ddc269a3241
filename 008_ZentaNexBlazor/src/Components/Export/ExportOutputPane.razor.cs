using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZentaNex.Blazor.Interaction;
using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// The output pane: the files an export will produce, and what they contain. Before the export it
/// lists the planned files; after it, the files actually written with their sizes.
/// </summary>
/// <remarks>
/// The markup keeps its <c>dlg-*</c> class names.
/// </remarks>
public partial class ExportOutputPane : ComponentBase
{
    // Required: no caller renders an output pane without the content it lists.
    [Parameter]
    public required DataExportContent Content { get; set; }

    /// <summary>Non-null once an export has run: the pane then lists the written files.</summary>
    [Parameter]
    public ExportDialogOutcome? Outcome { get; set; }

    /// <summary>The descriptor's shortfalls; the export can still run with them missing.</summary>
    [Parameter]
    public ExportPreview? Descriptor { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Called with the metadata field a "fill in" link should jump to.</summary>
    [Parameter]
    public EventCallback<string> FillInRequested { get; set; }

    private sealed record FileRow(string Name, string Description, string Size, bool Written)
    {
        public Icon Icon => Written ? new Icons.Regular.Size16.CheckmarkCircle() : new Icons.Regular.Size16.Document();
    }

    private IReadOnlyList<FileRow> Rows
    {
        get
        {
            // What an export would produce. Once it has run, the written files are listed instead,
            // each described by its planned row where the names match.
            var planned = ExportDisplay.OutputFiles(Content);

            // A run that wrote no files falls through to the planned rows, so the pane never lists
            // an empty outcome.
            if (Outcome is { Files.Count: > 0 })
            {
                return [.. Outcome.Files.Select(file =>
                {
                    // Written names may carry a directory; only the bare name is shown and matched
                    // against the planned rows, ignoring case. A file with no planned match is
                    // described as "Written".
                    var name = Path.GetFileName(file.FileName);
                    var description = planned
                        .FirstOrDefault(row => string.Equals(row.FileName, name, StringComparison.OrdinalIgnoreCase))
                        ?.Description ?? "Written";
                    return new FileRow(name, description, ExportDisplay.FileSize(file.Length), Written: true);
                })];
            }

            // Before an export no size is known, so the size column holds "on export".
            return [.. planned.Select(row => new FileRow(row.FileName, row.Description, "on export", Written: false))];
        }
    }

    /// <summary>
    /// Rows is rebuilt on each read, so this label builds the list twice.
    /// </summary>
    private string FilesLabel => Rows.Count == 1 ? "1 file" : $"{Rows.Count} files";
}
