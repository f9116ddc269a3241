/*
 * A start page component that shows pinned and recently opened data files from the local settings
 * model and sends open, pin and unpin clicks to the cascading Shell. BuildRows turns the model's
 * file entries into two lists of display rows. It runs once on initialization and again after each
 * row action, so both lists are replaced with a fresh snapshot. BuildRenderTree and RenderRow draw
 * only from those cached rows, so rendering never touches the file system. Pin and unpin buttons
 * stop click propagation so they do not also open the file.
 */
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.ViewConfiguration;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.IO;

using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;

namespace ZentaNex.DesktopBlazor.Pages;

public class StartView : ComponentBase
{
    [CascadingParameter] public required Shell Shell { get; set; }
    [Inject] public IPreferencesService PreferencesService { get; set; } = null!;
    /// <summary>
    /// Null whenever the injected preferences service is some other implementation; BuildRows then
    /// leaves both lists empty and the page shows both empty-state messages.
    /// </summary>
    public LocalSettingsService? App => this.PreferencesService as LocalSettingsService;

    /// <summary>
    /// Both lists are replaced wholesale by BuildRows, and the render methods only read them.
    /// </summary>
    private List<StartPageRow> pinnedRows = new();
    private List<StartPageRow> recentRows = new();

    protected override void OnInitialized()
    {
        this.BuildRows();
    }

    private void BuildRows()
    {
        this.pinnedRows = new List<StartPageRow>();
        this.recentRows = new List<StartPageRow>();
        if (this.App is null) return;

        // Reversing before the sort matters because OrderByDescending is stable: entries with
        // equal DateModified keep the reversed order, so for two undated entries stored as [A, B]
        // the page shows B then A. Null dates compare lower than any value, so undated entries
        // sort last.
        var entries = this.App.StartPageModel.FileEntries.AsEnumerable().Reverse().ToList();
        // Entries whose type is neither Pinned nor Recent end up in neither list.
        foreach (var entry in entries
            .Where(x => x.Type == StartPageFileEntryType.Pinned)
            .OrderByDescending(x => x.DateModified))
        {
            this.pinnedRows.Add(CreateRow(entry));
        }
        foreach (var entry in entries
            .Where(x => x.Type == StartPageFileEntryType.Recent)
            .OrderByDescending(x => x.DateModified))
        {
            this.recentRows.Add(CreateRow(entry));
        }
    }

    private static StartPageRow CreateRow(StartPageFileEntry entry)
    {
        // Stays null when the file is missing or cannot be inspected, and RenderRow then omits the
        // size element entirely.
        string? sizeText = null;
        // Catching everything keeps one bad or inaccessible path from aborting the whole list
        // build.
        try
        {
            var fileInfo = new FileInfo(entry.FileName);
            if (fileInfo.Exists)
            {
                sizeText = StatFormatting.Bytes(fileInfo.Length);
            }
        }
        catch
        {
            // File may be unreachable; ignore.
        }

        var row = new StartPageRow
        {
            Entry = entry,
            Name = Path.GetFileName(entry.FileName),
            Directory = AbbreviateHome(Path.GetDirectoryName(entry.FileName) ?? string.Empty),
            SizeText = sizeText,
            TimeText = entry.DateModified is { } stamp ? FormatRelativeTime(stamp) : null
        };
        return row;
    }

    private async Task OpenRowAsync(StartPageRow row)
    {
        // The rebuild comes after the await so the lists reflect the start-page model once the
        // open has finished.
        await this.Shell.OpenRecentFile(row.Entry.FileName);
        this.BuildRows();
    }

    private void PinRow(StartPageRow row)
    {
        // No explicit StateHasChanged is needed; Blazor re-renders the component after an event
        // callback completes.
        this.Shell.PinFile(row.Entry.FileName);
        this.BuildRows();
    }

    private void UnpinRow(StartPageRow row)
    {
        this.Shell.UnpinFile(row.Entry.FileName);
        this.BuildRows();
    }

    /// <summary>
    /// Only calendar dates are compared, so a timestamp one minute before midnight on the previous
    /// day already reads "yesterday". Future dates give a non-positive day count and read "today".
    /// From 7 days on, the month and day are shown, with the year only when it differs from the
    /// current year. Month names follow the current culture.
    /// </summary>
    private static string FormatRelativeTime(DateTime timestamp)
    {
        var today = DateTime.Now.Date;
        var days = (today - timestamp.Date).Days;
        if (days <= 0) return "today";
        if (days == 1) return "yesterday";
        if (days < 7) return $"{days} days ago";
        if (timestamp.Year != today.Year) return timestamp.ToString("MMM d, yyyy");
        return timestamp.ToString("MMM d");
    }

