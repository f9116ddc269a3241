/*
 * Renders a read-only pane that describes the current data file, the file it was imported from,
 * counts for the table, and its identifiers. Everything is read from DataFileService and
 * MetadataContext as the pane renders. The two FileInfo snapshots are refreshed when parameters
 * are set and again whenever the service raises FileSaved, an event the component subscribes to on
 * initialization and leaves on disposal. The SHA-256 checksum is computed only on a click, on a
 * thread-pool task. It is stored on the service with the file's length and write time, and shown
 * only while FileChecksum.IsCurrentFor accepts the current snapshot. The render tree is built by
 * hand, with each section in its own region, so every helper restarts its sequence numbers at
 * zero.
 */
using BlazorDatasheet.Extensions;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Utility;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Copy = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Copy;
using Microsoft.JSInterop;
using Serilog;
using System.Security.Cryptography;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.DesktopBlazor.DatasetViews;

/// <summary>
/// The File pane shows facts about the file and the table it holds.
///
/// Nothing here is edited and nothing is entered. File facts are read from the file
/// on disk.
/// </summary>
/// <remarks>
/// The view is rendered from the annotated entities and the file on disk, so it keeps
/// no state of its own. The one thing remembered is the last checksum, and that lives on
/// <see cref="DataFileService.ParquetChecksum"/>, because a computation over a very large
/// file is not to be repeated.
/// </remarks>
public class FilePaneView : ComponentBase, IDisposable
{
    [Inject]
    public required DataFileService DataFileService { get; set; }

    [Inject]
    public required MetadataContext MetadataContext { get; set; }

    [Inject]
    public required IInteractionService InteractionService { get; set; }

    [Inject]
    public required IJSRuntime JS { get; set; }

    /// <summary>
    /// Shell is a cascading value and may be absent, in which case the Variables and Library
    /// handlers do nothing.
    /// </summary>
    [CascadingParameter]
    public Shell? Shell { get; set; }

    /// <summary>
    /// Asks to open a Topic in the ontology tree, so the User can change where a label
    /// or a statement of provenance is written.
    /// </summary>
    [Parameter]
    public EventCallback<string> TopicRequested { get; set; }

    /// <summary>
    /// Every derived property below reads through this on each render. When the service has no
    /// DataFrameContext, they fall back to "Untitled", zero or null instead of throwing.
    /// </summary>
    private DataFrameContext? Context => DataFileService.DataFrameContext;

    /// <summary>
    /// The label for the table: the first label of the Data Frame.
    /// </summary>
    private string TableTitle => Context?.FirstLabel is { Length: > 0 } label ? label : "Untitled";

    /// <summary>
    /// The record count is asked of the frame through the metadata context on every render, so its
    /// cost is paid each time the pane redraws.
    /// </summary>
    private long RecordCount => Context?.Frame.GetRecordCount(MetadataContext) ?? 0;

    /// <summary>
    /// The number of Variables: the columns, leaving out the one flagged as
    /// missing-value codings.
    /// </summary>
    private int VariableCount =>
        Context?.Columns.Count(column => !column.GetIsFlaggedMissingValues(MetadataContext)) ?? 0;

    /// <summary>
    /// The count of value label sets held by the context, or 0 when there is no context.
    /// </summary>
    private int ValueLabelSetCount => Context?.ValueLabels.Count ?? 0;

    /// <summary>
    /// Each identifier is null when its source is missing, and RenderIdentifiersSection then leaves
    /// out that row.
    /// </summary>
    private Guid? DatasetId => DataFileService.CatalogRecord?.RootEntity?.Id;
    private Guid? TableId => Context?.Frame.Id;
    /// <summary>
    /// Takes the first entity, in the dictionary's enumeration order, that reports itself a
    /// distribution. If several qualify, that order decides which Id is shown.
    /// </summary>
    private Guid? DistributionId => Context?.EntitiesById.Values.FirstOrDefault(entity => entity.IsDistribution())?.Id;

    /// <summary>
    /// The Topic for the dataset title, so the reminder about where a title lives can
    /// send the User to write one.
    /// </summary>
    private string? TitleTopic => TopicOf("http://purl.org/dc/terms/title");

    /// <summary>
    /// The Topic for provenance, the statement of how the data were prepared.
    /// </summary>
    private string? ProvenanceTopic => TopicOf("http://purl.org/dc/terms/provenance");

