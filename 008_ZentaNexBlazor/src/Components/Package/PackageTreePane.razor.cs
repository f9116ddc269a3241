using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Size16 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;

namespace ZentaNex.Blazor.Components.Package;

/// <summary>
/// The package writer's result column: a "Package" title with a <c>N files</c> chip, and the
/// package's file/folder tree. It is a passive view over the flattened <see cref="Rows"/>; a row
/// shows a spinner while it is being written.
/// </summary>
public class PackageTreePane : ComponentBase
{
    /// <summary>One tree row (folder or file).</summary>
    [Parameter]
    public IReadOnlyList<PackageTreeRow> Rows { get; set; } = Array.Empty<PackageTreeRow>();

    /// <summary>Name of the package's root folder, shown instead of the root row's empty name.</summary>
    [Parameter]
    public string RootName { get; set; } = string.Empty;

    /// <summary>Chip label — "N files" — shown in the title. Empty before a tree exists.</summary>
    [Parameter]
    public string FilesLabel { get; set; } = string.Empty;

    /// <summary>Highlight the chip (the package is complete).</summary>
    [Parameter]
    public bool Done { get; set; }

    /// <summary>
    /// The root folder has an empty relative path, so RootName stands in for its name; folders get
    /// a trailing slash, so the root shows as e.g. "data/".
    /// </summary>
    private string Name(PackageTreeRow row) =>
        row.Entry.Kind == PackageEntryKind.Folder
            ? (row.Entry.RelativePath.Length == 0 ? RootName : row.Entry.Name) + "/"
            : row.Entry.Name;

    /// <summary>
    /// Folders keep the folder class even when written; a file is styled written before writing,
    /// and unstyled when neither flag is set.
    /// </summary>
    private static string RowClass(PackageTreeRow row) =>
        row.Entry.Kind == PackageEntryKind.Folder
            ? "pkg-node-folder"
            : (row.Written ? "pkg-node-written" : (row.Writing ? "pkg-node-writing" : string.Empty));

    private static Icon Icon(PackageTreeRow row)
    {
        // A written row shows the checkmark whatever its kind, so a finished folder or archive
        // loses its own icon.
        if (row.Written)
        {
            return new Size16.CheckmarkCircle();
        }

        return row.Entry.Kind switch
        {
            PackageEntryKind.Folder => new Size16.Folder(),
            PackageEntryKind.Zip => new Size16.FolderZip(),
            _ => new Size16.Document()
        };
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-pane pkg-tree-pane");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dlg-pane-title dlg-columns-head");
        builder.AddMarkupContent(4, "<span>Package</span>\r\n        ");
        builder.OpenElement(5, "span");
        // The class always begins with "dlg-csv-fact " and ends with a trailing space when not
        // done, which the browser ignores.
        builder.AddAttribute(6, "class", "dlg-csv-fact " + (Done ? "exp-chip-ok" : string.Empty));
        builder.AddContent(7, FilesLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenElement(9, "ul");
        builder.AddAttribute(10, "class", "pkg-tree dlg-pane-scroll");
        foreach (var row in Rows)
        {
            builder.OpenElement(11, "li");
            builder.AddAttribute(12, "class", "pkg-node " + RowClass(row));
            // Depth goes into a CSS custom property so the stylesheet can indent each row by
            // level.
            builder.AddAttribute(13, "style", "--depth: " + row.Entry.Depth.ToString());
            builder.AddAttribute(14, "title", row.Entry.Description);

            // The spinner replaces the icon while writing, so a row never shows both.
            if (row.Writing)
            {
                builder.AddMarkupContent(15, "<span class=\"dlg-spinner\" aria-hidden=\"true\"></span>");
            }
            else
            {
                // Sequence numbers 11 to 26 repeat on every loop pass; the diff pairs rows by
                // position, since no key is set.
                builder.OpenComponent<FluentIcon<Icon>>(16);
                builder.AddComponentParameter(17, "Value", Icon(row));
                // A custom colour of currentColor makes the icon follow the row's text colour,
                // which the row class sets.
                builder.AddComponentParameter(18, "Color", (Color?)Color.Custom);
                builder.AddComponentParameter(19, "CustomColor", "currentColor");
                builder.CloseComponent();
            }

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "pkg-node-name");
            builder.AddContent(22, Name(row));
            builder.CloseElement();

            builder.AddMarkupContent(23, "\r\n                ");

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "pkg-node-status");
            builder.AddContent(26, row.Status);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