    /// <summary>
    /// Swaps a leading user-profile path for "~" only at a path boundary, using case-sensitive
    /// ordinal matching. With home "/home/u", "/home/u/data" becomes "~/data" and "/home/u" becomes
    /// "~", while "/home/u2/data" is returned unchanged.
    /// </summary>
    private static string AbbreviateHome(string directory)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home) && directory.StartsWith(home, StringComparison.Ordinal)
            && (directory.Length == home.Length
                || directory[home.Length] == Path.DirectorySeparatorChar
                || directory[home.Length] == Path.AltDirectorySeparatorChar))
        {
            return "~" + directory.Substring(home.Length);
        }
        return directory;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a cascaded Shell nothing is rendered, since every button handler calls into it.
        if (this.Shell == null) return;

        // Sequence numbers are fixed literals tied to source position so the renderer's diff can
        // match frames. AddIcon uses five consecutive numbers, which is why the button icon at 9
        // is followed by markup at 14.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "start-page");
        builder.AddMarkupContent(2, "<img class=\"start-logo\" src=\"_content/ZentaNex.Blazor/renbetra-dark.svg\" alt>");
        builder.AddMarkupContent(3, "<div class=\"start-title\">Renbetra Datasets</div>");
        builder.AddMarkupContent(4, "<div class=\"start-tagline\">Open a data file to browse variables, edit metadata, and build figures.</div>");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "start-open-btn");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.Shell.PromptUserToOpenFile()));
        AddIcon(builder, 9, new Icons.Regular.Size16.FolderOpen(), "16px", "currentColor");
        builder.AddMarkupContent(14, " Open Data File... ");
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "start-columns");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "start-column");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "start-column-header");
        AddIcon(builder, 22, new Icons.Regular.Size16.Pin(), "13px", "currentColor");
        builder.AddMarkupContent(27, " Pinned ");
        builder.CloseElement();
        if (this.pinnedRows.Count == 0)
        {
            builder.AddMarkupContent(28, "<div class=\"start-empty\">No pinned files. Hover a recent file and use the pin button to keep it here.</div>");
        }
        else
        {
            // Every row reuses the same sequence numbers from RenderRow; the SetKey there is what
            // lets the diff tell rows apart.
            foreach (var row in this.pinnedRows)
            {
                this.RenderRow(builder, row, pinned: true);
            }
        }
        builder.CloseElement();

        // The jump to 72 just keeps this column's sequence numbers distinct from the pinned
        // column's.
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "start-column");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "start-column-header");
        AddIcon(builder, 76, new Icons.Regular.Size16.Clock(), "13px", "currentColor");
        builder.AddMarkupContent(81, " Recent ");
        builder.CloseElement();
        if (this.recentRows.Count == 0)
        {
            builder.AddMarkupContent(82, "<div class=\"start-empty\">No files have been opened yet.</div>");
        }
        else
        {
            foreach (var row in this.recentRows)
            {
                this.RenderRow(builder, row, pinned: false);
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, StartPageRow row, bool pinned)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", pinned ? "start-row pinned" : "start-row recent");
        builder.AddAttribute(102, "title", row.Entry.FileName);
        // Clicking anywhere on the row, apart from the pin button, opens the file.
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.OpenRowAsync(row)));
        // Keys the row by its entry object, so after a rebuild moves an entry between positions
        // its elements are matched by identity rather than index.
        builder.SetKey(row.Entry);

        builder.OpenElement(104, "span");
        builder.AddAttribute(105, "class", "start-row-icon");
        // Pinned rows tint the document icon with the accent variable, while recent rows use the
        // faint text colour.
        AddIcon(builder, 106, new Icons.Regular.Size16.Document(), "16px", pinned ? "var(--brand-accent-soft)" : "var(--text-faint)");
        builder.CloseElement();

        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "start-row-main");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "start-row-name");
        builder.AddContent(115, row.Name);
        builder.CloseElement();
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "start-row-dir");
        builder.AddContent(118, row.Directory);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "start-row-meta");
        // Size and time elements are only emitted when CreateRow could produce them.
        if (row.SizeText != null)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "start-row-size");
            builder.AddContent(123, row.SizeText);
            builder.CloseElement();
        }
        if (row.TimeText != null)
        {
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "start-row-time");
            builder.AddContent(126, row.TimeText);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "type", "button");
        builder.AddAttribute(129, "class", "start-pin-btn");
        builder.AddAttribute(130, "title", pinned ? "Unpin" : "Pin");
        // The same button toggles direction: pinned rows unpin and recent rows pin, each followed
        // by a rebuild that moves the row to the other column.
        builder.AddAttribute(131, "onclick", pinned
            ? EventCallback.Factory.Create<MouseEventArgs>(this, () => this.UnpinRow(row))
            : EventCallback.Factory.Create<MouseEventArgs>(this, () => this.PinRow(row)));
        // Stops the click from bubbling to the row's onclick, which would otherwise also open the
        // file.
        builder.AddEventStopPropagationAttribute(132, "onclick", true);
        if (pinned)
        {
            AddIcon(builder, 133, new Icons.Regular.Size16.PinOff(), "14px", "currentColor");
        }
        else
        {
            AddIcon(builder, 138, new Icons.Regular.Size16.Pin(), "14px", "currentColor");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a FluentIcon with a custom colour, reserving sequence numbers sequence through
    /// sequence+4; callers must leave that gap free.
    /// </summary>
    private static void AddIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, string width, string customColor)
        where TIcon : Icon, new()
    {
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(sequence + 1, nameof(FluentIcon<TIcon>.Value), icon);
        builder.AddComponentParameter(sequence + 2, nameof(FluentIcon<TIcon>.Width), width);
        builder.AddComponentParameter(sequence + 3, nameof(FluentIcon<TIcon>.Color), Color.Custom);
        builder.AddComponentParameter(sequence + 4, nameof(FluentIcon<TIcon>.CustomColor), customColor);
        builder.CloseComponent();
    }

    /// <summary>
    /// Display strings are computed up front by CreateRow; Entry is kept for the file path and as
    /// the render key.
    /// </summary>
    private sealed class StartPageRow
    {
        public required StartPageFileEntry Entry { get; init; }
        public required string Name { get; init; }
        public required string Directory { get; init; }
        public string? SizeText { get; init; }
        public string? TimeText { get; init; }
    }
}
