/*
 * Keeps the native Electron application menu in step with whichever workspace circuit is attached
 * and with the update service's state. AttachCircuit, DetachCircuit and UpdateState change the
 * dispatcher and snapshot under one lock and then call ScheduleRebuild, and update-state changes
 * take the same path. ScheduleRebuild waits out a short delay and lets only the latest request run
 * Rebuild. Rebuild installs a minimal template when no dispatcher is attached, or otherwise a full
 * template built from the snapshot and the start-page file list. Click handlers wrap a MenuCommand
 * and hand it to Dispatch, which looks up the dispatcher at click time and runs the command on the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.Blazor.ViewConfiguration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Serilog;

namespace ZentaNex.Electron.Services
{
    using Electron = ElectronNET.API.Electron;
    /// <summary>
    /// Builds and installs the application's native Electron menu. The menu reflects the attached
    /// circuit's state, and menu clicks are forwarded to that circuit's dispatcher. Rebuilds are
    /// debounced.
    /// </summary>
    public sealed class ElectronMenuService
    {
        /// <summary>
        /// Debounce window: each ScheduleRebuild call made within this many milliseconds of the
        /// previous one replaces it, so a burst of state changes ends in one menu install.
        /// </summary>
        private const int RebuildDebounceMilliseconds = 100;
        private readonly IInteractionService interactionService;
        private readonly UpdateService updateService;
        /// <summary>
        /// The active circuit's dispatcher, or null when none is attached. Null makes Rebuild
        /// install the minimal menu and makes Dispatch ignore every command except exit. It is read
        /// and written only under gate.
        /// </summary>
        private IMenuCommandDispatcher? dispatcher;
        /// <summary>
        /// Guards dispatcher, currentState and pendingRebuild. These are touched from caller
        /// threads and from the thread-pool tasks started by ScheduleRebuild and Dispatch.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Last snapshot accepted from the active circuit. It starts as Empty and is left in place
        /// on detach; Rebuild ignores it while detached, and the next attach overwrites it.
        /// </summary>
        private MenuStateSnapshot currentState = MenuStateSnapshot.Empty;
        /// <summary>
        /// Token source of the most recently scheduled rebuild; cancelling it stops that rebuild
        /// only while it is still waiting out the delay.
        /// </summary>
        private CancellationTokenSource? pendingRebuild;

        public ElectronMenuService(IInteractionService interactionService, UpdateService updateService)
        {
            this.interactionService = interactionService;
            this.updateService = updateService;
            // Every update-status change rebuilds the menu so the update item's label and enabled
            // state follow it; the lambda ignores the event argument.
            this.updateService.StateChanged += _ => ScheduleRebuild();
        }

        /// <summary>
        /// Installs the initial no-file-open menu. Must be called once at application start (after
        /// Electron is ready); the menu then reflects live state as circuits and state change.
        /// </summary>
        public void InstallInitialMenu() => Rebuild();

        /// <summary>
        /// A circuit attached: its dispatcher handles menu actions and its snapshot drives the
        /// menu's enabled/checked state.
        /// </summary>
        public void AttachCircuit(IMenuCommandDispatcher circuitDispatcher, MenuStateSnapshot snapshot)
        {
            // Attaching always replaces any previous dispatcher and snapshot, so the newest
            // circuit wins. Later DetachCircuit or UpdateState calls from an older circuit then
            // fail the reference check and are ignored.
            lock (gate)
            {
                dispatcher = circuitDispatcher;
                currentState = snapshot;
            }
            ScheduleRebuild();
        }

        /// <summary>The current circuit detached (only removes the state if it is still the active one).</summary>
        public void DetachCircuit(IMenuCommandDispatcher circuitDispatcher)
        {
            lock (gate)
            {
                // Compares by reference, so a circuit that was already replaced by a newer attach
                // cannot clear the newer one's dispatcher. currentState is kept, and Rebuild uses
                // the unattached menu while dispatcher is null.
                if (!ReferenceEquals(dispatcher, circuitDispatcher))
                {
                    return;
                }
                dispatcher = null;
            }
            ScheduleRebuild();
        }

        /// <summary>The attached circuit's state changed; refresh the menu.</summary>
        public void UpdateState(IMenuCommandDispatcher source, MenuStateSnapshot snapshot)
        {
            lock (gate)
            {
                // Updates from any dispatcher other than the attached one are dropped.
                if (!ReferenceEquals(dispatcher, source))
                {
                    return;
                }
                // Skips the rebuild when the new snapshot compares equal to the current one, for
                // example a repeated report of the same view and busy flag.
                if (snapshot == currentState)
                {
                    return;
                }
                currentState = snapshot;
            }
            ScheduleRebuild();
        }

        /// <summary>
        /// Each call cancels the previous pending rebuild and starts a new delayed one. Example:
        /// calls at 0, 40 and 70 ms cancel the first two delays, so only the third runs Rebuild, at
        /// about 170 ms.
        /// </summary>
        private void ScheduleRebuild()
        {
            CancellationTokenSource cts;
            lock (gate)
            {
                // Cancelling while the earlier task is still inside Task.Delay makes that delay
                // throw, so the task returns without rebuilding. Once a delay has elapsed,
                // cancelling no longer stops it; that Rebuild still reads the newest state under
                // gate.
                pendingRebuild?.Cancel();
                cts = new CancellationTokenSource();
                pendingRebuild = cts;
                // Fire-and-forget: the task is not awaited, and Rebuild catches its own
                // exceptions. It is started under gate so pendingRebuild and the task's token
                // always belong to the same call.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Waits on the local cts captured for this call, not on the field, so the
                        // next call's Cancel on pendingRebuild stops exactly this wait.
                        await Task.Delay(RebuildDebounceMilliseconds, cts.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        return; // a newer rebuild supersedes this one
                    }
                    Rebuild();
                });
            }
        }

        /// <summary>
        /// Called directly by InstallInitialMenu and from debounced tasks. It reads the attach flag
        /// and snapshot under gate, builds and installs the menu outside the lock, and logs any
        /// failure as a warning without rethrowing.
        /// </summary>
        private void Rebuild()
        {
            try
            {
                MenuStateSnapshot state;
                bool attached;
                lock (gate)
                {
                    // Both values come from one locked read, so a menu never mixes one circuit's
                    // attach state with another circuit's snapshot.
                    attached = dispatcher is not null;
                    state = currentState;
                }

                // With no circuit attached, the snapshot and the start page are not used at all.
                if (!attached)
                {
                    Electron.Menu.SetApplicationMenu(BuildUnattachedTemplate());
                    return;
                }

                // The start-page configuration is fetched on every rebuild, so Open Recent
                // reflects the file list as it is at that moment.
                var startPage = interactionService.GetStartPage();
                var template = BuildTemplate(state, startPage);
                Electron.Menu.SetApplicationMenu(template);
                Log.Debug(
                    "Native menu rebuilt (hasOpenFile={HasOpenFile}, busy={IsBusy}, view={View})",
                    state.HasOpenFile, state.IsBusy, state.ActiveView);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Rebuilding the native menu failed");
            }
        }

        /// <summary>
        /// Looks up the dispatcher when the item is clicked, not when the menu was built. A click
        /// therefore goes to whichever circuit is attached at that moment, or to the no-circuit
        /// branch.
        /// </summary>
        private void Dispatch(MenuCommand command)
        {
            IMenuCommandDispatcher? circuit;
            lock (gate)
            {
                circuit = dispatcher;
            }

            if (circuit is null)
            {
                // No workspace circuit is attached. Only Quit is meaningful then — everything
                // else needs a circuit to act on.
                if (command.Id == MenuCommandId.AppExit)
                {
                    Electron.App.Quit();
                    return;
                }
                Log.Debug("Menu command {Command} ignored: no circuit attached", command.Id);
                return;
            }

            // The command runs on the thread pool so the Electron click callback returns at once;
            // exceptions from DispatchAsync are logged for that command and not surfaced.
            _ = Task.Run(async () =>
            {
                try
                {
                    await circuit.DispatchAsync(command);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Menu command {Command} failed", command.Id);
                }
            });
        }

        /// <summary>
        /// Minimal menu shown only while no workspace circuit is connected.
        /// </summary>
        private MenuItem[] BuildUnattachedTemplate()
        {
            // The first submenu is labelled with the app name on macOS and "File" elsewhere. Its
            // only item is the native quit role, which Electron handles without going through
            // Dispatch.
            var template = new List<MenuItem>
            {
                new()
                {
                    Label = System.OperatingSystem.IsMacOS() ? "ZentaNex" : "File",
                    Submenu = new[] { new MenuItem { Role = MenuRole.quit } }
                }
            };

            // macOS gets a native Edit menu here so the standard clipboard roles stay available
            // with no circuit attached.
            if (System.OperatingSystem.IsMacOS())
            {
                template.Add(new MenuItem
                {
                    Label = "Edit",
                    Submenu = new[]
                    {
                        new MenuItem { Role = MenuRole.cut },
                        new MenuItem { Role = MenuRole.copy },
                        new MenuItem { Role = MenuRole.paste },
                        new MenuItem { Role = MenuRole.selectAll }
                    }
                });
            }

            // Help -> Check for Updates is available here too, so a fresh install
            // can get its first update without having to open a file.
            template.Add(new MenuItem
            {
                Label = "Help",
                Submenu = new[] { BuildUpdateItem() }
            });

            return template.ToArray();
        }

        /// <summary>
        /// Builds the live menu from the attached circuit's state.
        /// </summary>
        internal MenuItem[] BuildTemplate(MenuStateSnapshot state, StartPageConfiguration startPage)
        {
            // Top-level order is fixed: the macOS app menu (on macOS only), then File, Edit, View,
            // Export, Library and Help.
            var template = new List<MenuItem>();
            if (System.OperatingSystem.IsMacOS())
            {
                template.Add(BuildMacAppMenu());
            }
            template.Add(BuildFileMenu(state, startPage));
            template.Add(BuildEditMenu());
            template.Add(BuildViewMenu(state));
            template.Add(BuildExportMenu(state));
            template.Add(BuildLibraryMenu());
            template.Add(BuildHelpMenu());
            return template.ToArray();
        }

        /// <summary>
        /// About and Settings go through Dispatch; the remaining entries are native roles that
        /// Electron handles itself.
        /// </summary>
        private MenuItem BuildMacAppMenu() => new()
        {
            Role = MenuRole.appmenu,
            Submenu = new[]
            {
                new MenuItem { Label = "About ZentaNex", Click = () => Dispatch(new MenuCommand(MenuCommandId.HelpAbout)) },
                new MenuItem { Type = MenuType.separator },
                new MenuItem { Label = "Settings...", Accelerator = "Cmd+,", Click = () => Dispatch(new MenuCommand(MenuCommandId.AppSettings)) },
                new MenuItem { Type = MenuType.separator },
                new MenuItem { Role = MenuRole.services },
                new MenuItem { Type = MenuType.separator },
                new MenuItem { Role = MenuRole.hide },
                new MenuItem { Role = MenuRole.hideOthers },
                new MenuItem { Role = MenuRole.unhide },
                new MenuItem { Type = MenuType.separator },
                new MenuItem { Role = MenuRole.quit }
            }
        };

        /// <summary>
        /// canOpen is true whenever the snapshot has an open file, and canInteract is false while
        /// busy. Open and Open Recent depend only on canInteract, Pin depends only on canOpen, and
        /// Save and Close need both.
        /// </summary>
        private MenuItem BuildFileMenu(MenuStateSnapshot state, StartPageConfiguration startPage)
        {
            // Controls that would leave or change the document are disabled while busy.
            bool canOpen = state.HasOpenFile;
            bool canInteract = !state.IsBusy;
            var items = new List<MenuItem>
            {
                new()
                {
                    Label = "Open...",
                    Accelerator = "CmdOrCtrl+O",
                    Enabled = canInteract,
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.FileOpen))
                },
                BuildOpenRecentMenu(startPage, canInteract),
                new()
                {
                    Label = state.IsOpenFilePinned ? "Unpin File" : "Pin File",
                    Enabled = canOpen,
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.FilePinToggle))
                },
                new() { Type = MenuType.separator },
                new()
                {
                    Label = "Save",
                    Accelerator = "CmdOrCtrl+S",
                    Enabled = canOpen && !state.IsBusy,
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.FileSave))
                },
                new() { Label = "Save As...", Enabled = false },
                new()
                {
                    Label = "Close File",
                    Accelerator = "CmdOrCtrl+W",
                    Enabled = canOpen && !state.IsBusy,
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.FileClose))
                }
            };

            // The separator and Exit item are added only off macOS, where quitting otherwise has
            // no entry. Exit dispatches AppExit, which Dispatch turns into a quit even with no
            // circuit attached.
            if (!System.OperatingSystem.IsMacOS())
            {
                items.Add(new MenuItem { Type = MenuType.separator });
                var exitItem = new MenuItem
                {
                    Label = "Exit",
                    Accelerator = "Alt+F4",
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.AppExit))
                };
                // The Alt+F4 text is shown but not registered as a shortcut on Windows and Linux.
                MakeAcceleratorDisplayOnly(exitItem);
                items.Add(exitItem);
            }

            return new MenuItem { Label = "File", Submenu = items.ToArray() };
        }

        private MenuItem BuildOpenRecentMenu(StartPageConfiguration startPage, bool canOpen)
        {
            // Entries are reversed before the stable descending sort on DateModified, so entries
            // with equal dates appear in the opposite of their stored order. For example, stored A
            // then B with the same date show as B, A.
            var recent = startPage.FileEntries.AsEnumerable()
                .Reverse()
                .Where(x => x.Type == StartPageFileEntryType.Recent)
                .OrderByDescending(x => x.DateModified)
                .ToList();
            // Pinned entries use the same ordering and form the second group of the submenu.
            var links = startPage.FileEntries.AsEnumerable()
                .Reverse()
                .Where(x => x.Type == StartPageFileEntryType.Pinned)
                .OrderByDescending(x => x.DateModified)
                .ToList();

            // File names that appear on more than one entry (e.g. the same file opened from
            // two folders); those are shown with their containing folder, the rest by name alone.
            var duplicateNames = recent
                .Concat(links)
                .Select(x => Path.GetFileName(x.FileName))
                .GroupBy(name => name)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet();

            // Example: "/x/a/data.sav" and "/y/b/data.sav" both yield "data.sav", so their labels
            // become "data.sav (a)" and "data.sav (b)"; a unique name such as "notes.dta" stays as
            // is. An entry listed as both recent and pinned also counts twice and gets its folder.
            string MenuLabel(StartPageFileEntry entry)
            {
                var name = Path.GetFileName(entry.FileName);
                var shown = duplicateNames.Contains(name)
                    ? name + " (" + Path.GetFileName(Path.GetDirectoryName(entry.FileName)) + ")"
                    : name;
                return shown;
            }

            // Copies the path to a local so each click closure keeps its own entry's path. Every
            // item is enabled or disabled together by the flag passed in, which the File menu sets
            // from the busy state.
            MenuItem FileItem(StartPageFileEntry entry)
            {
                var path = entry.FileName;
                return new MenuItem
                {
                    Label = MenuLabel(entry),
                    Enabled = canOpen,
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.FileOpenPath, path))
                };
            }

            var submenu = new List<MenuItem>();
            submenu.AddRange(recent.Select(FileItem));
            // A separator goes between the groups only when both are non-empty, so no leading,
            // trailing or lone separator appears.
            if (recent.Count > 0 && links.Count > 0)
            {
                submenu.Add(new MenuItem { Type = MenuType.separator });
            }
            submenu.AddRange(links.Select(FileItem));

            // With no entries at all, a disabled placeholder keeps the submenu from being empty.
            if (submenu.Count == 0)
            {
                submenu.Add(new MenuItem { Label = "No Recent Files", Enabled = false });
            }

            return new MenuItem { Label = "Open Recent", Submenu = submenu.ToArray() };
        }

        /// <summary>
        /// One HasOpenFile flag enables all four export entries. The leaf items set no Enabled of
        /// their own and rely on their parent submenu.
        /// </summary>
        private MenuItem BuildExportMenu(MenuStateSnapshot state)
        {
            bool canExport = state.HasOpenFile;
            return new MenuItem
            {
                Label = "Export",
                Submenu = new[]
                {
                    new MenuItem
                    {
                        Label = "Export Data",
                        Enabled = canExport,
                        Submenu = new[]
                        {
                            ExportItem("SAS (.sas7bdat / .sas7bcat)", "data-sas7bdat"),
                            ExportItem("SAS XPORT (.xpt)", "data-xport"),
                            ExportItem("SPSS (.sav / .zsav)", "data-sav"),
                            ExportItem("Stata (.dta)", "data-dta"),
                            ExportItem("Excel (.xlsx)", "data-xlsx"),
                            ExportItem("CSV", "data-csv"),
                            ExportItem("Feather (Arrow IPC)", "data-feather")
                        }
                    },
                    new MenuItem
                    {
                        Label = "Export Data Dictionary",
                        Enabled = canExport,
                        Submenu = new[]
                        {
                            ExportItem("PDF", "dict-pdf"),
                            ExportItem("HTML", "dict-html"),
                            ExportItem("Excel (.xlsx)", "dict-xlsx"),
                            ExportItem("CSV", "dict-csv")
                        }
                    },
                    new MenuItem
                    {
                        Label = "Export Metadata",
                        Enabled = canExport,
                        Submenu = new[]
                        {
                            ExportItem("DDI Lifecycle 3.3", "ddi-33"),
                            ExportItem("DDI Codebook", "ddi-25"),
                            new MenuItem { Type = MenuType.separator },
                            ExportItem("Schema.org Dataset (JSON-LD)", "jsonld-schemaorg"),
                            ExportItem("Croissant (JSON-LD)", "jsonld-croissant"),
                            ExportItem("CDIF Discovery (JSON-LD)", "jsonld-cdif"),
                            new MenuItem { Type = MenuType.separator },
                            ExportItem("DataCite", "datacite"),
                            ExportItem("DCAT", "dcat"),
                            ExportItem("Dublin Core (oai_dc)", "oai-dc"),
                            new MenuItem { Type = MenuType.separator },
                            ExportItem("Frictionless Data Package", "frictionless"),
                            ExportItem("CSV on the Web (CSVW)", "csvw"),
                            new MenuItem { Type = MenuType.separator },
                            ExportItem("PREMIS 3.0", "premis"),
                            new MenuItem { Type = MenuType.separator },
                            ExportItem("DataDoc (JSON)", "datadoc")
                        }
                    },
                    new MenuItem
                    {
                        Label = "Create Package...",
                        Enabled = canExport,
                        Click = () => Dispatch(new MenuCommand(MenuCommandId.ExportOpen, "package"))
                    }
                }
            };
        }

        /// <summary>
        /// Every leaf export item sends the same ExportOpen command and differs only by its token,
        /// which the circuit's dispatcher interprets; Create Package uses the same command with
        /// "package".
        /// </summary>
        private MenuItem ExportItem(string label, string exportToken)
            => new() { Label = label, Click = () => Dispatch(new MenuCommand(MenuCommandId.ExportOpen, exportToken)) };

        /// <summary>
        /// On macOS the item is left unchanged, so its accelerator stays registered. On Windows and
        /// Linux, RegisterAccelerator false shows the key text without binding it.
        /// </summary>
        private static void MakeAcceleratorDisplayOnly(MenuItem item)
        {
            if (System.OperatingSystem.IsWindows() || System.OperatingSystem.IsLinux())
            {
                // Don't assert the shortcut on Windows/Linux: it must stay presentational.
                item.RegisterAccelerator = false;
            }
        }

        /// <summary>
        /// Builds a disabled item whose shortcut text is shown but, on Windows and Linux, not
        /// registered.
        /// </summary>
        private static MenuItem DisabledEditItem(string label, string accelerator)
        {
            var item = new MenuItem { Label = label, Accelerator = accelerator, Enabled = false };
            MakeAcceleratorDisplayOnly(item);
            return item;
        }

        private MenuItem BuildEditMenu()
        {
            // The macOS branch uses native roles plus a disabled Find; every other platform gets
            // the disabled, display-only items below.
            if (System.OperatingSystem.IsMacOS())
            {
                // Native edit roles: these route to the focused element, so they work in the
                // workspace's text boxes with no JS interop needed.
                return new MenuItem
                {
                    Label = "Edit",
                    Submenu = new[]
                    {
                        new MenuItem { Role = MenuRole.undo },
                        new MenuItem { Role = MenuRole.redo },
                        new MenuItem { Type = MenuType.separator },
                        new MenuItem { Role = MenuRole.cut },
                        new MenuItem { Role = MenuRole.copy },
                        new MenuItem { Role = MenuRole.paste },
                        new MenuItem { Role = MenuRole.selectAll },
                        new MenuItem { Type = MenuType.separator },
                        new MenuItem { Label = "Find...", Enabled = false }
                    }
                };
            }

            // Windows/Linux: disabled items with display-only shortcuts. Settings lives in the
            // app menu on macOS.
            return new MenuItem
            {
                Label = "Edit",
                Submenu = new[]
                {
                    DisabledEditItem("Undo", "CmdOrCtrl+Z"),
                    DisabledEditItem("Redo", "CmdOrCtrl+Y"),
                    new MenuItem { Type = MenuType.separator },
                    DisabledEditItem("Find...", "CmdOrCtrl+F"),
                    new MenuItem { Type = MenuType.separator },
                    new MenuItem { Label = "Settings...", Click = () => Dispatch(new MenuCommand(MenuCommandId.AppSettings)) }
                }
            };
        }

        /// <summary>
        /// Fixed order of the five views. A view's index gives its shortcut, so i = 2 ("metadata")
        /// gets CmdOrCtrl+3, and reordering the array changes every shortcut.
        /// </summary>
        private MenuItem BuildViewMenu(MenuStateSnapshot state)
        {
            var viewItems = new (string Token, string Label)[]
            {
                ("variables", "Variables"),
                ("data", "Data"),
                ("metadata", "Metadata"),
                ("curation", "Curation"),
                ("analysis", "Analysis")
            };

            var items = new List<MenuItem>();
            for (var i = 0; i < viewItems.Length; i++)
            {
                // Local copy so each closure captures its own token.
                var token = viewItems[i].Token;
                // Without an open file, items are disabled and also unchecked even if ActiveView
                // still names a view. With a file, only the item whose token equals ActiveView is
                // checked.
                items.Add(new MenuItem
                {
                    Label = viewItems[i].Label,
                    Type = MenuType.checkbox,
                    Accelerator = $"CmdOrCtrl+{i + 1}",
                    Enabled = state.HasOpenFile,
                    Checked = state.HasOpenFile && state.ActiveView == token,
                    Click = () => Dispatch(new MenuCommand(MenuCommandId.ViewSelect, token))
                });
            }

            items.Add(new MenuItem { Type = MenuType.separator });
            // Each theme item is checked by direct comparison with state.Theme, so exactly one is
            // checked when Theme is System, Dark or Light.
            items.Add(new MenuItem
            {
                Label = "Appearance",
                Submenu = new[]
                {
                    ThemeItem("System", "system", state.Theme == ThemeMode.System),
                    ThemeItem("Dark", "dark", state.Theme == ThemeMode.Dark),
                    ThemeItem("Light", "light", state.Theme == ThemeMode.Light)
                }
            });

            return new MenuItem { Label = "View", Submenu = items.ToArray() };
        }

        /// <summary>
        /// Clicking sends ThemeSet with the token; the checkmark moves only when a new snapshot
        /// arrives and triggers a rebuild.
        /// </summary>
        private MenuItem ThemeItem(string label, string themeToken, bool isChecked) => new()
        {
            Label = label,
            Type = MenuType.checkbox,
            Checked = isChecked,
            Click = () => Dispatch(new MenuCommand(MenuCommandId.ThemeSet, themeToken))
        };

        /// <summary>
        /// Library entries are always enabled, whatever the open-file or busy state. Each one opens
        /// its section through LibraryOpen with the given token.
        /// </summary>
        private MenuItem BuildLibraryMenu() => new()
        {
            Label = "Library",
            Submenu = new[]
            {
                LibraryItem("Individuals", "individuals"),
                LibraryItem("Organizations", "organizations"),
                LibraryItem("Value Label Sets", "valueLabelSets"),
                LibraryItem("Vocabularies", "vocabularies"),
                LibraryItem("Profiles", "profiles")
            }
        };

        private MenuItem LibraryItem(string label, string sectionToken)
            => new() { Label = label, Click = () => Dispatch(new MenuCommand(MenuCommandId.LibraryOpen, sectionToken)) };

        /// <summary>
        /// Help menu for the attached state; the update item is built by the same method the
        /// unattached menu uses.
        /// </summary>
        private MenuItem BuildHelpMenu() => new()
        {
            Label = "Help",
            Submenu = new[]
            {
                new MenuItem
                {
                    Label = "Documentation",
                    // Opened from the Electron process (no circuit needed).
                    Click = () => _ = Electron.Shell.OpenExternalAsync("https://docs.vendor.example/datasets")
                },
                BuildUpdateItem(),
                new MenuItem { Type = MenuType.separator },
                new MenuItem { Label = "About ZentaNex", Click = () => Dispatch(new MenuCommand(MenuCommandId.HelpAbout)) }
            }
        };

        /// <summary>
        /// Reads updateService.State once while the menu is built. The label, enabled flag and
        /// click branch all use that captured state, which stays current because each StateChanged
        /// schedules a rebuild.
        /// </summary>
        private MenuItem BuildUpdateItem()
        {
            var update = updateService.State;
            // The item is disabled while a check or download is running, so neither can be started
            // again from the menu.
            var busy = update.Status is UpdateStatus.Checking or UpdateStatus.Downloading;
            return new MenuItem
            {
                Label = update.Status switch
                {
                    UpdateStatus.Checking => "Checking for Updates...",
                    UpdateStatus.Downloading => "Downloading Update...",
                    UpdateStatus.ReadyToRestart => "Restart to Apply Update",
                    _ => "Check for Updates..."
                },
                Enabled = !busy,
                Click = () =>
                {
                    // Branches on the captured status: ReadyToRestart applies the update and
                    // restarts, and every other enabled status starts an interactive check. Both
                    // tasks are discarded, not awaited.
                    if (update.Status == UpdateStatus.ReadyToRestart)
                    {
                        _ = updateService.ApplyAndRestartAsync();
                    }
                    else
                    {
                        _ = updateService.CheckForUpdatesInteractiveAsync();
                    }
                }
            };
        }
    }
}