    /// <summary>
    /// Empty when there is no source file. It is read only inside the imported-from section, which
    /// is skipped in that case.
    /// </summary>
    private string ImportedFormat => importedFrom is null ? string.Empty : FileFacts.DescribeImportFormat(importedFrom.Name);

    /// <summary>
    /// These are snapshots taken by RefreshFileInfo. Each is null when its path is blank or the
    /// file does not exist, and each changes only when parameters are set or the service reports a
    /// save.
    /// </summary>
    private FileInfo? dataFile;
    private FileInfo? importedFrom;

    /// <summary>
    /// The checksum the File pane is displaying. It is kept on the
    /// <see cref="DataFileService"/>, so it survives the pane being disposed and
    /// reattached. Null while the file has never been checksummed or the last checksum
    /// is stale.
    /// </summary>
    private string? CurrentChecksum
    {
        get
        {
            FileChecksum? checksum = DataFileService.ParquetChecksum;
            // A stored checksum needs a current FileInfo to be checked against, so it is hidden
            // whenever the data file snapshot is missing.
            if (checksum is null || dataFile is null)
            {
                return null;
            }

            // A checksum recorded for an earlier state of the file yields null. The checksum cell
            // then falls back to the Compute button, so a stale hash is never displayed or copied.
            return checksum.IsCurrentFor(dataFile) ? checksum.Sha256 : null;
        }
    }

    /// <summary>
    /// Set for the whole hash. It drives the "Computing…" placeholder and blocks a second start.
    /// </summary>
    private bool isComputingChecksum;
    /// <summary>
    /// The message is shown beside the Compute button and cleared when the next attempt begins.
    /// </summary>
    private string? checksumError;
    /// <summary>
    /// Owned by this component. It is replaced on each computation and cancelled on Dispose.
    /// </summary>
    private CancellationTokenSource? checksumCancellation;

    protected override void OnInitialized()
    {
        // Balanced by the unsubscribe in Dispose. Without it, the service would keep calling into
        // a disposed component after every save.
        DataFileService.FileSaved += OnFileSaved;
    }

    protected override void OnParametersSet()
    {
        // Runs before the first render and whenever the parent passes parameters, so a file the
        // service switched to is picked up on the parent's next render.
        RefreshFileInfo();
    }

    public void Dispose()
    {
        DataFileService.FileSaved -= OnFileSaved;
        // Cancelling before disposing lets a running hash end with OperationCanceledException,
        // which ComputeChecksumAsync swallows without setting an error.
        checksumCancellation?.Cancel();
        checksumCancellation?.Dispose();
    }

    private void OnFileSaved(object? sender, EventArgs args)
    {
        // FileSaved may be raised off the renderer's synchronization context. InvokeAsync moves
        // the refresh and StateHasChanged onto it.
        InvokeAsync(() =>
        {
            RefreshFileInfo();
            StateHasChanged();
        });
    }

    private void RefreshFileInfo()
    {
        dataFile = ExistingFile(DataFileService.ParquetFileName);
        importedFrom = ExistingFile(DataFileService.ImportedFromFileName);
    }

    private static FileInfo? ExistingFile(string? path)
    {
        // A null, empty or whitespace path gives null, as does a path to a missing file. The data
        // file section then shows its not-found note and the imported-from section is skipped.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        FileInfo file = new FileInfo(path);
        return file.Exists ? file : null;
    }

    /// <summary>
    /// Finds the first Topic the Dataset carries for a Metaproperty, so an action for it
    /// can be offered.
    /// </summary>
    private string? TopicOf(string propertyUri)
    {
        // Without a root entity on the catalog record there is no shape to look up, so no link is
        // offered.
        EntityResponse? dataset = DataFileService.CatalogRecord?.RootEntity;
        if (dataset is null)
        {
            return null;
        }

        // Takes the first profile detail for the dataset's shape and the given property. The
        // string from GetFirstLanguage on its Topic becomes both the link text and the value
        // passed to TopicRequested.
        MetapropertyProfileInfo? profile = MetadataContext
            .GetMetapropertyInfo(dataset.ShapeUri, propertyUri).ProfileDetails.FirstOrDefault();
        return profile?.Topic?.GetFirstLanguage();
    }

