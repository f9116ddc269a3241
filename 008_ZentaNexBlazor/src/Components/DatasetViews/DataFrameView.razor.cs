using BlazorDatasheet;
using BlazorDatasheet.Core.Data;
using BlazorDatasheet.Core.Formats;
using BlazorDatasheet.DataStructures.Geometry;
using BlazorDatasheet.Menu;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor.Datasheet;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
using Microsoft.JSInterop;
using Serilog;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

using ThemeMode = Renbetra.Data.CommandContracts.Options.ThemeMode;
namespace ZentaNex.Blazor.Components.DatasetViews;

/// <summary>
/// Blazor component for viewing a data frame.
/// </summary>
public partial class DataFrameView : ComponentBase, IDisposable, IAsyncDisposable
{
    static readonly TimeSpan ScrollDebounceDelay = TimeSpan.FromMilliseconds(150);
    DataFrameMatrixDataStore? _dataLoader = null;
    BlazorDatasheet.Datasheet? dataFrameDatasheet = null;
    ElementReference _scrollContainer;
    IJSObjectReference? _dataFrameViewModule;
    bool _pendingInitialLoad;
    IDataFrameViewSource? _builtSource;
    CancellationTokenSource? _scrollDebounceCts;

    [Inject]
    public IPreferencesService? PreferencesService { get; set; }

    [Inject]
    public IThemeService? ThemeService { get; set; }

    [Inject]
    public required IDataGetterService DataGetterService { get; set; }

    [Inject]
    public required IJSRuntime JSRuntime { get; set; }

