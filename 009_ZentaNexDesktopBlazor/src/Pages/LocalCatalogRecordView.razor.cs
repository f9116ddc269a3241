/*
 * Hosts the open data file's variables, data grid, metadata editor, curation and analysis views,
 * rendering all five at once and hiding every one except the host whose key matches the shell's
 * active view, so each view keeps its component state across switches. Initialization subscribes
 * to file, progress, navigation and edit-history events, and Dispose removes the same handlers.
 * Those handlers re-render through InvokeAsync and use the component references captured during
 * rendering to focus a variable, pick a metadata topic or field, or show an analysis item. Nothing
 * is rendered until preferences, a data frame, a file configuration and a Parquet file name are
 * all present.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Serilog;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Components.DatasetViews;
using ZentaNex.Blazor.Components.Variables;
using ZentaNex.Blazor.Datasheet;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Controls;
using ZentaNex.DesktopBlazor.DatasetViews;
using ZentaNex.DesktopBlazor.Services;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.DesktopBlazor.Pages;

public class LocalCatalogRecordView : ComponentBase, IDisposable
{
    /// <summary>
    /// The Id values are the same strings that activeMetadataTabId and the stored SelectedTabId
    /// preference hold.
    /// </summary>
    private static readonly (string Id, string Label)[] MetadataTabs =
    [
        ("metadata-tab", "Dataset Information"),
        ("variables-tab", "Variables")
    ];
    /// <summary>
    /// Only ever "metadata-tab" or "variables-tab": both writers map any other value to
    /// "metadata-tab".
    /// </summary>
    private string activeMetadataTabId = "metadata-tab";

    private EagerDataFrameViewSource? dataFrameViewSource;
    /// <summary>
    /// Holds the DataFrameContext that the cached source was built from. DataFrameViewSource
    /// compares it by reference, and setting it to null forces a rebuild on the next read.
    /// </summary>
    private object? dataFrameViewSourceContext;
    /// <summary>
    /// These references are set by the reference captures in BuildRenderTree and stay null until
    /// the first full render, so every handler checks them before use.
    /// </summary>
    private VariablesView? variablesView;
    private AnalysisView? analysisView;
    private LocalCatalogRecordMetadataEditor? metadataEditor;

    public bool IsDebug { get; }
    public bool IsDeveloperModeEnabled { get; set; } = false;

    [Inject]
    public IPreferencesService? PrefService { get; set; }

    [Inject]
    public IInteractionService? InteractionService { get; set; }

    [Inject]
    public required MetadataContext MetadataContext { get; set; }

    [Inject]
    public required DataFileService DataFileService { get; set; }

    [Inject]
    public required ZentaNex.Blazor.Services.ProgressService ProgressService { get; set; }

    [Inject]
    public required ViewNavigationService ViewNavigation { get; set; }

    [Inject]
    public required AnalysisStateStore AnalysisStore { get; set; }

    [Inject]
    public required EditService EditService { get; set; }

    [Inject]
    public required IDialogService DialogService { get; set; }

    [Inject]
    public required ZentaNex.Blazor.Services.IToastService ToastService { get; set; }

    [CascadingParameter]
    public Shell? Shell { get; set; }

    /// <summary>
    /// Rebuilds the view source when the data frame context object changes or after an edit, so
    /// the headings show changed labels while repeated renders reuse one source. It is cleared
    /// when no file is open.
    /// </summary>
    private EagerDataFrameViewSource? DataFrameViewSource
    {
        get
        {
            // With no open frame the cache is emptied, so a file opened later always gets a new
            // source.
            if (DataFileService.DataFrameContext is null)
            {
                dataFrameViewSource = null;
                dataFrameViewSourceContext = null;
                return null;
            }
            // This compares references, so a rebuild happens only for a different context instance
            // or after OnHistoryChanged has nulled the remembered context.
            if (dataFrameViewSourceContext != DataFileService.DataFrameContext)
            {
                dataFrameViewSource = new EagerDataFrameViewSource(
                    DataFileService.DataFrameContext,
                    DataFileService.ValueLabelsById,
                    DataFileService.ColumnsByName);
                dataFrameViewSourceContext = DataFileService.DataFrameContext;
            }
            return dataFrameViewSource;
        }
    }

    /// <summary>
    /// Marks the last statistics refresh started by UpdateState and limits refreshes to one per 400
    /// ms while background work is running.
    /// </summary>
    private DateTime _lastStatisticsRefresh = DateTime.MinValue;

    protected override async Task OnInitializedAsync()
    {
        Log.Debug("LocalCatalogRecordView.OnInitializedAsync called");
        // Either missing service stops initialization before any handler is attached. Dispose then
        // only removes handlers that were never added, which has no effect on a C# event.
        if (PrefService == null || MetadataContext == null)
        {
            Log.Error("App or MetadataContext is null in LocalCatalogRecordView");
            return;
        }
        else
        {
            Log.Debug("LocalCatalogRecordView initialized successfully");
        }

        DataFileService.FileOpened += UpdateState;
        DataFileService.FileClosed += UpdateState;
        DataFileService.FileSettingsChanged += OnFileSettingsChanged;
        ProgressService.DatasetProgressChanged += UpdateState;
        ViewNavigation.VariableFocusRequested += OnVariableFocusRequested;
        ViewNavigation.MetadataTopicRequested += OnMetadataTopicRequested;
        ViewNavigation.MetadataFieldRequested += OnMetadataFieldRequested;
        EditService.HistoryChanged += OnHistoryChanged;
        // The stored tab id is read once. Any value other than "variables-tab", null included,
        // falls back to the metadata tab.
        UserPreferences preferences = await PrefService.GetUserPreferences();
        activeMetadataTabId = preferences.SelectedTabId == "variables-tab"
            ? "variables-tab"
            : "metadata-tab";

        // Embedded profiles are loaded only when the shared context has none yet.
        if (MetadataContext.Profiles.Count == 0)
        {
            MetadataContext.LoadEmbedded();
        }
    }

    public void Dispose()
    {
        // These lines detach exactly the handlers attached in OnInitializedAsync, so the
        // longer-lived services stop calling into this component once it is gone.
        DataFileService.FileOpened -= UpdateState;
        DataFileService.FileClosed -= UpdateState;
        DataFileService.FileSettingsChanged -= OnFileSettingsChanged;
        ProgressService.DatasetProgressChanged -= UpdateState;
        ViewNavigation.VariableFocusRequested -= OnVariableFocusRequested;
        ViewNavigation.MetadataTopicRequested -= OnMetadataTopicRequested;
        ViewNavigation.MetadataFieldRequested -= OnMetadataFieldRequested;
        EditService.HistoryChanged -= OnHistoryChanged;
    }

    /// <summary>
    /// An edit made outside the variables view's own editor (a curation fix, its undo, an edit in
    /// the Library, which may be open over the variables view) reloads the view's variables from
    /// the catalogue, as a change to the frame's variables does, so its list and profile show the
    /// changed labels. Any edit gives the data view a new source, so its headings show changed
    /// variable labels.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs args) =>
        _ = InvokeAsync(async () =>
        {
            // Clearing the remembered context makes the next read of DataFrameViewSource build a
            // new source even though the frame context object is the same.
            dataFrameViewSourceContext = null;
            StateHasChanged();
            // The reload is skipped only while the variables view is active and no Library dialog
            // is open. A null Shell makes the first test true, so the view is refreshed.
            if (variablesView is not null && (Shell?.ActiveViewKey != "variables" || Shell.IsLibraryDialogOpen))
            {
                await variablesView.RefreshCatalogAsync();
            }
        });

    /// <summary>
    /// This only re-renders; a settings change leaves the cached view source in place.
    /// </summary>
    private void OnFileSettingsChanged(object? sender, EventArgs args) =>
        _ = InvokeAsync(StateHasChanged);

    private void OnVariableFocusRequested(object? sender, Guid columnId)
    {
        _ = InvokeAsync(async () =>
        {
            // The view switch and render run before FocusVariableAsync, so focus goes to a
            // variables host that is already shown.
            if (Shell is not null)
            {
                await Shell.SetActiveViewAsync("variables");
            }

            StateHasChanged();
            if (variablesView is not null)
            {
                await variablesView.FocusVariableAsync(columnId);
            }
        });
    }

    /// <summary>
    /// The variables view calls this through its OnCreateFigure callback.
    /// </summary>
    private async Task OnExploreCreateFigureAsync(ExploreFigureRequest request)
    {
        // A read-only store shows its load warning, or a default text when there is none, and adds
        // nothing.
        if (AnalysisStore.IsReadOnly)
        {
            await DialogService.ShowWarningAsync(AnalysisStore.LoadWarning ?? "The analysis state could not be read.",
                "Analysis unavailable");
            return;
        }
        ZentaNex.DesktopBlazor.Services.AnalysisItem? created = null;
        // Running AddFigure inside a GenericEditCommand records it in edit history. created is
        // assigned only inside the lambda, so it stays null if the command does not run it or
        // AddFigure returns null.
        EditService.Execute(new GenericEditCommand(() =>
            created = AnalysisStore.AddFigure(request.Definition, request.Title)));
        if (created is null)
        {
            return;
        }
        if (request.Open)
        {
            if (Shell is not null)
            {
                await Shell.SetActiveViewAsync("analysis");
            }
            // Rendering first makes the analysis host visible before ShowItem. analysisView is
            // null only if that host has never rendered.
            StateHasChanged();
            analysisView?.ShowItem(created.Id);
        }
        else
        {
            ToastService.ShowSuccess($"Saved \"{request.Title}\" to Analysis.");
        }
    }

    private void OnMetadataTopicRequested(object? sender, string topic)
    {
        _ = InvokeAsync(async () =>
        {
            if (Shell is not null)
            {
                await Shell.SetActiveViewAsync("metadata");
            }
            // A null topic leaves the editor's current topic as it is.
            if (topic is not null && metadataEditor is not null)
            {
                metadataEditor.SelectedTopic = topic;
            }
            StateHasChanged();
        });
    }

    private void OnMetadataFieldRequested(object? sender, string propertyUri)
    {
        _ = InvokeAsync(async () =>
        {
            if (Shell is not null)
            {
                await Shell.SetActiveViewAsync("metadata");
            }
            metadataEditor?.ShowField(propertyUri);
            StateHasChanged();
        });
    }

    private void UpdateState(object? sender, EventArgs args) =>
        _ = Task.Run(async () =>
        {
            await InvokeAsync(StateHasChanged);
            // With no open frame or no rendered variables view, there are no statistics to
            // refresh.
            if (DataFileService.DataFrameContext is null || variablesView is null)
            {
                return;
            }
            // While background work reports a total, events closer than 400 ms to the last refresh
            // are dropped. For example, events at 0, 150 and 450 ms refresh at 0 and 450 only.
            // With no total, every event refreshes.
            if (ProgressService.BackgroundWorkTotal is not null &&
                DateTime.UtcNow - _lastStatisticsRefresh < TimeSpan.FromMilliseconds(400d))
            {
                return;
            }
            _lastStatisticsRefresh = DateTime.UtcNow;
            await InvokeAsync(() => variablesView.RefreshStatisticsAsync());
        });

    /// <summary>
    /// Inactive views are only hidden by CSS class, never removed. With no shell, every host gets
    /// the hidden class.
    /// </summary>
    private string ViewHostClass(string viewKey) => Shell?.ActiveViewKey == viewKey
        ? "view-host"
        : "view-host-hidden";

    private string SubHostClass(string tabId) => ActiveMetadataTabId == tabId
        ? "view-host"
        : "view-host-hidden";

    private string ActiveMetadataTabId => activeMetadataTabId;

    private async Task RecordActiveTabId(string tabId)
    {
        // The id is normalized the same way as on load, re-rendered at once and then written back
        // into the stored preferences.
        activeMetadataTabId = tabId == "variables-tab" ? "variables-tab" : "metadata-tab";
        StateHasChanged();

        if (PrefService is not null)
        {
            UserPreferences preferences = await PrefService.GetUserPreferences();
            preferences.SelectedTabId = activeMetadataTabId;
            PrefService.SaveUserPreferences(preferences);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until a file with a frame, a configuration and a Parquet name is open, the tree is empty
        // and the captured references keep whatever values they last had.
        if (PrefService is null || DataFileService.DataFrameContext is null || DataFileService.DataFileConfiguration is null)
        {
            return;
        }
        if (DataFileService.ParquetFileName is null)
        {
            return;
        }

        // Sequence numbers are fixed literals, so the renderer matches each host across renders.
        // New entries need unique numbers that keep ascending in source order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ViewHostClass("variables"));
        builder.OpenComponent<VariablesView>(2);
        builder.AddComponentParameter(3, "DataFrameContext", DataFileService.DataFrameContext);
        builder.AddComponentParameter(4, "OrgId", Guid.Empty);
        // Without a catalog record, Guid.Empty is passed as the record id.
        builder.AddComponentParameter(5, "RecordId", DataFileService.CatalogRecord?.Id ?? Guid.Empty);
        builder.AddComponentParameter(6, "Languages", DataFileService.CatalogRecord?.Languages);
        builder.AddComponentParameter(7, "OnCreateFigure",
            EventCallback.Factory.Create<ExploreFigureRequest>(this, OnExploreCreateFigureAsync));
        builder.AddComponentReferenceCapture(8, reference => variablesView = (VariablesView)reference);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n\r\n");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", ViewHostClass("data"));
        builder.OpenComponent<DataFrameView>(12);
        // Reading the property here reuses the cached source unless the frame context changed or
        // an edit cleared it.
        builder.AddComponentParameter(13, "Source", (IDataFrameViewSource?)DataFrameViewSource);
        builder.AddComponentParameter(14, "FillContainer", true);
        // The template gives each DataFrameView a DataViewOptions bound to that view. Sequence
        // numbers 16 and 17 belong to the template's own builder.
        RenderFragment<DataFrameView> optionsTemplate = view => optionsBuilder =>
        {
            optionsBuilder.OpenComponent<DataViewOptions>(16);
            optionsBuilder.AddComponentParameter(17, "View", view);
            optionsBuilder.CloseComponent();
        };
        builder.AddAttribute(15, "OptionsTemplate", optionsTemplate);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", ViewHostClass("metadata"));
        builder.OpenComponent<LocalCatalogRecordMetadataEditor>(21);
        builder.AddComponentReferenceCapture(22, reference => metadataEditor = (LocalCatalogRecordMetadataEditor)reference);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n\r\n");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", ViewHostClass("curation"));
        builder.OpenComponent<CurationView>(26);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", ViewHostClass("analysis"));
        builder.OpenComponent<AnalysisView>(30);
        builder.AddComponentReferenceCapture(31, reference => analysisView = (AnalysisView)reference);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