    /// <summary>
    /// Computes the checksum of the data file. This reads the whole file, so it is
    /// never done on load but on the User's click, in the background; it is cancelled
    /// when the File pane goes away.
    /// </summary>
    private async Task ComputeChecksumAsync()
    {
        string? path = DataFileService.ParquetFileName;
        // The flag stops a click that arrives before the re-render from starting a second hash. A
        // null path leaves nothing to hash.
        if (path is null || isComputingChecksum)
        {
            return;
        }

        // Any earlier token source is cancelled and released before a fresh one is made for this
        // run.
        checksumCancellation?.Cancel();
        checksumCancellation?.Dispose();
        checksumCancellation = new CancellationTokenSource();
        CancellationToken token = checksumCancellation.Token;

        // The handler yields at the first await. Blazor renders at that point, so the cell shows
        // "Computing…" while the hash runs.
        isComputingChecksum = true;
        checksumError = null;

        try
        {
            // Length and write time are read before hashing and stored with the hash, so
            // IsCurrentFor can later compare them with the file on disk.
            FileInfo file = new FileInfo(path);
            long length = file.Length;
            DateTime lastWriteTimeUtc = file.LastWriteTimeUtc;
            // Task.Run keeps the whole read and hash off the UI thread. The token both prevents
            // the task from starting and stops HashDataAsync partway through.
            string sha256 = await Task.Run(async () =>
            {
                using FileStream stream = File.OpenRead(path);
                byte[] hash = await SHA256.HashDataAsync(stream, token);
                // The 32-byte digest becomes 64 lowercase hexadecimal characters.
                return Convert.ToHexStringLower(hash);
            }, token);

            // Stored on the service, not in a field, so a disposed and recreated pane shows it
            // without recomputing.
            DataFileService.ParquetChecksum = new FileChecksum(sha256, length, lastWriteTimeUtc);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns quietly, with no error message. The finally block still clears
            // the flag.
            return;
        }
        catch (Exception exception)
        {
            // The path goes to Serilog as a structured property. The User sees only a generic
            // message.
            Log.Warning(exception, "Could not compute the checksum of {FileName}", path);
            checksumError = "The checksum could not be computed.";
        }
        finally
        {
            // Clearing the flag here covers success, failure and cancellation alike. Because the
            // callback was created with this component as receiver, the pane re-renders once the
            // task completes and shows the result.
            isComputingChecksum = false;
        }
    }

    private async Task CopyChecksumAsync()
    {
        // Reads CurrentChecksum again at click time, so a checksum that went stale after the last
        // render is not copied.
        string? checksum = CurrentChecksum;
        if (checksum is not null)
        {
            // Writes to the clipboard through the browser's clipboard API via JS interop. A
            // rejected promise surfaces as an exception from InvokeVoidAsync.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", checksum);
        }
    }

    private async Task ShowInFolderAsync()
    {
        if (dataFile is not null)
        {
            // Does nothing without a data file snapshot. The header button is also disabled in
            // that case.
            await InteractionService.OpenFolderAndSelectFile(dataFile.FullName);
        }
    }

    /// <summary>
    /// The counts summarize what the Dataset and DataFrame describe, so there is
    /// nothing to edit here - the editable values live on their own tabs.
    /// </summary>
    private async Task OpenVariablesAsync()
    {
        if (Shell is not null)
        {
            await Shell.SetActiveViewAsync("variables");
        }
    }

    private Task OpenLibraryAsync()
    {
        // Returns a completed task when there is no Shell, so the click's callback finishes at
        // once.
        return Shell?.OpenLibraryAsync("valueLabelSets") ?? Task.CompletedTask;
    }

    /// <summary>
    /// Each section gets its own sequence number and opens a region, so the helpers' literal
    /// sequence numbers never collide and stay fixed, letting the renderer match frames across
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-col file-pane");

