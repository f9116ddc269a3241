using System.Threading;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Figures;
using Renbetra.Figures.Compute;
using Serilog;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// <see cref="IFigureDataService"/> for the desktop app: reads the open
/// parquet file directly and computes figure output on a background
/// thread. Nothing is redacted — the data is already on the user's
/// machine.
/// </summary>
public sealed class LocalFigureDataService : IFigureDataService, IDisposable
{
    /// <summary>
    /// How long a save waits for in-flight figure computations to give up
    /// their file handle before telling the user to try again.
    /// </summary>
    private static readonly TimeSpan SaveDrainTimeout = TimeSpan.FromSeconds(30);

    private readonly DataFileService dataFileService;
    private readonly Renbetra.Data.Metadata.MetadataContext metadataContext;
    private readonly GeoJsonFileStore geoJsonFiles;
    private readonly IInteractionService interactionService;
    private readonly IPreferencesService preferencesService;

    // Guards the save-coordination state below.
    private readonly object gate = new();

    // Gates computations: starts completed ("no save running"); saving
    // swaps in a fresh, incomplete TCS and completes it once the file can
    // safely be replaced.
    private TaskCompletionSource saveFinished = CreateCompleted();

    // Every running computation with its cancellation source, so that
    // saving can ask them all to let go of the file and then wait for
    // exactly the set that was running — not for computations that start
    // after the save begins.
    private readonly Dictionary<Task, CancellationTokenSource> inFlight = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalFigureDataService"/> class.
    /// </summary>
    /// <param name="dataFileService">The desktop data-file service.</param>
    /// <param name="metadataContext">The open file's metadata context.</param>
    /// <param name="geoJsonFiles">Boundary files stored inside the open data file.</param>
    /// <param name="interactionService">The application shell interaction service.</param>
    /// <param name="preferencesService">The user preferences service.</param>
    public LocalFigureDataService(
        DataFileService dataFileService,
        Renbetra.Data.Metadata.MetadataContext metadataContext,
        GeoJsonFileStore geoJsonFiles,
        IInteractionService interactionService,
        IPreferencesService preferencesService)
    {
        this.dataFileService = dataFileService;
        this.metadataContext = metadataContext;
        this.geoJsonFiles = geoJsonFiles;
        this.interactionService = interactionService;
        this.preferencesService = preferencesService;

        dataFileService.FileSavePreparing += OnFileSavePreparingAsync;
        dataFileService.FileSaved += OnFileSaved;
    }

    /// <inheritdoc />
    public Task<FigureDataSourceInfo> LoadDataSourceAsync(
        Guid orgId,
        Guid recordId,
        Guid fileEntityId,
        CancellationToken cancellationToken = default)
    {
        var frame = dataFileService.DataFrameContext
            ?? throw new InvalidOperationException("No data file is open.");

        var parquetFileName = dataFileService.ParquetFileName
            ?? throw new InvalidOperationException("No data file is open.");

        var info = new FigureDataSourceInfo
        {
            FrameId = frame.Frame.Id,
            FileId = frame.Frame.GetFileId(metadataContext) ?? frame.Frame.Id,
            Name = frame.Frame.GetFirstLabel(metadataContext,
                Path.GetFileName(parquetFileName))
        };

        return Task.FromResult(info);
    }

    /// <inheritdoc />
    public async Task<FigureComputeResult?> ComputeAsync(
        Guid orgId,
        Guid recordId,
        Guid fileId,
        FigureComputeRequest request,
        CancellationToken cancellationToken = default)
    {
        while (true)
        {
            // A save in progress may be rewriting the file; wait for it to
            // finish. A computation started after the save completes reads
            // the saved file like any other.
            Task gate;
            lock (this.gate)
            {
                gate = saveFinished.Task;
            }

            // Only the caller's token is honoured here. Cancelling while waiting ends the call
            // with OperationCanceledException rather than returning null.
            await gate.WaitAsync(cancellationToken);

            var parquetFileName = dataFileService.ParquetFileName;
            if (parquetFileName is null)
            {
                return null;
            }

            // Linked, so a save — via dataFileService.FileSavePreparing —
            // can end the computation early instead of blocking the file
            // replacement for however long it takes.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);

            Task<FigureComputeResult?> compute;
            lock (this.gate)
            {
                if (saveFinished.Task != gate)
                {
                    cancellation.Dispose();
                    continue;
                }
                // The task is registered under the gate lock. That way a save taking its snapshot
                // either sees this computation and cancels it, or closed the gate before this
                // computation read it.
                compute = Task.Run(
                    () => new FigureComputeService().ComputeAsync(
                        parquetFileName,
                        request,
                        cancellation.Token),
                    cancellation.Token);

                inFlight[compute] = cancellation;
            }

            try
            {
                return await compute;
            }
            catch (Exception) when (cancellation.IsCancellationRequested &&
                !cancellationToken.IsCancellationRequested)
            {
                Log.Debug("Figure computation interrupted by a save; it will run again after the save");
                // The loop goes back to wait on the new gate, so an interrupted figure is
                // recomputed against the saved file.
                continue;
            }
            finally
            {
                lock (this.gate)
                {
                    inFlight.Remove(compute);
                }

                // This is disposed only after removal from inFlight, so a save can never Cancel a
                // disposed source.
                cancellation.Dispose();
            }
        }
    }

