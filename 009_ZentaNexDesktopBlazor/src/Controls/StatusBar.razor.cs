/*
 * Shows the open data file in the status bar: its title, a shortened path, languages, metadata
 * profiles and row and variable counts, plus a popover of file actions. OnInitialized subscribes
 * one handler to data file, progress and edit history events, and Dispose removes the same
 * handlers. The handler marshals to the renderer before re-rendering. Popover state is held in
 * isOpen and popoverFile, and each popover action calls ClosePopover before it does its work.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using static ZentaNex.DesktopBlazor.Services.FileSettingsDisplay;

namespace ZentaNex.DesktopBlazor.Controls;

public partial class StatusBar : IDisposable
{
    [Inject] public required DataFileService DataFileService { get; set; }
    [Inject] public required ProgressService ProgressService { get; set; }
    [Inject] public required MetadataContext MetadataContext { get; set; }
    [Inject] public EditService? EditService { get; set; }
    [Inject] public required IInteractionService InteractionService { get; set; }
    [Inject] public required ViewNavigationService ViewNavigation { get; set; }
    [CascadingParameter] public Shell? Shell { get; set; }

    /// <summary>
    /// Popover state: popoverFile is set only when the popover opens and the file exists on disk.
    /// </summary>
    private bool isOpen;
    private FileInfo? popoverFile;

    protected override void OnInitialized()
    {
        // Every subscription here must be mirrored in Dispose, or the services keep calling into a
        // removed component.
        DataFileService.FileOpened += OnStateChanged;
        DataFileService.FileClosed += OnStateChanged;
        DataFileService.FileSettingsChanged += OnStateChanged;
        ProgressService.DatasetProgressChanged += OnStateChanged;
        if (EditService is not null)
            EditService.HistoryChanged += OnStateChanged;
    }

    public void Dispose()
    {
        DataFileService.FileOpened -= OnStateChanged;
        DataFileService.FileClosed -= OnStateChanged;
        DataFileService.FileSettingsChanged -= OnStateChanged;
        ProgressService.DatasetProgressChanged -= OnStateChanged;
        if (EditService is not null)
            EditService.HistoryChanged -= OnStateChanged;
    }

    /// <summary>
    /// Events may be raised off the render context, so InvokeAsync is used before StateHasChanged.
    /// If no file name remains, the popover is hidden so it cannot show a closed file.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs args)
        => InvokeAsync(() =>
        {
            if (DataFileService.ParquetFileName is null)
                isOpen = false;
            StateHasChanged();
        });

    private void TogglePopover()
    {
        if (isOpen)
        {
            ClosePopover();
            return;
        }

        // A missing or deleted file leaves popoverFile null while the popover still opens.
        var path = DataFileService.ParquetFileName;
        var file = path is null ? null : new FileInfo(path);
        popoverFile = file is not null && file.Exists ? file : null;
        isOpen = true;
    }

    private void ClosePopover()
    {
        isOpen = false;
        popoverFile = null;
    }

    private string TableTitle
    {
        get
        {
            var label = DataFileService.DataFrameContext?.FirstLabel;
            return label is { Length: > 0 } ? label : "Untitled";
        }
    }

    private string? PopoverChecksum
    {
        get
        {
            // The hash is shown only when IsCurrentFor accepts the file captured when the popover
            // opened; otherwise null is returned and no checksum is shown.
            var checksum = DataFileService.ParquetChecksum;
            return checksum is not null && popoverFile is not null
                   && checksum.IsCurrentFor(popoverFile)
                ? checksum.Sha256
                : null;
        }
    }

    private async Task ShowFileDetailsAsync()
    {
        ClosePopover();
        ViewNavigation.RequestMetadataTopic("File");
        await Task.CompletedTask;
    }

    private async Task ShowInFolderAsync()
    {
        // Copied first because ClosePopover clears popoverFile.
        var file = popoverFile;
        ClosePopover();

        if (file is not null)
            await InteractionService.OpenFolderAndSelectFile(file.FullName);
    }

    private async Task ShowFileSettingsFromPopoverAsync()
    {
        ClosePopover();
        await ShowFileSettingsAsync();
    }

    private async Task ShowFileSettingsAsync()
    {
        if (Shell is not null)
            await Shell.ShowFileSettingsAsync();
    }

    private string? DisplayPath
    {
        get
        {
            var path = DataFileService.ParquetFileName;
            if (path is null)
                return null;

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The prefix test is ordinal and case-sensitive. With home "/home/u", the path
            // "/home/u/data/x.parquet" is shown as "~/data/x.parquet".
            return !string.IsNullOrEmpty(home) && path.StartsWith(home, StringComparison.Ordinal)
                ? "~" + path[home.Length..]
                : path;
        }
    }

    private List<string> LanguageNames
        => DataFileService.GetLanguages().Select(LanguageName).ToList();

    private string LanguagesText
    {
        get
        {
            var names = LanguageNames;
            // With three names ["English","French","German"] this gives "English and 2 more". Two
            // names are joined as "English, French", and no languages give an empty string.
            return names.Count > 2 ? $"{names[0]} and {names.Count - 1} more" : string.Join(", ", names);
        }
    }

    private string LanguagesTooltip
        => $"Languages: {string.Join(", ", LanguageNames)}. Click to change in File settings.";

    private string ProfilesText
    {
        get
        {
            var count = ActiveProfileLabels(MetadataContext).Count;
            // A count of 1 gives "1 profile", and 0 gives "0 profiles".
            return count == 1 ? "1 profile" : $"{count} profiles";
        }
    }

    private string ProfilesTooltip
        => $"Metadata profiles: {string.Join(", ", ActiveProfileLabels(MetadataContext))}. {ProfilesAction(DataFileService.CanChooseMetadataProfiles)}";

    private string? DimensionsText
    {
        get
        {
            if (DataFileService.DataFrameContext == null)
                return null;
            
            // Columns flagged as missing-value markers are not counted as variables.
            int dataVariableCount = DataFileService.DataFrameContext.Columns
                .Count(x => !x.GetIsFlaggedMissingValues(MetadataContext));

            long recordCount = this.DataFileService.DataFrameContext.Frame.GetRecordCount(MetadataContext);

            // N0 adds culture group separators with no decimals, so 12345 becomes "12,345" in
            // English cultures.
            return $"{recordCount:N0} rows, {dataVariableCount:N0} variables";
        }
    }
}