        RenderHeader(builder, 2);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "metaform-scroll");
        RenderTableSection(builder, 5);
        RenderDataFileSection(builder, 6);
        RenderImportedFromSection(builder, 7);
        RenderIdentifiersSection(builder, 8);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-header");
        builder.AddMarkupContent(2,
            "<div><div class=\"metaform-title\">File</div>" +
            "<div class=\"metaform-subtitle\">Facts about this file and the table it holds. They come from the file itself and are not edited here.</div></div>" +
            "<span class=\"file-pane-spacer\"></span>");

        builder.OpenComponent<FluentButton>(3);
        builder.AddComponentParameter(4, nameof(FluentButton.Appearance), ButtonAppearance.Primary);
        builder.AddComponentParameter(5, nameof(FluentButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, ShowInFolderAsync));
        // Disabled whenever the data file snapshot is null, matching the guard in
        // ShowInFolderAsync.
        builder.AddComponentParameter(6, nameof(FluentButton.Disabled), dataFile is null);
        builder.AddComponentParameter(7, nameof(FluentButton.ChildContent), (RenderFragment)(content => content.AddContent(0, "Show in folder")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTableSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "file-pane-section");
        builder.AddMarkupContent(2, "<div class=\"file-pane-label\">Table</div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "file-pane-title");
        builder.AddContent(5, TableTitle);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "file-pane-note");
        builder.AddContent(8, "Named by the dataset title. ");
        // Read once per render. When it is null, the note ends after its first sentence with no
        // link.
        string? titleTopic = TitleTopic;
        if (titleTopic is not null)
        {
            RenderTopicLink(builder, 9, "Change it under ", titleTopic);
        }
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "file-pane-stats");
        // Records takes no link, so RenderStat gets null text and a default callback. "N0" groups
        // thousands under the current culture, turning 12345 into "12,345" in English cultures.
        RenderStat(builder, 12, "Records", RecordCount.ToString("N0"), null, default);
        RenderStat(builder, 13, "Variables", VariableCount.ToString("N0"), "Open Variables",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenVariablesAsync));
        RenderStat(builder, 14, "Value label sets", ValueLabelSetCount.ToString("N0"), "Open the Library",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenLibraryAsync));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderDataFileSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "file-pane-section");
        builder.AddMarkupContent(2, "<div class=\"file-pane-label\">Data file</div>");

        // A local copy lets the nested facts use one snapshot for this render.
        FileInfo? file = dataFile;
        if (file is not null)
        {
            builder.OpenElement(3, "dl");
            builder.AddAttribute(4, "class", "file-pane-facts");
            RenderFact(builder, 5, "File name", file.Name, "file-pane-mono");
            RenderFact(builder, 6, "Location", file.DirectoryName, "file-pane-mono file-pane-muted");
            // This is fixed text and is not read from the file.
            RenderFact(builder, 7, "Format", "Apache Parquet (application/vnd.apache.parquet)", null);
            RenderFact(builder, 8, "Size", FileFacts.FormatSize(file.Length), null);
            // Shown in local time under the current culture: the day without a leading zero, the
            // full month name, a four-digit year and a 24-hour time.
            RenderFact(builder, 9, "Written", file.LastWriteTime.ToString("d MMMM yyyy, HH:mm"), null);

            builder.OpenElement(10, "dt");
            builder.AddContent(11, "SHA-256");
            builder.CloseElement();
            builder.OpenElement(12, "dd");
            // The cell shows one of three states: the checksum with a copy button, a placeholder
            // while computing, or the Compute button.
            RenderChecksum(builder, 13);
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(14, "<div class=\"file-pane-note\">Read from the file on disk. The checksum describes the file as last saved.</div>");
        }
        else
        {
            // Sequence 15 lies outside the 3 to 14 used by the other branch, so the two branches
            // never share a number.
            builder.AddMarkupContent(15, "<div class=\"file-pane-note\">The data file was not found on disk.</div>");
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderChecksum(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        // A current checksum wins over the computing flag, so a stored hash still shows while a
        // recomputation runs.
        string? checksum = CurrentChecksum;
        if (checksum is not null)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "file-pane-checksum");

            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "file-pane-mono file-pane-muted");
            builder.AddContent(4, checksum);
            builder.CloseElement();

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "file-pane-icon-button");
            builder.AddAttribute(8, "title", "Copy checksum");
            builder.AddAttribute(9, "aria-label", "Copy checksum");
            // Passing an EventCallback as onclick makes the component re-render after the copy
            // completes.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyChecksumAsync));
            builder.OpenComponent<FluentIcon<Copy>>(11);
            builder.AddComponentParameter(12, "Value", new Copy());
            builder.AddComponentParameter(13, "Color", Color.Custom);
            builder.AddComponentParameter(14, "CustomColor", "currentColor");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (isComputingChecksum)
        {
            builder.AddMarkupContent(15, "<span class=\"file-pane-muted\">Computing…</span>");
        }
        else
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "file-pane-link");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ComputeChecksumAsync));
            builder.AddContent(20, "Compute");
            builder.CloseElement();

            // An error appears only beside the Compute button. ComputeChecksumAsync clears it when
            // the next attempt starts.
            if (checksumError is not null)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "file-pane-error");
                builder.AddAttribute(23, "role", "alert");
                builder.AddContent(24, checksumError);
                builder.CloseElement();
            }
        }
        builder.CloseRegion();
    }

    private void RenderImportedFromSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        FileInfo? source = importedFrom;
        // The whole section, heading included, is left out when there is no source file. The
        // region still opens and closes, so the sequence stays steady.
        if (source is not null)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "file-pane-section");
            builder.AddMarkupContent(2, "<div class=\"file-pane-label\">Imported from</div>");

            builder.OpenElement(3, "dl");
            builder.AddAttribute(4, "class", "file-pane-facts");
            RenderFact(builder, 5, "Source file", source.Name, "file-pane-mono");
            RenderFact(builder, 6, "Location", source.DirectoryName, "file-pane-mono file-pane-muted");
            RenderFact(builder, 7, "Format", ImportedFormat, null);
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "file-pane-note");
            builder.AddContent(10, "Kept for provenance and written to the exports that record a source file. ");
            string? provenanceTopic = ProvenanceTopic;
            if (provenanceTopic is not null)
            {
                RenderTopicLink(builder, 11, "Notes about how the data were prepared go under ", provenanceTopic);
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderIdentifiersSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "file-pane-section");
        builder.AddMarkupContent(2, "<div class=\"file-pane-label\">Identifiers</div>");

        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "file-pane-facts");
        // Each row appears only when its Guid is available, so the list can be empty. The default
        // Guid format gives 36 characters with hyphens.
        if (DatasetId is Guid datasetId)
        {
            RenderFact(builder, 5, "Dataset", datasetId.ToString(), "file-pane-mono file-pane-muted");
        }
        if (TableId is Guid tableId)
        {
            RenderFact(builder, 6, "Table", tableId.ToString(), "file-pane-mono file-pane-muted");
        }
        if (DistributionId is Guid distributionId)
        {
            RenderFact(builder, 7, "File", distributionId.ToString(), "file-pane-mono file-pane-muted");
        }
        builder.CloseElement();

        builder.AddMarkupContent(8, "<div class=\"file-pane-note\">Referenced by exports and the catalog. Fixed.</div>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTopicLink(RenderTreeBuilder builder, int sequence, string lead, string topic)
    {
        builder.OpenRegion(sequence);
        builder.AddContent(0, lead);
        builder.OpenElement(1, "button");
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "class", "file-pane-link");
        // The lambda captures the topic of this render. Invoking an EventCallback with no delegate
        // bound completes without doing anything, so an unhandled TopicRequested is harmless.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TopicRequested.InvokeAsync(topic)));
        builder.AddContent(5, topic);
        builder.CloseElement();
        builder.AddContent(6, ".");
        builder.CloseRegion();
    }

    /// <summary>
    /// Static, because everything it needs arrives as arguments. The link button is emitted only
    /// when linkText is not null.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, int sequence, string label, string value, string? linkText, EventCallback<MouseEventArgs> onLink)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "file-pane-stat-label");
        builder.AddContent(3, label);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "file-pane-stat-value");
        builder.AddContent(6, value);
        builder.CloseElement();

        if (linkText is not null)
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "file-pane-link file-pane-stat-link");
            builder.AddAttribute(10, "onclick", onLink);
            builder.AddContent(11, linkText);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value may be null, as DirectoryName is for a root path, and the dd is then emitted with
    /// no text.
    /// </summary>
    private static void RenderFact(RenderTreeBuilder builder, int sequence, string term, string? value, string? valueClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "dt");
        builder.AddContent(1, term);
        builder.CloseElement();
        builder.OpenElement(2, "dd");
        // Attributes must be added before any child content in a Blazor element, so the optional
        // class is set before AddContent.
        if (valueClass is not null)
        {
            builder.AddAttribute(3, "class", valueClass);
        }
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
