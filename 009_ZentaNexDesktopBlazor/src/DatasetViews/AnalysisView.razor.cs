/*
 * Backs a Blazor component that switches between a gallery of saved figures and workbooks and an
 * editor for the single item whose id is held in openItemId. OnInitialized subscribes to the
 * store's Changed event and the edit service's HistoryChanged event, and Dispose removes both
 * handlers. When the store changes, the component drops the open item and any recent ids that no
 * longer resolve. Edit history marks the open item as touched. Creation and deletion run as
 * commands through EditService, and creation is refused with a warning dialog while the store is
 * read-only.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Components.Workbook;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;
using Renbetra.Figures;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.DatasetViews;

/// <summary>
/// The Analysis view. With no item open it shows the gallery of saved figures and workbooks
/// (search and a New menu); opening one shows the figure builder or workbook editor with a
/// breadcrumb and an item switcher.
/// </summary>
public partial class AnalysisView : ComponentBase, IDisposable
{
    [Inject] public required AnalysisStateStore Store { get; set; }
    [Inject] public required DataFileService DataFileService { get; set; }
    [Inject] public required Renbetra.Data.Metadata.MetadataContext MetadataContext { get; set; }
    [Inject] public required EditService EditService { get; set; }
    [Inject] public required IDialogService DialogService { get; set; }

    /// <summary>The hosting shell, cascaded from an ancestor.</summary>
    [CascadingParameter] public Pages.Shell? Shell { get; set; }

    private string searchText = string.Empty;
    private string switcherSearchText = string.Empty;
    private Guid? openItemId;
    private bool newMenuOpen;
    private bool switcherOpen;
    private FigureDataSource? fixedSource;

    /// <summary>Most recently opened item first; survives switching between items, not a restart.</summary>
    private readonly List<Guid> recentItemIds = [];

    // ----- Lifecycle -----

    protected override void OnInitialized()
    {
        Store.Changed += OnStoreChanged;
        EditService.HistoryChanged += OnHistoryChanged;
    }

    public void Dispose()
    {
        Store.Changed -= OnStoreChanged;
        EditService.HistoryChanged -= OnHistoryChanged;
    }

    private void OnStoreChanged(object? sender, EventArgs e)
    {
        // If the open item has been removed from the store, the view falls back to the gallery
        // rather than keeping an id that resolves to nothing.
        if (openItemId is { } id && Store.GetById(id) is null)
            openItemId = null;
        recentItemIds.RemoveAll(recentId => Store.GetById(recentId) is null);
        // The event may not arrive on the renderer's context, so the re-render is marshalled
        // through InvokeAsync and the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        // Only edits made while this is the shell's active view bump the open item's modified
        // time.
        if (openItemId is { } id && Shell?.ActiveViewKey == "analysis")
            Store.Touch(id);
    }

    // ----- State -----

    private AnalysisItem? OpenItem => openItemId is { } id ? Store.GetById(id) : null;
    private List<AnalysisItem> AllItems => Store.State.Items;

    /// <summary>
    /// Blank or whitespace-only search returns the store's own list, not a copy. Otherwise the
    /// trimmed text is matched case-insensitively as a substring of each display name.
    /// </summary>
    private List<AnalysisItem> FilteredItems => string.IsNullOrWhiteSpace(searchText)
        ? AllItems
        : AllItems.Where(item => ItemName(item).Contains(searchText.Trim(),
            StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Falls back to a placeholder chosen by kind when the entity has no label.
    /// </summary>
    private string ItemName(AnalysisItem item) => item.Entity.GetFirstLabel(MetadataContext,
        item.Kind == AnalysisItemKind.Figure ? "Untitled figure" : "Untitled workbook");

    /// <summary>
    /// Takes the first property value that is a workbook definition, or null when there is none;
    /// MetaLine then labels the item a document workbook.
    /// </summary>
    private static WorkbookDefinition? WorkbookOf(AnalysisItem item) =>
        item.Entity.Properties.Select(p => p.Value).OfType<PropertyWorkbookDefinition>().FirstOrDefault()?.Value;

    private string CountText
    {
        get
        {
            int figures = AllItems.Count(item => item.Kind == AnalysisItemKind.Figure);
            // Every item that is not a figure counts as a workbook, so 3 items holding 1 figure
            // give "1 figure, 2 workbooks".
            int workbooks = AllItems.Count - figures;
            string figuresText = figures == 1 ? "1 figure" : $"{figures} figures";
            string workbooksText = workbooks == 1 ? "1 workbook" : $"{workbooks} workbooks";
            return $"{figuresText}, {workbooksText}";
        }
    }

    private string MetaLine(AnalysisItem item)
    {
        string kind = item.Kind == AnalysisItemKind.Figure
            ? "Figure"
            : WorkbookOf(item)?.Layout == WorkbookLayout.Dashboard ? "Dashboard workbook" : "Document workbook";
        return $"{kind}, edited {RelativeTime(item.ModifiedAt)}";
    }

    private static string RelativeTime(DateTimeOffset at)
    {
        TimeSpan elapsed = DateTimeOffset.UtcNow - at;
        if (elapsed < TimeSpan.FromMinutes(1))
            return "just now";
        // Everything past the first minute compares local calendar dates, not elapsed hours. A gap
        // of 2 to 6 days reads "N days ago", 7 to 13 days reads "last week", and anything older
        // shows the date.
        DateTime day = at.ToLocalTime().Date;
        DateTime today = DateTime.Now.Date;
        if (day == today)
            return "today";
        if (day == today.AddDays(-1))
            return "yesterday";
        int days = (int)(today - day).TotalDays;
        if (days < 7)
            return $"{days} days ago";
        if (days < 14)
            return "last week";
        return at.ToLocalTime().ToString("d MMM yyyy");
    }

    private int NameHash(AnalysisItem item)
    {
        // Polynomial hash of the display name, kept in 0..996 by the modulo. For the name "A" it
        // gives (7*31+65)%997 = 282. The result depends only on the name.
        int hash = 7;
        foreach (char c in ItemName(item))
            hash = (hash * 31 + c) % 997;
        return hash;
    }

    /// <summary>A data source fixed at the current dataset's file and record; rebuilt when the loaded
    /// frame changes.</summary>
    private FigureDataSource? FixedSource
    {
        get
        {
            DataFrameContext? context = DataFileService.DataFrameContext;
            if (context is null)
            {
                fixedSource = null;
                return null;
            }
            // The cached source is reused until the loaded frame's id changes, so repeated renders
            // do not rebuild it. With no frame loaded, the cache is cleared.
            if (fixedSource is null || fixedSource.EntityId != context.Frame.Id)
            {
                // FileId falls back to the frame id when the frame has no file id, and Name falls
                // back to the parquet file name when the frame has no label.
                fixedSource = new FigureDataSource
                {
                    EntityId = context.Frame.Id,
                    ShapeUri = "https://datadocumentation.org/ns/datadoc#DataFrame",
                    RecordId = DataFileService.CatalogRecord?.Id ?? Guid.Empty,
                    FrameId = context.Frame.Id,
                    FileId = context.Frame.GetFileId(MetadataContext) ?? context.Frame.Id,
                    Name = context.Frame.GetFirstLabel(MetadataContext,
                        Path.GetFileName(DataFileService.ParquetFileName ?? "")),
                };
            }
            return fixedSource;
        }
    }

    private Guid RecordId => DataFileService.CatalogRecord?.Id ?? Guid.Empty;

    // ----- Mutations -----

    private async Task CreateFigure()
    {
        if (!await CanEditStoreAsync()) return;
        // created is assigned inside the command's action, so opening it afterwards depends on
        // Execute having already run that action.
        AnalysisItem? created = null;
        EditService.Execute(new GenericEditCommand(() => created = Store.AddFigure()));
        OpenExisting(created!.Id);
    }

    private async Task CreateWorkbook()
    {
        if (!await CanEditStoreAsync()) return;
        AnalysisItem? created = null;
        EditService.Execute(new GenericEditCommand(() => created = Store.AddWorkbook()));
        OpenExisting(created!.Id);
    }

    private async Task<bool> CanEditStoreAsync()
    {
        // The New menu closes whether or not editing is allowed.
        newMenuOpen = false;
        if (!Store.IsReadOnly) return true;
        await DialogService.ShowWarningAsync(
            Store.LoadWarning ?? "The analysis state could not be read.", "Analysis unavailable");
        return false;
    }

    /// <summary>Opens an item directly.</summary>
    public void ShowItem(Guid itemId)
    {
        // Ids not in the store are ignored. Because the method is public and may run outside a UI
        // event, it re-renders explicitly.
        if (Store.GetById(itemId) is null) return;
        OpenExisting(itemId);
        StateHasChanged();
    }

    // ----- Navigation -----

    private void OpenExisting(Guid itemId)
    {
        openItemId = itemId;
        newMenuOpen = false;
        switcherOpen = false;
        switcherSearchText = string.Empty;
        // Keeps a move-to-front list of at most five ids with no duplicates. With [A,B,C,D,E],
        // opening C gives [C,A,B,D,E], and opening F gives [F,A,B,C,D].
        recentItemIds.Remove(itemId);
        recentItemIds.Insert(0, itemId);
        if (recentItemIds.Count > 5)
            recentItemIds.RemoveRange(5, recentItemIds.Count - 5);
    }

    private void BackToGallery()
    {
        openItemId = null;
        newMenuOpen = false;
        switcherOpen = false;
    }

    private async Task DeleteItemAsync(AnalysisItem item)
    {
        DialogResult result = await DialogService.ShowConfirmationAsync(
            $"Delete \"{ItemName(item)}\"? This cannot be undone.");
        if (result.Cancelled) return;
        // Removal runs as an edit command. The open item is reset here only when it is the one
        // deleted.
        EditService.Execute(new GenericEditCommand(() => Store.Remove(item.Id)));
        if (openItemId == item.Id)
            openItemId = null;
    }

    private List<AnalysisItem> SwitcherItems(AnalysisItemKind kind)
    {
        IEnumerable<AnalysisItem> items = AllItems.Where(item => item.Kind == kind);
        // Unlike the gallery search, the switcher always filters to a single kind and returns a
        // new list.
        if (!string.IsNullOrWhiteSpace(switcherSearchText))
        {
            items = items.Where(item => ItemName(item).Contains(switcherSearchText.Trim(),
                StringComparison.OrdinalIgnoreCase));
        }
        return items.ToList();
    }

    private List<AnalysisItem> RecentItems => string.IsNullOrWhiteSpace(switcherSearchText)
        ? recentItemIds.Select(Store.GetById).OfType<AnalysisItem>().Take(3).ToList()
        : [];
}