    /// <inheritdoc />
    public async Task<string?> LoadGeoJsonTextAsync(
        Guid orgId,
        Guid recordId,
        Guid fileEntityId,
        CancellationToken cancellationToken = default)
    {
        var parquetFileName = dataFileService.ParquetFileName
            ?? throw new InvalidOperationException("No data file is open.");

        await geoJsonFiles.EnsureLoadedAsync(parquetFileName);
        return geoJsonFiles.GetText(fileEntityId)
            ?? throw new InvalidOperationException(
                "This boundary file is no longer stored in the data file.");
    }

    /// <inheritdoc />
    public bool CanPickLocalGeoJson => true;

    /// <inheritdoc />
    public async Task<FigureGeoJsonPick?> PickLocalGeoJsonAsync(
        CancellationToken cancellationToken = default)
    {
        var parquetFileName = dataFileService.ParquetFileName
            ?? throw new InvalidOperationException("No data file is open.");

        var filters = new (string Description, string[] Extensions)[]
        {
            ("GeoJSON Files", ["*.geojson", "*.json"]),
            ("All Files", ["*.*"])
        };

        // The wildcard has to be listed first on Unix, or the native
        // open-file dialog drops the JSON files from its list.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            filters =
            [
                ("All Files", ["*.*"]),
                ("GeoJSON Files", ["*.geojson", "*.json"])
            ];
        }

        var preferences = await preferencesService.GetUserPreferences();
        var path = await interactionService.PromptForOpenFile(
            preferences.LastOpenDirectory,
            filters);

        if (path is null)
        {
            return null;
        }

        var fileInfo = new FileInfo(path);

        // 20L * 1024 * 1024 = 20,971,520 bytes. The MB figure in the message uses integer
        // division, so a 20.5 MB file is reported as 20 MB.
        const long MaxGeoJsonSize = 20L * 1024 * 1024;
        if (fileInfo.Length > MaxGeoJsonSize)
        {
            throw new InvalidOperationException(
                $"That boundary file is {fileInfo.Length / (1024 * 1024)} MB; the limit is " +
                $"{MaxGeoJsonSize / (1024 * 1024)} MB because it is stored inside the data file.");
        }

        var text = await File.ReadAllTextAsync(path, cancellationToken);

        // Make sure stored entries survive into the save this prepares,
        // then put the new one straight after them in the file.
        await geoJsonFiles.EnsureLoadedAsync(parquetFileName);
        // The new entry is added only after the stored entries have been loaded. Adding it earlier
        // would let the load run after it.
        var id = geoJsonFiles.Add(Path.GetFileName(path), text);

        preferences.LastOpenDirectory = Path.GetDirectoryName(path);
        await preferencesService.SaveUserPreferences(preferences);

        return new FigureGeoJsonPick(id, Path.GetFileName(path));
    }

    // Runs completely off the UI thread — the save path must not wait on
    // the UI, or a computation stuck on the file would deadlock the save
    // against a UI still trying to finish its dialog.
    private async Task OnFileSavePreparingAsync()
    {
        List<Task> active;

        lock (gate)
        {
            // Close the gate behind the computations running now. If a
            // previous save has not finished yet, its gate stays in place.
            if (saveFinished.Task.IsCompleted)
            {
                // A fresh TCS is swapped in only when no save is pending, so an overlapping save
                // reuses the existing gate. The one FileSaved call then releases both saves. The
                // RunContinuationsAsynchronously option keeps waiting computations from resuming
                // inline inside OnFileSaved's lock.
                saveFinished = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            // This snapshot is taken under the same lock that closes the gate. Any computation
            // registered after this point will see the closed gate first, so the save waits only
            // for this set.
            active = inFlight.Keys.ToList();

            // Ask for each of them to stop as soon as it notices rather
            // than wait for it to finish on its own.
            foreach (var cancellation in inFlight.Values)
            {
                cancellation.Cancel();
            }
        }

        if (active.Count == 0)
        {
            return;
        }

        // Faulted or cancelled computations do not end this wait early. WhenAll completes only
        // after every task has settled.
        var drained = Task.WhenAll(active);

        try
        {
            await drained.WaitAsync(SaveDrainTimeout);
        }
        catch (TimeoutException)
        {
            Log.Warning(
                "{Count} figure computation(s) did not stop within {Timeout} before a save",
                active.Count,
                SaveDrainTimeout);

            // When the timeout is reached, the exception goes back to the save path. The gate
            // stays closed until FileSaved or Dispose completes it.
            throw new InvalidOperationException(
                "Figure computations are still reading the file. Wait a moment and save again.");
        }
        catch (Exception exception)
        {
            // ComputeAsync already turned its cancellation into a rerun;
            // anything else has failed and will fail again when its figure
            // next stops.
            Log.Debug(exception, "Figure computations stopped before the save");
        }
    }

    private void OnFileSaved(object? sender, EventArgs e)
    {
        lock (gate)
        {
            // TrySetResult is used because a FileSaved event with no pending save would otherwise
            // throw on an already completed source.
            saveFinished.TrySetResult();
        }
    }

    private static TaskCompletionSource CreateCompleted()
    {
        var source = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        dataFileService.FileSavePreparing -= OnFileSavePreparingAsync;
        dataFileService.FileSaved -= OnFileSaved;

        // Anything still waiting on a save that will never come.
        lock (gate)
        {
            // This releases any ComputeAsync calls still waiting. Handlers are detached first, so
            // no new gate can be closed afterwards.
            saveFinished.TrySetResult();
        }
    }
}
