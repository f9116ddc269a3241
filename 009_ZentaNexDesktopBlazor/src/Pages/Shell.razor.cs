/*
 * The root page component of the desktop app: it takes menu commands, opens, saves and closes one
 * dataset document, launches exports and dialogs, switches views and themes, and renders the shell
 * around the active content. An open is one tracked operation. It closes the current document,
 * inspects the source off the dispatcher, sends non-Parquet sources through the import dialog and
 * a Parquet conversion, loads the per-file stores and hands the result to DataFileService. A
 * cancellation source, a completion source and a generation counter let Close and DisposeAsync
 * cancel an open and wait for it, and let stale progress be dropped. A save flushes editors, stops
 * curation runs and writes the datadoc and document-state entries into the Parquet file's metadata
 * in one update, checked against the document generation. Boolean flags allow only one export,
 * library dialog, settings dialog or import-notes drawer at a time, and the whole tree is built by
 * hand in BuildRenderTree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renbetra.Data;
using Renbetra.Data.CommandContracts;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Components.Import;
using ZentaNex.Blazor.Components.Layout;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.ViewConfiguration;
using ZentaNex.Commands;
using ZentaNex.DesktopBlazor.Controls;
using ZentaNex.DesktopBlazor.DatasetViews;
using ZentaNex.DesktopBlazor.Services;
using Renbetra.Sasquatch;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Serilog;

namespace ZentaNex.DesktopBlazor.Pages
{
    [Layout(typeof(MainLayout))]
    [Route("/")]
    public partial class Shell : ComponentBase, IMenuCommandTarget, IAsyncDisposable
    {
        /// <summary>
        /// Methods such as PromptUserToOpenFile, OpenLibraryAsync and About return without effect
        /// when a nullable service they need is null.
        /// </summary>
        [Inject] 
        private IPreferencesService? PreferencesService { get; set; }
        [Inject] 
        private IDialogService? DialogService { get; set; }
        [Inject] 
        private ZentaNex.Blazor.Services.IToastService? ToastService { get; set; }
        [Inject] 
        private IInteractionService? InteractionService { get; set; }
        [Inject] 
        private EditService? EditService { get; set; }
        [Inject] 
        private IServiceProvider? ServiceProvider { get; set; }
        /// <summary>
        /// The required services below are dereferenced directly throughout, unlike the nullable
        /// ones above.
        /// </summary>
        [Inject]
        public required DataFileService DataFileService { get; set; }
        [Inject]
        public required ExportService ExportService { get; set; }
        [Inject]
        public required ProgressService ProgressService { get; set; }
        [Inject]
        public required MetadataContext MetadataContext { get; set; }
        /// <summary>
        /// Per-document stores. OpenFile loads the settings and analysis stores by the Parquet
        /// path, and Save writes each writable store to its own metadata key in that same file.
        /// </summary>
        [Inject]
        public required CurationStateStore CurationStateStore { get; set; }
        [Inject]
        public required FileSettingsStore FileSettingsStore { get; set; }
        [Inject]
        public required ViewNavigationService ViewNavigation { get; set; }
        [Inject]
        public required CurationViewService CurationViewService { get; set; }
        [Inject]
        public required AnalysisStateStore AnalysisStateStore { get; set; }
        /// <summary>
        /// Flushed before a save and before a close, so drafts in open editors are committed before
        /// anything is written or discarded.
        /// </summary>
        [Inject]
        public required ActiveEditorRegistry ActiveEditors { get; set; }

        [Inject]
        public required GeoJsonFileStore GeoJsonFileStore { get; set; }
        /// <summary>
        /// Guards ShowImportNotesAsync against a second drawer. It is reset in a finally, so a
        /// failing drawer does not leave it stuck.
        /// </summary>
        private bool isImportNotesOpen = false;
        private RenderFragment? ContentPlaceholder { get; set; }

        /// <summary>
        /// IsWorkingModal and the ModalWork values feed RenderWorkingOverlay. While IsWorkingModal
        /// is true, Save returns Busy and PromptToSaveIfNecessary refuses, so no save or close can
        /// proceed under modal work.
        /// </summary>
        public bool IsWorkingModal { get; set; } = false;
        /// <summary>
        /// StepsComplete and TotalSteps drive the step bar and its label. CurrentValue and
        /// CurrentMax drive the upper bar, which shows as indeterminate when CurrentMax is 0.
        /// </summary>
        public int ModalWorkStepsComplete { get; set; } = 0;
        public int ModalWorkTotalSteps { get; set; } = 0;
        public int ModalWorkCurrentValue { get; set; } = 0;
        public int ModalWorkCurrentMax { get; set; } = 0;
        public string? ModalWorkMessage{ get; set; }

        // Set while a dataset file is being imported in the background. Drives the loading
        // view.
        public FileOpeningStatus? OpeningStatus { get; private set; }

        /// <summary>
        /// The notice from the most recent import that produced one, or <see langword="null"/>
        /// when there is none.
        /// </summary>
        public ImportNotice? LastImportNotice { get; private set; }

        /// <summary>
        /// Whether the summary banner is visible above the document. Dismissing hides it;
        /// <see cref="ShowImportNotesAsync"/> opens the drawer.
        /// </summary>
        public bool IsImportNoticeBannerVisible { get; private set; }

        /// <summary>
        /// Becomes true in PrepareFileOpening, before any data is loaded, so the shell shows the
        /// opening view instead of the start view. CloseCoreAsync and AbandonFileOpening clear it.
        /// </summary>
        public bool HasOpenFile { get; set; } = false;
        /// <summary>
        /// The source path handed to OpenFile, which may be a non-Parquet file. It is cleared by
        /// CloseCoreAsync.
        /// </summary>
        public string? FileToOpen { get; set; }
        /// <summary>
        /// Replaced from saved preferences in OnInitializedAsync and by SetActiveViewAsync.
        /// </summary>
        public string ActiveViewKey { get; private set; } = "variables";

        // The opening work's cancellation source and awaitable completion. Disposal and
        // Close await the completion.
        private CancellationTokenSource? openingCancellation;
        /// <summary>
        /// A new one is created only after PrepareFileOpening succeeds, and OpenFile's finally
        /// completes it on every outcome of its try. Waiters therefore resume only after the open
        /// has cleaned up.
        /// </summary>
        private TaskCompletionSource? openingCompletion;

        // The open's token, or None once none is running.
        private CancellationToken OpeningToken => openingCancellation?.Token ?? CancellationToken.None;

        // Opening progress renders at most once per 100 ms, bar the final report.
        private DateTime _lastOpeningRender = DateTime.MinValue;

        // The generation of the current valid open. A progress handler that outlives
        // it (possible if cancellation was ignored) is discarded rather than rendering
        // a finished open as working.
        private long openingGeneration;

        // Disposal latches this; a progress report arriving later is discarded.
        private bool disposed;

        /// <summary>
        /// True from just before OpenFile's try until its finally. It blocks the file menu
        /// commands, makes Close cancel first, and silences progress reporters.
        /// </summary>
        private bool _isOpening;

        /// <summary>
        /// The Parquet path of the opened document, which may differ from the source path. Pin
        /// state is computed from it, and it is null while no document is fully open.
        /// </summary>
        private string? openedFilePath;
        /// <summary>
        /// Resolved optionally in OnInitialized, so either may be null. Every use of
        /// menuCoordinator is null-conditional, and SetThemeFromToken checks themeApplication.
        /// </summary>
        private ShellMenuCoordinator? menuCoordinator;
        private ThemeApplicationService? themeApplication;


        /// <summary>
        /// Supplied by an ancestor. Only its Edition is read, in OnParametersSet.
        /// </summary>
        [CascadingParameter] 
        public DatasetsLicense? License { get; set; }

        /// <summary>
        /// The edition the loaded metadata providers were bound for. Seeded from the
        /// cascading license in <c>OnParametersSet</c>.
        /// </summary>
        private DatasetsEdition? appliedEdition;

        /// <summary>
        /// Runs on every parameter set, and the equality check makes repeats a no-op. Trace: the
        /// first call with edition E only records E; a later call with E returns early; a call with
        /// F records F and reapplies the profiles. With no license at first, null equals the unset
        /// field, so nothing happens until an edition arrives. An edition that arrives after a null
        /// is treated as a first binding again.
        /// </summary>
        protected override void OnParametersSet()
        {
            var current = License?.Edition;
            if (current == appliedEdition)
            {
                return;
            }

            var wasRebinding = appliedEdition is not null;
            appliedEdition = current;

            // The first set is the construction-time binding; only a later change
            // reapplies the metadata profiles.
            if (wasRebinding)
            {
                DataFileService.ReapplyMetadataProfiles();
            }
        }


        /// <summary>
        /// Registers this shell as the menu command target and subscribes to two service events.
        /// DisposeAsync undoes all three.
        /// </summary>
        protected override void OnInitialized()
        {
            this.menuCoordinator = ServiceProvider?.GetService<ShellMenuCoordinator>();
            this.themeApplication = ServiceProvider?.GetService<ThemeApplicationService>();
            menuCoordinator?.RegisterCommandTarget(this);
            // Statistics progress only needs a re-render; the data lives in ProgressService and
            // DataFileService.
            ProgressService.DatasetProgressChanged += OnStatisticsProgressChanged;
            ViewNavigation.FileSettingsRequested += OnFileSettingsRequested;
        }

        /// <summary>
        /// Restores the active view from preferences and migrates legacy values. Preferences are
        /// written back only when migration changed the section or the tab. Without a preferences
        /// service the view stays "variables" and the coordinator is not told a view or theme.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (PreferencesService is null)
            {
                return;
            }

            var preferences = await PreferencesService.GetUserPreferences();
            // Captured before MigrateViewPreferences, which can rewrite SelectedTabId in place, so
            // the comparison below sees the stored values.
            var prevAppBarSection = preferences.SelectedAppBarSection!;
            var prevTabId = preferences.SelectedTabId!;

            ActiveViewKey = MigrateViewPreferences(preferences);
            preferences.SelectedAppBarSection = ActiveViewKey;

            if (prevAppBarSection != preferences.SelectedAppBarSection || prevTabId != preferences.SelectedTabId)
            {
                await PreferencesService.SaveUserPreferences(preferences);
            }

            menuCoordinator?.SetActiveView(ActiveViewKey);
            menuCoordinator?.SetTheme(preferences.Theme);
        }

        /// <summary>
        /// Maps prior preferences onto the menu view. The legacy
        /// <c>SelectedAppBarSection</c> and the old Metadata/Data tab pair are
        /// migrated rather than discarded.
        /// </summary>
        private static string MigrateViewPreferences(UserPreferences preferences)
        {
            // A section that is already a valid token is kept. Otherwise legacy names map: "Data"
            // gives "data" when the tab was "data-frame-tab" and "variables" otherwise,
            // "Notebooks" and "workbook" both give "analysis", and an unknown or null section
            // gives "variables".
            var activeViewKey = MenuViewTokens.IsValid(preferences.SelectedAppBarSection)
                ? preferences.SelectedAppBarSection!
                : preferences.SelectedAppBarSection switch
                {
                    "Data" => preferences.SelectedTabId == "data-frame-tab" ? "data" : "variables",
                    "Metadata" => "metadata",
                    "Notebooks" => "analysis",
                    "workbook" => "analysis",
                    "Curation" => "curation",
                    _ => "variables"
                };

            // Any tab other than the two current ones is forced to "metadata-tab". After the
            // "Data"/"data-frame-tab" case, for example, the tab becomes "metadata-tab", which
            // makes OnInitializedAsync save.
            if (preferences.SelectedTabId != "metadata-tab" && preferences.SelectedTabId != "variables-tab")
            {
                preferences.SelectedTabId = "metadata-tab";
            }

            return activeViewKey;
        }

        /// <summary>
        /// InvokeAsync runs the re-render on the component's dispatcher, so ProgressService may
        /// raise the event from any thread.
        /// </summary>
        private void OnStatisticsProgressChanged(object? sender, EventArgs args)
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Opens the dialog on the dispatcher. The returned task is discarded because an event
        /// handler cannot await it.
        /// </summary>
        private void OnFileSettingsRequested(object? sender, EventArgs args)
        {
            _ = InvokeAsync(ShowFileSettingsAsync);
        }

        /// <summary>
        /// Setting disposed first drops any progress report still queued. The open is then
        /// cancelled and awaited, so its finally releases its session and token source before the
        /// subscriptions are removed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            disposed = true;

            // An open in flight is cancelled before anything else it owns goes away.
            await CancelImportAsync();
            // Null when no open was ever started. A completed task from an earlier open returns at
            // once.
            if (openingCompletion is not null)
            {
                await openingCompletion.Task;
            }

            ProgressService.DatasetProgressChanged -= OnStatisticsProgressChanged;
            ViewNavigation.FileSettingsRequested -= OnFileSettingsRequested;
            menuCoordinator?.UnregisterCommandTarget(this);
        }

        /// <summary>
        /// Dispatch has two stages. The first switch only gates Open, Open Path, Save and Close
        /// while an export or an open is running; all other commands pass straight through. A Save
        /// chosen during an export, for example, is logged and dropped.
        /// </summary>
        public async Task HandleMenuCommandAsync(MenuCommand command)
        {
            switch (command.Id)
            {
                case MenuCommandId.FileOpen:
                case MenuCommandId.FileOpenPath:
                case MenuCommandId.FileSave:
                case MenuCommandId.FileClose:
                    if (isExportRunning || _isOpening)
                    {
                        Log.Debug("Menu command {Command} ignored: an export flow or a file open is running", command.Id);
                        return;
                    }

                    break;
            }

            // Argument carries the token or path each command needs. Unknown ids are only logged.
            switch (command.Id)
            {
                case MenuCommandId.FileOpen:
                    await PromptUserToOpenFile();
                    break;
                case MenuCommandId.FileOpenPath:
                    await OpenRecentFile(command.Argument);
                    break;
                case MenuCommandId.FilePinToggle:
                    await TogglePin();
                    break;
                case MenuCommandId.FileSave:
                    await Save();
                    break;
                case MenuCommandId.FileClose:
                    await Close();
                    break;
                case MenuCommandId.ExportOpen:
                    await LaunchExportAsync(command.Argument);
                    break;
                case MenuCommandId.AppExit:
                    await Exit();
                    break;
                case MenuCommandId.ViewSelect:
                    await SetActiveViewAsync(command.Argument);
                    break;
                case MenuCommandId.ThemeSet:
                    await SetThemeFromToken(command.Argument);
                    break;
                case MenuCommandId.LibraryOpen:
                    await OpenLibraryAsync(command.Argument, command.EntityId);
                    break;
                case MenuCommandId.AppSettings:
                    await ShowAppSettingsAsync();
                    break;
                case MenuCommandId.HelpAbout:
                    await About();
                    break;
                default:
                    Log.Debug("Unhandled menu command {Command}", command.Id);
                    break;
            }
        }

        /// <summary>
        /// A blank path is ignored. A path whose file no longer exists triggers a warning. When
        /// preferences come from LocalSettingsService, every start-page entry with that exact name,
        /// pinned or recent, is removed and the list is saved.
        /// </summary>
        public async Task OpenRecentFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            if (!File.Exists(fileName))
            {
                if (DialogService is not null)
                {
                    await DialogService.ShowWarningAsync("The file could not be found. It may have been moved or deleted.", "File not found");
                }

                if (PreferencesService is LocalSettingsService localSettingsService && InteractionService is not null)
                {
                    localSettingsService.StartPageModel.FileEntries.RemoveAll(x => x.FileName == fileName);
                    InteractionService.SaveStartPage(localSettingsService.StartPageModel);
                    menuCoordinator?.NotifyRecentFilesChanged();
                }

                return;
            }

            // An existing file takes the normal open path, including the close of the current
            // document.
            await OpenFile(fileName);
        }

        /// <summary>
        /// Acts on the opened Parquet path and does nothing when no document is open.
        /// </summary>
        public async Task TogglePin()
        {
            if (openedFilePath is null)
            {
                return;
            }

            if (IsCurrentFilePinned())
            {
                UnpinFile(openedFilePath);
            }
            else
            {
                PinFile(openedFilePath);
            }

            // Keeps the async signature the menu dispatch awaits, since nothing else here awaits.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Only works with LocalSettingsService and an InteractionService. It persists the start
        /// page, then refreshes the menu's pin state and its recent list.
        /// </summary>
        public void PinFile(string fileName)
        {
            if (PreferencesService is not LocalSettingsService localSettingsService || InteractionService is null)
            {
                return;
            }

            localSettingsService.StartPageModel.AddFileEntry(new StartPageFileEntry(fileName, StartPageFileEntryType.Pinned));
            InteractionService.SaveStartPage(localSettingsService.StartPageModel);
            menuCoordinator?.SetFileState(HasOpenFile, IsCurrentFilePinned());
            menuCoordinator?.NotifyRecentFilesChanged();
        }

        /// <summary>
        /// The pinned entry is removed and re-added as a recent one, so an unpinned file stays in
        /// the recent list. With no pinned entry for the name, nothing changes.
        /// </summary>
        public void UnpinFile(string fileName)
        {
            if (PreferencesService is not LocalSettingsService localSettingsService || InteractionService is null)
            {
                return;
            }

            var existing = localSettingsService.StartPageModel.FileEntries
                .FirstOrDefault(x => x.FileName == fileName && x.Type == StartPageFileEntryType.Pinned);
            if (existing is null)
            {
                return;
            }

            localSettingsService.StartPageModel.FileEntries.Remove(existing);
            localSettingsService.StartPageModel.AddFileEntry(new StartPageFileEntry(fileName, StartPageFileEntryType.Recent));
            InteractionService.SaveStartPage(localSettingsService.StartPageModel);
            menuCoordinator?.SetFileState(HasOpenFile, IsCurrentFilePinned());
            menuCoordinator?.NotifyRecentFilesChanged();
        }

        /// <summary>
        /// Exact path match against pinned entries. It is false without an open document or without
        /// LocalSettingsService.
        /// </summary>
        private bool IsCurrentFilePinned()
        {
            if (openedFilePath is null || PreferencesService is not LocalSettingsService localSettingsService)
            {
                return false;
            }

            return localSettingsService.StartPageModel.FileEntries
                .Any(x => x.FileName == openedFilePath && x.Type == StartPageFileEntryType.Pinned);
        }

        /// <summary>
        /// "dark" and "light" map to their modes; any other token, including null, selects System.
        /// </summary>
        private async Task SetThemeFromToken(string? themeToken)
        {
            if (themeApplication is null)
            {
                return;
            }

            var mode = themeToken switch
            {
                "dark" => Renbetra.Data.CommandContracts.Options.ThemeMode.Dark,
                "light" => Renbetra.Data.CommandContracts.Options.ThemeMode.Light,
                _ => Renbetra.Data.CommandContracts.Options.ThemeMode.System
            };
            await themeApplication.SetThemeAsync(mode);
        }

        /// <summary>
        /// An invalid token or the current view is a no-op. Preferences are read fresh before the
        /// section is written, so the save keeps every other preference as stored.
        /// </summary>
        public async Task SetActiveViewAsync(string? viewKey)
        {
            if (!MenuViewTokens.IsValid(viewKey) || viewKey == ActiveViewKey)
            {
                return;
            }

            ActiveViewKey = viewKey!;
            menuCoordinator?.SetActiveView(ActiveViewKey);

            if (PreferencesService is not null)
            {
                var preferences = await PreferencesService.GetUserPreferences();
                preferences.SelectedAppBarSection = ActiveViewKey;
                await PreferencesService.SaveUserPreferences(preferences);
            }

            StateHasChanged();
        }

        /// <summary>
        /// One library at a time, held modal: a second request while one is open is
        /// ignored rather than stacking dialogs.
        /// </summary>
        public bool IsLibraryDialogOpen { get; private set; }

        /// <summary>
        /// Opens one library, held modal. <paramref name="sectionToken"/> selects
        /// the library; an unrecognised token falls back to persons.
        /// </summary>
        public async Task OpenLibraryAsync(string? sectionToken, Guid? valueLabelSetId = null)
        {
            // The flag is checked before any await, so a second request while the dialog is up
            // returns here.
            if (DialogService is null || IsLibraryDialogOpen)
            {
                return;
            }

            // Examples: "valueLabelSets" gives "ValueLabels", and null or any unknown token gives
            // "Persons".
            var content = sectionToken switch
            {
                "organizations" => "Organizations",
                "valueLabelSets" => "ValueLabels",
                "vocabularies" => "Vocabularies",
                "profiles" => "Profiles",
                _ => "Persons"
            };

            // Set before the dialog is awaited and cleared in the finally, so a failing dialog
            // does not block the library for good.
            IsLibraryDialogOpen = true;
            try
            {
                var options = new DialogOptions
                {
                    Class = "lib-dialog",
                    Width = "min(1280px, calc(100vw - 40px))",
                    Height = "min(760px, calc(100vh - 40px))",
                    Modal = true,
                    PreventDismissOnEscape = true,
                    Parameters = { ["Content"] = content }
                };
                // The value label set id reaches the dialog only when the caller supplied one.
                if (valueLabelSetId is not null)
                {
                    options.Parameters["ValueLabelSetId"] = valueLabelSetId.Value;
                }

                await DialogService.ShowDialogAsync<LibraryDialog>(options);
            }
            finally
            {
                IsLibraryDialogOpen = false;
            }
        }

        /// <summary>
        /// At most one export flow runs at a time: it runs modeless alongside the UI, so a
        /// second launch while one is in flight is ignored rather than prompting twice.
        /// </summary>
        private bool isExportRunning;

        /// <summary>
        /// Requires an open document and a dialog service. The running flag and the menu's busy
        /// state are both cleared in the finally, whether the export succeeds, fails or the token
        /// is unknown.
        /// </summary>
        public async Task LaunchExportAsync(string? exportToken)
        {
            if (DialogService is null || !HasOpenFile)
            {
                return;
            }

            if (isExportRunning)
            {
                Log.Debug("Export {Token} ignored: another export flow is still running", exportToken);
                return;
            }

            isExportRunning = true;
            menuCoordinator?.SetBusy(true);
            try
            {
                // Each token selects one ExportService method. An unknown token is only logged,
                // though the busy state still toggles.
                switch (exportToken)
                {
                    case "data-sas7bdat":
                        await ExportService.ExportDataAsSasAsync();
                        break;
                    case "data-xport":
                        await ExportService.ExportDataAsXportAsync();
                        break;
                    case "data-sav":
                        await ExportService.ExportDataAsSpssAsync();
                        break;
                    case "data-dta":
                        await ExportService.ExportDataAsStataAsync();
                        break;
                    case "data-xlsx":
                        await ExportService.ExportDataAsExcelAsync();
                        break;
                    case "data-csv":
                        await ExportService.ExportDataAsCsvAsync();
                        break;
                    case "data-feather":
                        await ExportService.ExportDataAsFeatherAsync();
                        break;
                    case "dict-pdf":
                        await ExportService.ExportDataDictionaryAsPdfAsync();
                        break;
                    case "dict-html":
                        await ExportService.ExportDataDictionaryAsHtmlAsync();
                        break;
                    case "dict-xlsx":
                        await ExportService.ExportDataDictionaryAsExcelAsync();
                        break;
                    case "dict-csv":
                        await ExportService.ExportDataDictionaryAsCsvAsync();
                        break;
                    case "ddi-33":
                        await ExportService.ExportMetadataAsDdiLifecycleAsync();
                        break;
                    case "ddi-25":
                        await ExportService.ExportMetadataAsDdiCodebookAsync();
                        break;
                    case "jsonld-schemaorg":
                        await ExportService.ExportMetadataAsSchemaOrgAsync();
                        break;
                    case "jsonld-croissant":
                        await ExportService.ExportMetadataAsCroissantAsync();
                        break;
                    case "jsonld-cdif":
                        await ExportService.ExportMetadataAsCdifAsync();
                        break;
                    case "datacite":
                        await ExportService.ExportMetadataAsDataCiteAsync();
                        break;
                    case "dcat":
                        await ExportService.ExportMetadataAsDcatAsync();
                        break;
                    case "frictionless":
                        await ExportService.ExportMetadataAsFrictionlessAsync();
                        break;
                    case "csvw":
                        await ExportService.ExportMetadataAsCsvwAsync();
                        break;
                    case "oai-dc":
                        await ExportService.ExportMetadataAsOaiDcAsync();
                        break;
                    case "datadoc":
                        await ExportService.ExportMetadataAsDataDocAsync();
                        break;
                    case "premis":
                        await ExportService.ExportMetadataAsPremisAsync();
                        break;
                    case "package":
                        await ExportService.ShowPackageAsync();
                        break;
                    default:
                        Log.Debug("Unknown export token {Token}", exportToken);
                        break;
                }
            }
            finally
            {
                isExportRunning = false;
                menuCoordinator?.SetBusy(false);
            }
        }

        /// <summary>
        /// Shared by the app settings and the file settings dialogs, so at most one of the two is
        /// open at a time.
        /// </summary>
        private bool isSettingsDialogOpen;

        public async Task ShowAppSettingsAsync()
        {
            if (DialogService is null || isSettingsDialogOpen)
            {
                return;
            }

            isSettingsDialogOpen = true;
            try
            {
                var options = new DialogOptions
                {
                    Class = "shell-dialog settings-dialog",
                    Width = "600px",
                    Modal = true
                };
                await DialogService.ShowDialogAsync<AppSettingsDialog>(options);
            }
            finally
            {
                isSettingsDialogOpen = false;
            }
        }

        /// <summary>
        /// Needs a loaded DataFrameContext as well as an open file. A request during an open,
        /// before the context exists, is ignored.
        /// </summary>
        public async Task ShowFileSettingsAsync()
        {
            if (DialogService is null || !HasOpenFile || DataFileService.DataFrameContext is null || isSettingsDialogOpen)
            {
                return;
            }

            isSettingsDialogOpen = true;
            try
            {
                var options = new DialogOptions
                {
                    Class = "shell-dialog settings-dialog",
                    Width = "640px",
                    Modal = true
                };
                await DialogService.ShowDialogAsync<FileSettingsDialog>(options);
            }
            finally
            {
                isSettingsDialogOpen = false;
            }
        }

        /// <summary>
        /// Hides the summary banner without discarding the notice, so
        /// <see cref="ShowImportNotesAsync"/> can still open the drawer afterwards.
        /// A dismissal is in-session only; the next import brings the banner back.
        /// </summary>
        public void DismissImportNotice()
        {
            IsImportNoticeBannerVisible = false;
            StateHasChanged();
        }

        /// <summary>
        /// Opens the import-notes drawer; a second request while one is open is ignored.
        /// </summary>
        public async Task ShowImportNotesAsync()
        {
            // Without a notice from an import there is nothing to show.
            if (DialogService is null || LastImportNotice is null || isImportNotesOpen)
            {
                return;
            }

            isImportNotesOpen = true;
            try
            {
                // A non-modal drawer at the end edge, so the document stays usable beside it.
                // Escape is allowed to dismiss it.
                var options = new DialogOptions
                {
                    Modal = false,
                    Width = "min(460px, 100vw)",
                    Class = "imp-notes-drawer",
                    Alignment = DialogAlignment.End,
                    PreventDismissOnEscape = false,
                    Parameters = { ["Content"] = LastImportNotice }
                };

                // The header keeps its close button, and the footer shows only a Close action
                // bound to Enter and Escape; the secondary action is hidden.
                options.Header.Title = "Import notes";
                options.Header.CloseAction.Visible = true;
                options.Header.CloseAction.Title = "Close import notes";
                options.Header.CloseAction.Tooltip = "Close import notes";
                options.Footer.PrimaryAction.Label = "Close";
                options.Footer.PrimaryAction.ShortCut = "Enter;Escape";
                options.Footer.PrimaryAction.Visible = true;
                options.Footer.SecondaryAction.Label = null;
                options.Footer.SecondaryAction.Visible = false;

                await DialogService.ShowDrawerAsync<ImportNotesPanel>(options);
            }
            finally
            {
                isImportNotesOpen = false;
            }
        }

        public async Task PromptUserToOpenFile()
        {
            // Both services are needed: one for the remembered directory and one for the native
            // picker.
            if (PreferencesService is null || InteractionService is null)
            {
                return;
            }

            // A dataset opens from any supported format, so the open dialog defaults
            // to Data Files and offers Any File as an override.
            var dataFileFilter = ("Data Files",
                DatasetFileTypes.DesktopExtensions.Select(x => "*." + x).ToArray());
            // An extension x in DesktopExtensions becomes the glob "*.x" in the Data Files filter
            // above; All Files uses "*.*".
            var anyFileFilter = ("All Files", new[] { "*.*" });

            // Zenity's --file-filter applies only its first filter; listing Any File
            // first makes that Any File, so the fallback shows every file.
            var filters = Environment.OSVersion.Platform == PlatformID.Unix
                ? new[] { anyFileFilter, dataFileFilter }
                : new[] { dataFileFilter, anyFileFilter };

            // The picker starts in the directory of the last chosen file.
            var prefs = await PreferencesService.GetUserPreferences();
            var fileName = await InteractionService.PromptForOpenFile(prefs.LastOpenDirectory, filters);
            if (fileName is not null)
            {
                // The directory is saved before the open starts, so it is remembered even if the
                // open then fails.
                prefs.LastOpenDirectory = Path.GetDirectoryName(fileName);
                await PreferencesService.SaveUserPreferences(prefs);
                await OpenFile(fileName);
            }
        }

        /// <summary>
        /// Opens <paramref name="fileName"/>: a Parquet file opens as it is; any other source is
        /// inspected, reviewed in the import dialog and written to Parquet.
        /// </summary>
        public async Task OpenFile(string fileName)
        {
            // PrepareFileOpening closes the current document first. If the user cancels its
            // unsaved-changes prompt, the open stops here and the old document stays as it was.
            if (!await PrepareFileOpening(fileName))
            {
                return;
            }

            // Each open gets a fresh token source and completion source. Bumping the generation
            // silences reporters created for any earlier open.
            FileToOpen = fileName;
            openingCancellation = new CancellationTokenSource();
            openingCompletion = new TaskCompletionSource();
            openingGeneration++;
            _isOpening = true;
            // The token is captured once, so it stays usable inside the try even after the finally
            // nulls the field.
            var token = OpeningToken;
            ImportSessionHolder? session = null;
            try
            {
                SetOpeningPhase(FileOpeningPhase.ReadingMetadata);
                // A null session means the format is not supported. The return still passes
                // through the finally, which completes the open.
                var importer = ConvertDatasetCommand.CreateDesktopImportSession(fileName, "en");
                if (importer is null)
                {
                    await AbandonFileOpening("This kind of file cannot be opened.");
                    return;
                }

                // From here the holder owns the importer, and the finally disposes it.
                session = new ImportSessionHolder(importer);
                // A Parquet file, with or without a datadoc document, opens as it is: the import
                // dialog would write it over itself.
                var isDocument = importer.Options is ParquetImportOptions;
                Exception? inspectionFailure = null;
                try
                {
                    // Inspection runs off the dispatcher. For non-Parquet sources, any failure
                    // other than cancellation is kept and shown in the import dialog, so the user
                    // can change options and inspect again. For Parquet, every failure reaches the
                    // outer catch.
                    session.Inspection = await Task.Run(() => importer.InspectAsync(CreateOpeningProgress(), token), token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException && !isDocument)
                {
                    inspectionFailure = ex;
                }

                // Stays the source path for a Parquet file, which opens in place.
                var parquetFileName = fileName;
                var dataset = isDocument ? session.Dataset : null!;
                if (!isDocument)
                {
                    // The dialog's default output is the source name with a .parquet extension,
                    // e.g. survey.sav gives survey.parquet.
                    SetOpeningPhase(FileOpeningPhase.AwaitingImportChoices);
                    var choice = await PromptUserWithImportDialog(session,
                        new ParquetOutputOptions(Path.ChangeExtension(fileName, ".parquet")), inspectionFailure);
                    // A null choice means the user left the dialog, so the open is abandoned
                    // without a message.
                    if (choice is null)
                    {
                        await AbandonFileOpening(null);
                        return;
                    }

                    SetOpeningPhase(FileOpeningPhase.ConvertingData);
                    parquetFileName = choice.Output.TargetFileName!;
                    // Writes the chosen frame. The frame inspected at the chosen index is paired
                    // with the user's frame and output options, and the dataset that is written
                    // becomes the one opened.
                    dataset = await Task.Run(() => session.Importer.WriteParquetAsync(
                        session.Inspection.Frames[choice.Index], choice.Frame, choice.Output, CreateOpeningProgress(), token), token);
                }

                // Both stores load from the Parquet file that Save later writes their entries
                // into. Settings must load first, because the conversion below reads their active
                // metadata profiles.
                SetOpeningPhase(FileOpeningPhase.PreparingVariables);
                await FileSettingsStore.LoadAsync(parquetFileName);
                await AnalysisStateStore.LoadAsync(parquetFileName);
                var (context, record, responses) = DataFrameEntityConverter.Convert(
                    dataset, FileSettingsStore.EffectiveActiveMetadataProfiles, MetadataContext);
                // The last cancellation check before the document is handed over to
                // DataFileService.
                token.ThrowIfCancellationRequested();
                // Receives both the source and the Parquet names, plus a callback that runs its UI
                // work through this component's dispatcher.
                await DataFileService.OpenDataFile(record, context, responses, dataset, fileName, parquetFileName,
                    action => InvokeAsync(action));

                // Read from the session's current inspection, which after a re-inspection in the
                // dialog is the replacement's. The notice is kept even with no notes, but the
                // banner shows only when there are some.
                var notes = ImportNotes.Collect(session.Dataset, session.Inspection.Sources,
                    session.Inspection.Diagnostics, session.Inspection.SourceProfile);
                LastImportNotice = new ImportNotice(Path.GetFileName(fileName), notes);
                IsImportNoticeBannerVisible = notes.Count > 0;
                // Clearing the status lets RenderShellContent switch from the opening view to the
                // document view.
                OpeningStatus = null;
                SetOpenDocument(parquetFileName);
                StateHasChanged();
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from Close, disposal or the opening view, abandons the
                // open silently.
                await AbandonFileOpening(null);
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and its message is shown in the abandon dialog.
                Log.Error(ex, "Could not open {FileName}", fileName);
                await AbandonFileOpening(ex.Message);
            }
            finally
            {
                // The session disposes whichever importer it holds at that moment. The completion
                // is set last, so Close and DisposeAsync resume only after this cleanup.
                _isOpening = false;
                session?.Dispose();
                openingCancellation.Dispose();
                openingCancellation = null;
                openingCompletion.TrySetResult();
            }
        }

        /// <summary>
        /// A single import review, held from inspection until, and only until, its import
        /// completes.
        /// </summary>
        private sealed class ImportSessionHolder : IDisposable
        {
            public ImportSessionHolder(IDatasetImportSession importer)
            {
                Importer = importer;
            }

            /// <summary>
            /// Changes only through Replace.
            /// </summary>
            public IDatasetImportSession Importer { get; private set; }
            /// <summary>
            /// Assigned after construction, once inspection has run.
            /// </summary>
            public DatasetImportInspection Inspection { get; set; } = null!;
            /// <summary>
            /// Reads through the current Inspection, so it follows any replacement.
            /// </summary>
            public DatasetEntity Dataset => Inspection.Dataset;

            /// <summary>
            /// The new importer and inspection are installed before the old importer is disposed,
            /// so the holder never points at a disposed importer.
            /// </summary>
            public void Replace(IDatasetImportSession replacement, DatasetImportInspection inspection)
            {
                var old = Importer;
                Importer = replacement;
                Inspection = inspection;
                old.Dispose();
            }

            /// <summary>
            /// Disposes only the current importer; replaced ones were already disposed in Replace.
            /// </summary>
            public void Dispose() => Importer.Dispose();
        }

        /// <summary>
        /// Frame is the selection from the dialog, Index is its position in the held dataset's
        /// frames and picks the matching inspected frame, and Output names the Parquet target.
        /// </summary>
        private sealed record ImportChoice(DataFrameEntity Frame, int Index, ParquetOutputOptions Output);

        /// <summary>
        /// Closes the current file and shows the opening status for
        /// <paramref name="fileName"/>. Returns false if the close was abandoned.
        /// </summary>
        private async Task<bool> PrepareFileOpening(string fileName)
        {
            Log.Debug("Closing existing file");

            // CloseCoreAsync may ask about unsaved changes. Returning false leaves every bit of
            // state unchanged.
            if (!await CloseCoreAsync())
            {
                return false;
            }

            // During the open the title shows the source name; SetOpenDocument later replaces it
            // with the Parquet name.
            InteractionService?.SetWindowTitle(Path.GetFileName(fileName) + " - Renbetra Datasets");
            // Set early, so RenderShellContent chooses the opening view: OpeningStatus is set and
            // the close has left no context.
            HasOpenFile = true;
            menuCoordinator?.SetFileState(true, false); // pin state resolves once openedFilePath is set

            // Size is shown while reading runs.
            long? fileSize = null;
            // If the size cannot be read, for any reason, it stays null and the status shows no
            // size.
            try { fileSize = new FileInfo(fileName).Length; } catch { /* best effort */ }

            OpeningStatus = new FileOpeningStatus
            {
                FileName = Path.GetFileName(fileName),
                FileSizeBytes = fileSize
            };
            StateHasChanged();

            // Let the renderer paint "opening" before the file is read.
            await Task.Delay(100);
            return true;
        }

        /// <summary>Records the opened document: recently-opened list, window title and
        /// pin state.</summary>
        private void SetOpenDocument(string parquetFileName)
        {
            // The stored path is the Parquet one, so the recent list, pin state and title all name
            // the converted file. Opening survey.sav written to survey.parquet, for example,
            // records survey.parquet.
            openedFilePath = parquetFileName;
            InteractionService?.SetWindowTitle(Path.GetFileName(parquetFileName) + " - Renbetra Datasets");
            if (PreferencesService is LocalSettingsService localSettingsService && localSettingsService.StartPageModel is not null && InteractionService is not null)
            {
                localSettingsService.StartPageModel.AddFileEntry(new StartPageFileEntry(parquetFileName, StartPageFileEntryType.Recent));
                InteractionService.SaveStartPage(localSettingsService.StartPageModel);
                menuCoordinator?.NotifyRecentFilesChanged();
            }

            // Runs after openedFilePath is set, so the pin state reflects the new path.
            menuCoordinator?.SetFileState(HasOpenFile, IsCurrentFilePinned());
        }

        /// <summary>
        /// Shows the options dialog in review mode over an inspection already run,
        /// and rebuilds the import from its choices, re-running inspection when a
        /// choice needs a new one. Each rebuild replaces the held session rather
        /// than layering another one. Returns <see langword="null"/> when the user
        /// cancels.
        /// </summary>
        private async Task<ImportChoice?> PromptUserWithImportDialog(
            ImportSessionHolder session,
            ParquetOutputOptions outputOptions,
            Exception? inspectionFailure)
        {
            // With no dialog service the caller receives null and abandons the open silently.
            if (DialogService is null)
            {
                return null;
            }

            // For SasquatchImportOptions the dialog works on the result of Snapshot() rather than
            // on the importer's own options. Other option types are passed as they are.
            var firstOptions = (session.Importer.Options as SasquatchImportOptions)?.Snapshot()
                ?? session.Importer.Options;
            // After a failed inspection the dialog starts from an empty dataset with no sources or
            // diagnostics, and InspectionError carries the failure.
            var initialInspection = inspectionFailure is null ? session.Inspection : null;
            var inspectionDataset = initialInspection?.Dataset ?? new DatasetEntity();
            var content = new DataImportOptions(firstOptions, outputOptions, inspectionDataset)
            {
                CsvProfile = initialInspection?.SourceProfile,
                Sources = initialInspection?.Sources ?? [],
                Diagnostics = initialInspection?.Diagnostics ?? [],
                InspectionError = inspectionFailure
            };

            // Closure state shared by the re-inspection callback and the finally below.
            var dialogClosed = false;
            // Once the dialog has closed, a re-inspection must neither write into it nor
            // replace the held session.
            content.RedetectAsync = async cancellationToken =>
            {
                // A re-inspection requested after the dialog closed is refused as cancelled.
                if (dialogClosed)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // The new session is built from firstOptions, the same options object given to
                // DataImportOptions above.
                var replacement = ConvertDatasetCommand.CreateImportSession(firstOptions);
                DatasetImportInspection replacementInspection;
                try
                {
                    replacementInspection = await Task.Run(() => replacement.InspectAsync(
                        CreateOpeningProgress(), cancellationToken), cancellationToken);
                    // A cancellation that lands just as inspection finishes still discards the
                    // result.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch
                {
                    // On any failure the replacement is disposed and the error goes back to the
                    // dialog. The held session stays as it was.
                    replacement.Dispose();
                    throw;
                }
                // The dialog closed while inspecting, so the result is discarded and the held
                // session is not touched.
                if (dialogClosed)
                {
                    replacement.Dispose();
                    throw new OperationCanceledException(cancellationToken);
                }
                // The held session is swapped first; the dialog content is then updated with the
                // new dataset, profile, sources and diagnostics.
                session.Replace(replacement, replacementInspection);
                content.ReplaceSource(
                    replacementInspection.Dataset, replacementInspection.SourceProfile,
                    replacementInspection.Sources);
                content.Diagnostics = replacementInspection.Diagnostics;
            };

            // LifetimeToken gives the dialog the open's token, so cancelling the open reaches it.
            var options = new DialogOptions
            {
                Class = "shell-dialog",
                Width = "1100px",
                Height = "750px",
                Modal = true,
                Parameters = { ["Content"] = content, ["LifetimeToken"] = OpeningToken }
            };

            // Leaving by a gesture the dialog does nothing with, or after a failed
            // re-inspection, is an abandon: no import runs.
            DialogResult result;
            try
            {
                result = await DialogService.ShowDialogAsync<ImportDialog>(options!);
            }
            finally
            {
                // The password entered in the dialog is cleared from its options once it closes.
                dialogClosed = true;
                if (firstOptions is SasquatchImportOptions sas)
                {
                    sas.Password = null;
                }
            }

            // Three cases abandon the import: the dialog was cancelled, an inspection error was
            // left in place, or the selection is not a DataFrameEntity.
            if (result.Cancelled || content.InspectionError is not null || content.SelectedDataset is not DataFrameEntity selectedFrame)
            {
                return null;
            }

            // The index is looked up in the held session's dataset, which after a re-inspection is
            // the replacement's.
            return new ImportChoice(selectedFrame, session.Dataset.DataFrames.IndexOf(selectedFrame), content.OutputOptions);
        }

        public async Task<DocumentSaveOutcome> Save()
        {
            // Returns NoDocument unless a Parquet path, a context and a configuration are all
            // present.
            if (string.IsNullOrWhiteSpace(DataFileService.ParquetFileName)
                || DataFileService.DataFrameContext == null
                || DataFileService.DataFileConfiguration == null)
            {
                return DocumentSaveOutcome.NoDocument;
            }

            // Conversion or summary statistics may still be running in the background.
            if (ProgressService.IsWorkingBackgroundJob)
            {
                // A background job produces a visible message and Busy; modal work below returns
                // Busy without a message.
                await DialogService!.ShowInfoAsync(
                    "Cannot save while converting data or calculating summary statistics.");
                return DocumentSaveOutcome.Busy;
            }

            // Modal work in progress blocks saving.
            if (IsWorkingModal)
            {
                return DocumentSaveOutcome.Busy;
            }

            // Open editors commit their drafts first, since a commit can produce an
            // edit of its own.
            await ActiveEditors.FlushAsync();

            // The path and generation are captured after the flush, so commits made by the flush
            // belong to this save.
            var info = DataFileService.ParquetFileName;
            // Compared after each wait below. A changed generation ends the save as Failed.
            long savingGeneration = DataFileService.DocumentGeneration;

            Log.Information("Saving {fileName}", info);
            // Three steps are reported as 0, 1 and 2 of 3, which the overlay labels "Step 1 of 3"
            // to "Step 3 of 3".
            SetModalWorkingStatus(0, 3, "Preparing to save...");
            try
            {
                // Yields so the dispatcher can render the overlay before the save goes on.
                await Task.Yield();

                // No curation run may recompute beneath this save.
                await CurationViewService.CancelRunAndWaitAsync();

                // The document changed while the curation run was being stopped, so nothing is
                // written.
                if (savingGeneration != DataFileService.DocumentGeneration)
                {
                    return DocumentSaveOutcome.Failed;
                }

                // Its counterpart NotifyFileSaved runs in the finally, on every exit from this
                // try.
                await DataFileService.NotifyFileSavingAsync();

                SetModalWorkingStatus(1, 3, "Reading the data file...");

                // The document-state entries are written together in one commit.
                var upserts = new List<ParquetMetadataEntry>();
                var removals = new List<string>();
                // GeoJSON files are exact rows of the saved boundary side table. Rows remain
                // after their references disappear in memory, so only this snapshot is safe to
                // pair with the analysis and storage written by the same commit.
                IReadOnlySet<Guid>? boundaryFileIds = null;

                // The main document entry is upserted only when DataFileService produces JSON.
                var dataFrameJson = DataFileService.GetDataFrameJson();
                if (dataFrameJson != null)
                {
                    upserts.Add(new ParquetMetadataEntry("datadoc", dataFrameJson));
                }

                // Trace: JSON present gives an upsert; null JSON with a loaded store removes the
                // key; null JSON with an unloaded store leaves the key as it is in the file.
                void AddDocumentState(string key, string? json, bool loaded)
                {
                    if (json != null)
                    {
                        upserts.Add(new ParquetMetadataEntry(key, json));
                        return;
                    }

                    // A key whose store was never loaded is left untouched rather than
                    // removed.
                    if (loaded)
                    {
                        removals.Add(key);
                    }
                }

                // A read-only store is skipped entirely, so its key is neither written nor
                // removed.
                if (!CurationStateStore.IsReadOnly)
                {
                    AddDocumentState("datadoc-curation", CurationStateStore.SerializeOrNull(), CurationStateStore.IsLoaded);
                }

                // The file's view configuration rides the same save, in its own
                // entry, so the file stays self-contained and one save can never
                // leave the two out of step.
                if (!FileSettingsStore.IsReadOnly)
                {
                    AddDocumentState("datadoc-settings", FileSettingsStore.SerializeOrNull(), FileSettingsStore.IsLoaded);
                }

                // Analysis and the cell spreadsheets it references commit in this
                // one save; the entry is loaded exactly when the store has been,
                // so an unloaded analysis is left untouched rather than wiped.
                if (!AnalysisStateStore.IsReadOnly)
                {
                    AddDocumentState("datadoc-analysis", AnalysisStateStore.SerializeOrNull(), AnalysisStateStore.IsLoaded);
                    // GeoJSON is written only when both the analysis and GeoJSON stores are loaded
                    // and GeoJSON is writable. The same id snapshot feeds serialization and the
                    // cleanup after the commit.
                    if (AnalysisStateStore.IsLoaded && GeoJsonFileStore.IsLoaded && !GeoJsonFileStore.IsReadOnly)
                    {
                        boundaryFileIds = AnalysisStateStore.ReferencedGeoJsonFileIds();
                        AddDocumentState("datadoc-geojson",
                            GeoJsonFileStore.SerializeOrNull(boundaryFileIds),
                            loaded: true);
                    }
                }

                SetModalWorkingStatus(2, 3, "Writing the updated file...");

                // One call applies all upserts and removals off the dispatcher, so the entries are
                // written together.
                await Task.Run(() => ParquetMetadata.UpdateAsync(
                    info,
                    upserts,
                    removals,
                    RenbetraParquetMetadata.WriteOptions));

                // If the document changed during the write, the save reports Failed. The GeoJSON
                // cleanup and history clear below are then skipped.
                if (savingGeneration != DataFileService.DocumentGeneration)
                {
                    return DocumentSaveOutcome.Failed;
                }

                // Storage is removed unconditionally: the committed save is the only
                // record of what is "used", and keeping rows the save just retained
                // would leave no way to ever collect them.
                if (boundaryFileIds != null)
                {
                    // Drops in-memory GeoJSON files that the committed analysis does not
                    // reference.
                    GeoJsonFileStore.RemoveUnreferenced(boundaryFileIds);
                }

                // The edit history is cleared only after a save that committed.
                EditService?.ClearHistory();
                ToastService?.ShowSuccess("Saved");
                return DocumentSaveOutcome.Saved;
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user, and the save reports Failed.
                Log.Error(ex, "Error while saving");
                await DialogService!.ShowInfoAsync(
                    "Could not save the file: " + ex.Message);
                return DocumentSaveOutcome.Failed;
            }
            finally
            {
                // Runs after every exit from the try, including the Failed returns for a
                // generation change, and always removes the overlay.
                DataFileService.NotifyFileSaved();
                SetModalWorkingStatusDone();
            }
        }

        /// <summary>
        /// Closes the open file asking unsaved-changes questions as needed. Returns false if
        /// the user abandons (choose Cancel, or Save did not commit).
        /// </summary>
        public async Task<bool> Close()
        {
            // An open in flight drains through cancel before any close runs, so close
            // never works on a document that was still materializing.
            if (_isOpening)
            {
                // Cancels the open and waits for its finally, which clears _isOpening. The open
                // sees the cancellation at its next token check and abandons; the close then runs
                // over whatever state that leaves.
                await CancelImportAsync();
                if (openingCompletion is not null)
                {
                    await openingCompletion.Task;
                }
            }

            // The open's cancellation cannot be undone, even when CloseCoreAsync returns false.
            return await CloseCoreAsync();
        }

        /// <summary>Requests cancellation of the open in progress and returns
        /// without waiting; the closing that follows does the waiting.</summary>
        public async Task CancelImportAsync()
        {
            // Null when no open is running. Also bound to the opening view's cancel button.
            if (openingCancellation is not null)
            {
                await openingCancellation.CancelAsync();
            }
        }

        private async Task<bool> CloseCoreAsync()
        {
            // Editors commit before the save question, so their drafts count as changes.
            await ActiveEditors.FlushAsync();

            // The only way this returns false. It happens before any state is touched.
            if (!await PromptToSaveIfNecessary())
            {
                return false;
            }

            // No curation run may still be in flight over a context the close
            // path below is about to reset.
            await CurationViewService.CancelRunAndWaitAsync();

            // The data file closes first; the per-file stores and UI state are reset after it.
            await DataFileService.CloseDataFileAsync();
            FileSettingsStore.Reset();
            InteractionService?.SetWindowTitle("Renbetra Datasets");
            FileToOpen = null;
            HasOpenFile = false;
            AnalysisStateStore.Reset();
            GeoJsonFileStore.Reset();
            openedFilePath = null;
            LastImportNotice = null;
            IsImportNoticeBannerVisible = false;
            // The menu sees no file and no pin.
            menuCoordinator?.SetFileState(false, false);

            // History is cleared, so undo cannot reach into the closed document.
            EditService?.ClearHistory();

            StateHasChanged();

            return true;
        }

        private async Task<bool> PromptToSaveIfNecessary()
        {
            // Saving is blocked while modal work runs, so the choice must wait.
            if (IsWorkingModal)
            {
                // Modal work means a save cannot run, so the prompt refuses and the close is
                // abandoned.
                return false;
            }

            // A null EditService counts as having no changes.
            if (EditService?.HasAnyChanges != true)
            {
                return true;
            }

            var decision = new UnsavedChangesDecision();
            var options = new DialogOptions
            {
                Modal = true,
                Parameters = { ["Content"] = decision }
            };

            var result = await DialogService!.ShowDialogAsync<UnsavedChangesDialog>(options!);
            // Dismissing the dialog and choosing Cancel both abandon the close.
            if (result.Cancelled || decision.Choice == UnsavedChangesChoice.Cancel)
            {
                return false;
            }

            // Discard continues without saving. Saving continues only on Saved; Busy, Failed or
            // NoDocument abandon the close.
            return decision.Choice == UnsavedChangesChoice.Discard
                || await Save() == DocumentSaveOutcome.Saved;
        }

        /// <summary>
        /// Quitting goes through the same path as Close, so unsaved changes and a running open are
        /// handled the same way.
        /// </summary>
        public Task<bool> ConfirmQuitAsync() => Close();

        public async Task Exit()
        {
            // The process ends only after a close that succeeded.
            if (!await Close())
            {
                return;
            }

            Log.Information("Exiting");
            // Terminates the process immediately, without running this component's disposal.
            Environment.Exit(0);
        }

        public void UserManual()
        {
            // Shell execute hands the documentation address to the system's default handler.
            // Failures are only logged.
            try
            {
                var url = "https://docs.example/datasets";
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred trying to start process.");
            }
        }

        public async Task About()
        {
            if (DialogService is null)
            {
                return;
            }

            // Falls back to a fixed label when no build version can be read from the assembly.
            var version = UpdateChannels.BuildVersion(typeof(Shell).Assembly)
                ?? "development build";
            await DialogService.ShowInfoAsync(
                $"Renbetra Datasets {version}",
                "About Renbetra Datasets");
        }


        /// <summary>
        /// Called from Save's finally. It renders directly rather than through InvokeAsync.
        /// </summary>
        public void SetModalWorkingStatusDone()
        {
            IsWorkingModal = false;
            ModalWorkMessage = null;
            StateHasChanged();
        }

        /// <summary>
        /// Renders through InvokeAsync, so it can be called from any thread. With currentValue and
        /// currentMax left at 0, the upper bar is indeterminate.
        /// </summary>
        public void SetModalWorkingStatus(int stepsComplete, int totalSteps, string message, int currentValue=0, int currentMax=0)
        {
            this.IsWorkingModal = true;
            this.ModalWorkStepsComplete = stepsComplete;
            this.ModalWorkTotalSteps = totalSteps;
            this.ModalWorkCurrentValue = currentValue;
            this.ModalWorkCurrentMax = currentMax;
            this.ModalWorkMessage = message;

            _ = InvokeAsync(StateHasChanged);
        }

        private void SetOpeningPhase(FileOpeningPhase phase, string? detail = null)
        {
            // Does nothing when no open is in progress.
            if (OpeningStatus is null) return;
            OpeningStatus.Phase = phase;
            OpeningStatus.Detail = detail;
            // Counters reset, so a new phase does not show the last one's progress: after
            // ReadingMetadata ends at 50 of 50, ConvertingData starts at 0 of 0.
            OpeningStatus.Completed = 0;
            OpeningStatus.Total = 0;
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The status fields update on every report; only the rendering is throttled.
        /// </summary>
        private void OnOpeningProgressChanged(Renbetra.Data.CommandContracts.Progress.DatasetProgress progress)
        {
            if (OpeningStatus is null) return;

            OpeningStatus.Detail = progress.Label;
            OpeningStatus.Completed = progress.Completed;
            OpeningStatus.Total = progress.Total;

            // The final report always renders.
            var done = progress.Completed >= progress.Total;
            // Trace with reports at 0, 40, 90 and 130 ms: 0 renders, since the last render time
            // starts at MinValue; 40 and 90 are skipped; 130 renders. A report with Completed at
            // least Total, including 0 of 0, always renders.
            var now = DateTime.UtcNow;
            if (!done && now - _lastOpeningRender < TimeSpan.FromMilliseconds(100))
            {
                return;
            }

            _lastOpeningRender = now;
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A reporter that drops reports once the shell is disposed, the open it belongs
        /// to is no longer the current one, or cancellation has been requested.
        /// </summary>
        private IProgress<Renbetra.Data.CommandContracts.Progress.DatasetProgress> CreateOpeningProgress()
        {
            // The generation is captured when the reporter is made, so a reporter from an earlier
            // open never matches again.
            var generation = openingGeneration;
            // The reporter is created inside Task.Run delegates, where Progress captures no
            // dispatcher context. Its callbacks can therefore arrive on pool threads, which is why
            // the handler renders through InvokeAsync.
            return new Progress<Renbetra.Data.CommandContracts.Progress.DatasetProgress>(progress =>
            {
                if (disposed
                    || !_isOpening
                    || generation != openingGeneration
                    || OpeningToken.IsCancellationRequested)
                {
                    return;
                }

                OnOpeningProgressChanged(progress);
            });
        }

        private async Task AbandonFileOpening(string? message)
        {
            // Undoes what PrepareFileOpening set. A null message, used for cancellation or a
            // declined import dialog, abandons without a dialog.
            HasOpenFile = false;
            OpeningStatus = null;
            InteractionService?.SetWindowTitle("Renbetra Datasets");
            openedFilePath = null;
            LastImportNotice = null;
            IsImportNoticeBannerVisible = false;
            menuCoordinator?.SetFileState(false, false);
            StateHasChanged();

            if (message != null && DialogService is not null)
            {
                await DialogService.ShowInfoAsync(message, "Could not open the file");
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The overlay is emitted before the shell, outside the cascading value.
            if (IsWorkingModal)
            {
                RenderWorkingOverlay(builder);
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "app-shell");
            // Cascades this Shell to every descendant, so child components can reach its state and
            // methods.
            builder.OpenComponent<CascadingValue<Shell>>(3);
            builder.AddComponentParameter(4, "Value", this);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderShellContent);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void RenderWorkingOverlay(RenderTreeBuilder builder)
        {
            // The region lets these sequence numbers restart without clashing with the shell
            // elements that follow.
            builder.OpenRegion(0);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "working-overlay");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "working-overlay-card");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "working-overlay-message");
            builder.AddContent(6, ModalWorkMessage);
            builder.CloseElement();

            // The upper bar shows real progress only when a maximum was given; otherwise it is the
            // indeterminate bar.
            if (ModalWorkCurrentMax > 0)
            {
                RenderProgressBar(builder, 7, ModalWorkCurrentValue, ModalWorkCurrentMax);
            }
            else
            {
                builder.AddMarkupContent(8, "<div class=\"working-overlay-bar\"><div class=\"working-overlay-bar-indeterminate\"></div></div>");
            }

            // A single-step task gets no step bar. With three steps and one complete, the label
            // reads "Step 2 of 3".
            if (ModalWorkTotalSteps > 1)
            {
                RenderProgressBar(builder, 9, ModalWorkStepsComplete, ModalWorkTotalSteps);
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "working-overlay-step");
                builder.AddContent(12, $"Step {ModalWorkStepsComplete + 1} of {ModalWorkTotalSteps}");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderProgressBar(RenderTreeBuilder builder, int sequence, int value, int max)
        {
            // Each bar sits in its own region, so both calls can reuse the inner sequence numbers
            // 0 to 4.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "working-overlay-bar");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "working-overlay-bar-fill");
            // Integer percentage: a value of 1 with a max of 3 gives 33%; a max of 0 is treated as
            // 1.
            builder.AddAttribute(4, "style", $"width: {100 * value / Math.Max(1, max)}%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void RenderShellContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MainBar>(0);
            builder.CloseComponent();

            // The banner shows only for a fully opened document, not during an open, and only
            // until it is dismissed.
            if (IsImportNoticeBannerVisible && HasOpenFile && OpeningStatus is null)
            {
                builder.OpenComponent<ImportNoticeBanner>(1);
                builder.CloseComponent();
            }

            // Lists each failure as its kind, its columns and its message.
            if (DataFileService.StatisticsFailures.Count > 0)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "role", "alert");
                builder.AddAttribute(4, "style", "padding: 12px;");
                builder.AddMarkupContent(5, "<strong>Some statistics could not be calculated.</strong>");
                foreach (var failure in DataFileService.StatisticsFailures)
                {
                    builder.OpenElement(6, "p");
                    builder.AddContent(7, failure.Kind);
                    builder.AddContent(8, ": ");
                    builder.AddContent(9, string.Join(", ", failure.Columns));
                    builder.AddContent(10, ": ");
                    builder.AddContent(11, failure.Message);
                    builder.CloseElement();
                }

                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                // Retry is disabled while a background job runs.
                builder.AddAttribute(14, "disabled", ProgressService.IsWorkingBackgroundJob);
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DataFileService.RetryStatisticsAsync));
                builder.AddContent(16, "Retry statistics");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "app-shell-content");
            // No file shows the start view. A file being opened with no context yet shows the
            // opening view with its cancel button. Otherwise the document view is shown.
            if (!HasOpenFile)
            {
                builder.OpenComponent<StartView>(19);
                builder.CloseComponent();
            }
            else if (OpeningStatus is not null && DataFileService.DataFrameContext is null)
            {
                builder.OpenComponent<FileOpeningView>(20);
                builder.AddComponentParameter(21, "Status", OpeningStatus);
                builder.AddComponentParameter(22, "OnCancel", EventCallback.Factory.Create(this, CancelImportAsync));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<LocalCatalogRecordView>(23);
                builder.CloseComponent();
            }
            builder.CloseElement();

            // The status bar appears from the moment an open begins, since HasOpenFile is set that
            // early.
            if (HasOpenFile)
            {
                builder.OpenComponent<StatusBar>(24);
                builder.CloseComponent();
            }
        }
    }
}