    /// <summary>
    /// Gets or sets the data frame managed source.
    /// </summary>
    [Parameter]
    public IDataFrameViewSource? Source { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the view should fill its parent instead of using viewport-based heights.
    /// </summary>
    [Parameter]
    public bool FillContainer { get; set; }

    /// <summary>
    /// Gets or sets a custom options button placed in the shared toolbar section.
    /// </summary>
    [Parameter]
    public RenderFragment<DataFrameView>? OptionsTemplate { get; set; }

    /// <summary>
    /// The fixed height subtracts 41px and 57px from the viewport height when the view is not
    /// filling its parent.
    /// </summary>
    private string RootStyle => FillContainer
        ? "flex: 1 1 0; min-height: 0;"
        : "height: calc(100vh - 41px - 57px);";

    private string ScrollHeight => FillContainer
        ? "100%"
        : "calc(100vh - 41px - 57px)";

    public UserPreferences? UserPreferences { get; set; }
    bool systemPrefersDark;

    /// <summary>
    /// Unknown or missing themes fall back to the grid's default theme instead of light or dark.
    /// </summary>
    public string SheetsTheme => UserPreferences?.Theme switch
    {
        ThemeMode.Dark => "dark",
        ThemeMode.Light => "light",
        ThemeMode.System => systemPrefersDark ? "dark" : "light",
        _ => "default"
    };

    protected override async Task OnInitializedAsync()
    {
        if (PreferencesService != null)
        {
            UserPreferences = await PreferencesService.GetUserPreferences();

            // The system theme is only queried when the user chose System, because it is the only
            // mode whose sheet theme depends on it.
            if (UserPreferences?.Theme == ThemeMode.System && ThemeService != null)
            {
                systemPrefersDark = await ThemeService.IsSystemDarkAsync();
            }
        }
    }

    /// <summary>
    /// Called after component parameters have been set.
    /// </summary>
    /// <returns></returns>
    protected override async Task OnParametersSetAsync()
    {
        // Rebuild only when the data source changes, not when the parent
        // component re-renders with an unchanged Source reference.
        if (ReferenceEquals(Source, _builtSource))
        {
            return;
        }

        _builtSource = Source;
        await BuildDatasheets();
        ReRenderDatasheets();
        StateHasChanged();
    }

    public Sheet? DataFrameSheet { get; set; }

    #region Public API

    /// <summary>
    /// Sets the data frame to show values.
    /// </summary>
    public Task SetDataFrameShowValues() => ApplyDisplayChangeAsync(p => p.DataFrameDisplay = DataFrameDisplayType.ShowValues);

    /// <summary>
    /// Sets the data frame to show labels instead of values.
    /// </summary>
    public Task SetDataFrameShowLabels() => ApplyDisplayChangeAsync(p => p.DataFrameDisplay = DataFrameDisplayType.ShowLabels);

    /// <summary>
    /// Sets the data frame to show both values and labels.
    /// </summary>
    public Task SetDataFrameShowValuesAndLabels() => ApplyDisplayChangeAsync(p => p.DataFrameDisplay = DataFrameDisplayType.ShowValuesAndLabels);

    /// <summary>
    /// Sets the data frame to show column headers with the column name only (e.g. P32).
    /// </summary>
    public Task SetDataFrameHeaderShowNames() => ApplyDisplayChangeAsync(p => p.DataFrameColumnHeaderDisplay = DataFrameColumnHeaderDisplayType.ShowNames);

    /// <summary>
    /// Sets the data frame to show column headers with the label only (e.g. DEGREE thru
    /// identifies the highest degree or level of school you have...).
    /// </summary>
    public Task SetDataFrameHeaderShowLabels() => ApplyDisplayChangeAsync(p => p.DataFrameColumnHeaderDisplay = DataFrameColumnHeaderDisplayType.ShowLabels);

    /// <summary>
    /// Sets the data frame to show column headers with both the column name and label
    /// (e.g. P32 (DEGREE thru identifies the highest degree or level of school you have...)).
    /// </summary>
    public Task SetDataFrameHeaderShowNamesAndLabels() => ApplyDisplayChangeAsync(p => p.DataFrameColumnHeaderDisplay = DataFrameColumnHeaderDisplayType.ShowNamesAndLabels);

    /// <summary>
    /// Sets whether user-defined missing values should render as blanks in data grid cells.
    /// </summary>
    public Task SetDataFrameShowMissingValuesAsBlanks(bool showAsBlanks) => ApplyDisplayChangeAsync(p => p.ShowMissingValuesAsBlanks = showAsBlanks);

    private async Task ApplyDisplayChangeAsync(Action<UserPreferences> change)
    {
        // Without loaded preferences a change could be neither applied nor saved, so the request
        // is ignored.
        if (PreferencesService == null || UserPreferences == null)
        {
            return;
        }

        // The change is saved before the rebuild, so the saved preferences match what is shown
        // even if the rebuild then stops early.
        change(UserPreferences);
        await PreferencesService.SaveUserPreferences(UserPreferences);
        await BuildDatasheets();
        ReRenderDatasheets();
        StateHasChanged();
    }

    #endregion


    /// <summary>
    /// Builds the datasheets and associated UI.
    /// </summary>
    /// <returns></returns>
    public async Task BuildDatasheets()
    {
        // With no preferences service or no loaded preferences there is no display mode to build
        // from, so nothing changes.
        if (PreferencesService == null || UserPreferences == null)
        {
            return;
        }

        if (Source == null)
        {
            // Clearing the source drops the loader and the sheet so that the markup stops
            // rendering the grid.
            DisposeDataLoader();
            DataFrameSheet = null;
            ReRenderDatasheets();
            StateHasChanged();
            return;
        }

        // Get data frame summary
        var frameSummary = await Source!.GetColumnHeadersAsync();

        int numColumns = frameSummary.Count;

        // Should we show value as labels
        bool showValueAsLabels = UserPreferences!.DataFrameDisplay == DataFrameDisplayType.ShowLabels
            || UserPreferences!.DataFrameDisplay == DataFrameDisplayType.ShowValuesAndLabels;

        // Should we show actual values
        bool showValues = UserPreferences!.DataFrameDisplay == DataFrameDisplayType.ShowValues
            || UserPreferences!.DataFrameDisplay == DataFrameDisplayType.ShowValuesAndLabels;

        long numRows = Source!.RecordCount;
        Log.Debug("Building DataFrameSheet with {Rows} rows and {Cols} columns", numRows, numColumns);

        // The row count is narrowed to int for the sheet, so a RecordCount above int.MaxValue
        // would not survive the cast.
        DataFrameSheet = new Sheet((int)numRows, numColumns);
        // The old loader is released before the new one is created so its OnDataLoaded handler is
        // detached and cannot refresh the view with stale cells.
        DisposeDataLoader();

        _dataLoader = new DataFrameMatrixDataStore(
            Source,
            frameSummary,
            DataGetterService,
            DataFrameSheet,
            UserPreferences.ShowMissingValuesAsBlanks,
            showValues,
            showValueAsLabels,
            InvokeAsync);
        _dataLoader.OnDataLoaded += OnDataLoaded;

        // Headings and formats are applied as one batch with history paused, so the setup neither
        // redraws for each column nor leaves undo entries on a read-only sheet.
        DataFrameSheet.BatchUpdates();
        DataFrameSheet.Commands.PauseHistory();

        // Add column headings from the frame summary so no header requests are needed.
        int c = 0;
        foreach (var frameColumn in frameSummary)
        {
            // A null label becomes empty, so Labels mode shows a blank heading and NamesAndLabels
            // shows "Name ()".
            string label = frameColumn.Label ?? string.Empty;
            string headerText = UserPreferences.DataFrameColumnHeaderDisplay switch
            {
                DataFrameColumnHeaderDisplayType.ShowNames => frameColumn.Name,
                DataFrameColumnHeaderDisplayType.ShowLabels => label,
                DataFrameColumnHeaderDisplayType.ShowNamesAndLabels =>
                    $"{frameColumn.Name} ({label})",
                _ => frameColumn.Name
            };
            DataFrameSheet.Columns.SetHeadings(c, c, headerText);
            c++;
        }

        // Both formats are attached to the whole sheet and consult the loader for each cell, so
        // they stay correct as more regions load without being applied again.
        DataFrameSheet.ConditionalFormats.Apply(new AllRegion(), new MissingValueConditionalFormat(_dataLoader.IsMissing));
        DataFrameSheet.ConditionalFormats.Apply(new AllRegion(), new LoadingCellConditionalFormat(_dataLoader.IsLoading));

        DataFrameSheet.EndBatchUpdates();
        DataFrameSheet.Commands.ResumeHistory();

        // The visible cells are not loaded here; the load waits for the next render, when the
        // scroll container and the JS module exist and can be measured.
        _pendingInitialLoad = true;
        await Task.CompletedTask;
    }

    void ReRenderDatasheets()
    {
        dataFrameDatasheet?.ForceReRender();
    }

    void OnDataLoaded()
    {
        // The loader may raise this off the renderer's context, so the refresh is marshalled
        // through InvokeAsync before the grid is touched.
        InvokeAsync(() =>
        {
            dataFrameDatasheet?.RefreshView();
            dataFrameDatasheet?.ForceReRender();
            StateHasChanged();
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_dataFrameViewModule == null)
        {
            _dataFrameViewModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/ZentaNex.Blazor/js/dataFrameView.js");
        }

        // The flag stays set until a pass actually runs; a false result (module not loaded, sheet
        // or loader missing, or a zero-sized container) leaves it set so the next render retries
        // the first load.
        if (_pendingInitialLoad)
        {
            if (await EnsureVisibleDataLoadedAsync())
            {
                _pendingInitialLoad = false;
            }
        }
    }

    async Task OnDataFrameScroll()
    {
        // Each scroll event cancels and replaces the pending delay, so only the last event in a
        // 150 ms burst reaches the load. A cancelled delay returns quietly without loading.
        _scrollDebounceCts?.Cancel();
        _scrollDebounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _scrollDebounceCts = cts;
        try
        {
            await Task.Delay(ScrollDebounceDelay, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // This runs only once the delay has finished without being superseded by a newer scroll
        // event.
        await EnsureVisibleDataLoadedAsync();
    }

    async Task<bool> EnsureVisibleDataLoadedAsync()
    {
        if (_dataFrameViewModule == null || DataFrameSheet == null || _dataLoader == null || Source == null)
        {
            return false;
        }

        var metrics = await _dataFrameViewModule.InvokeAsync<ScrollMetrics>(
            "getScrollMetrics",
            _scrollContainer);

        // A zero-sized container, for example before layout or while hidden, would turn into a
        // meaningless visible region, so this returns false and lets the caller try again later.
        if (metrics.ClientWidth <= 0 || metrics.ClientHeight <= 0)
        {
            return false;
        }

        // Handle metadata-only frames (no columns)
        if (DataFrameSheet.NumRows <= 0 || DataFrameSheet.NumCols <= 0)
        {
            // With zero rows or columns the clamps below would get an upper bound of -1, so an
            // empty sheet is treated as already loaded and no region is requested.
            return true;
        }

        // Calculate visible region
        double viewTop = Math.Max(0.0, metrics.ScrollTop - DataFrameSheet.Columns.HeadingHeight);
        double viewLeft = Math.Max(0.0, metrics.ScrollLeft - DataFrameSheet.Rows.HeadingWidth);
        double viewBottom = viewTop + metrics.ClientHeight;
        double viewRight = viewLeft + metrics.ClientWidth;

        // Each index is clamped to the sheet bounds because a pixel offset past the last row or
        // column may map outside it.
        int firstVisibleRow = Math.Clamp(
            DataFrameSheet.Rows.GetRowIndex(viewTop),
            0,
            DataFrameSheet.NumRows - 1);
        int lastVisibleRow = Math.Clamp(
            DataFrameSheet.Rows.GetRowIndex(viewBottom),
            0,
            DataFrameSheet.NumRows - 1);
        int firstVisibleCol = Math.Clamp(
            DataFrameSheet.Columns.GetColumnIndex(viewLeft),
            0,
            DataFrameSheet.NumCols - 1);
        int lastVisibleCol = Math.Clamp(
            DataFrameSheet.Columns.GetColumnIndex(viewRight),
            0,
            DataFrameSheet.NumCols - 1);

        // Load extra rows and columns beyond the visible edge so cells
        // ready by the time the user reveals them.
        const int rowOverscan = 100;
        // Overscan reaches at least one column even when the source reports zero or a negative
        // value. For example, with visible columns 10..14 and ColumnOverscan 3, columns 5..17 are
        // requested, bounded by NumCols - 1.
        int columnOverscan = Math.Max(1, Source.ColumnOverscan);

        // Load extra rows above because we scroll up so often
        firstVisibleRow = Math.Max(0, firstVisibleRow - 20);

        // Load extra rows below the view so it's ready when scrolling down
        lastVisibleRow = Math.Min(DataFrameSheet.NumRows - 1, lastVisibleRow + rowOverscan);

        // Load extra columns to the left because we usually scroll down and right
        firstVisibleCol = Math.Max(0, firstVisibleCol - 5);

        // Load extra columns to the right so it will be ready
        lastVisibleCol = Math.Min(DataFrameSheet.NumCols - 1, lastVisibleCol + columnOverscan);


        await _dataLoader.EnsureLoadedAsync(
            new Region(firstVisibleRow, lastVisibleRow, firstVisibleCol, lastVisibleCol));

        return true;
    }

    void DisposeDataLoader()
    {
        if (_dataLoader != null)
        {
            _dataLoader.OnDataLoaded -= OnDataLoaded;
            _dataLoader.Dispose();
            _dataLoader = null;
        }
    }

    /// <summary>
    /// The pending debounce is cancelled first so a delay that is still running ends without
    /// loading into a loader that has been disposed.
    /// </summary>
    public void Dispose()
    {
        _scrollDebounceCts?.Cancel();
        _scrollDebounceCts?.Dispose();
        _scrollDebounceCts = null;
        DataFrameSheet = null;
        DisposeDataLoader();
        dataFrameDatasheet = null;
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // The JS module is released only on the async path because disposing a JS object reference
        // needs an await.
        if (_dataFrameViewModule != null)
        {
            await _dataFrameViewModule.DisposeAsync();
            _dataFrameViewModule = null;
        }
    }

    private sealed class ScrollMetrics
    {
        [JsonPropertyName("scrollTop")]
        public double ScrollTop { get; set; }

        [JsonPropertyName("scrollLeft")]
        public double ScrollLeft { get; set; }

        [JsonPropertyName("clientWidth")]
        public double ClientWidth { get; set; }

        [JsonPropertyName("clientHeight")]
        public double ClientHeight { get; set; }
    }


    /// <summary>
    /// Radio items also report unchecking; only a true value applies a mode, so turning off one
    /// radio does not switch modes on its own.
    /// </summary>
    private async Task SetDataFrameHeaderShowLabels(bool? isChecked)
    {
        if (isChecked == true)
        {
            await SetDataFrameHeaderShowLabels();
        }
    }

    private async Task SetDataFrameHeaderShowNames(bool? isChecked)
    {
        if (isChecked == true)
        {
            await SetDataFrameHeaderShowNames();
        }
    }

    private async Task SetDataFrameHeaderShowNamesAndLabels(bool? isChecked)
    {
        if (isChecked == true)
        {
            await SetDataFrameHeaderShowNamesAndLabels();
        }
    }

    private async Task SetDataFrameShowLabels(bool? isChecked)
    {
        if (isChecked == true)
        {
            await SetDataFrameShowLabels();
        }
    }

    private async Task SetDataFrameShowValues(bool? isChecked)
    {
        if (isChecked == true)
        {
            await SetDataFrameShowValues();
        }
    }

    private async Task SetDataFrameShowValuesAndLabels(bool? isChecked)
    {
        if (isChecked == true)
        {
            await SetDataFrameShowValuesAndLabels();
        }
    }

    private async Task SetDataFrameShowMissingValuesAsBlanks(bool? isChecked)
    {
        // An indeterminate (null) checkbox state counts as unchecked.
        await SetDataFrameShowMissingValuesAsBlanks(isChecked.GetValueOrDefault());
    }
}
