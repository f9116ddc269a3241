/*
 * Keeps the state of one background job for display and raises DatasetProgressChanged each time
 * that state changes. Dataset conversion reports arrive through ProgressMonitor, while callers set
 * statistics progress and plain messages directly. SetDone returns every field to its initial
 * value.
 */
using Renbetra.Data.CommandContracts.Progress;
using Serilog;

namespace ZentaNex.Blazor.Services;

public class ProgressService
{
    public IProgress<DatasetProgress> ProgressMonitor { get; init; }
    public CancellationToken CancellationToken { get; }

    public bool IsWorkingBackgroundJob { get; set; } = false;
    public string BackgroundWorkMessage { get; set; } = "";
    public int BackgroundWorkCurrent { get; internal set; } = 0;
    public int? BackgroundWorkTotal { get; set; } = null;

    public event EventHandler? DatasetProgressChanged;

    public ProgressService()
    {
        // Progress<T> delivers reports through the synchronization context captured here, or
        // through the thread pool if there is none, so handlers may run off the reporting thread.
        ProgressMonitor = new Progress<DatasetProgress>(OnDatasetProgressChanged);
    }

    private void OnDatasetProgressChanged(DatasetProgress progress)
    {
        IsWorkingBackgroundJob = true;
        BackgroundWorkMessage = $"Converting data - {progress.Phase} - {progress.Label}";
        BackgroundWorkCurrent = (int)progress.Completed;
        BackgroundWorkTotal = (int)progress.Total;
        TriggerDatasetProgressChanged();
    }

    private void TriggerDatasetProgressChanged()
    {
        try
        {
            // Handler exceptions are logged instead of propagating back into the job that reported
            // progress.
            DatasetProgressChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in DatasetProgressChanged event handlers");
        }
    }

    public void UpdateStatisticsProgress(int rowStart, int rowEnd, int processed, int total, string? message)
    {
        IsWorkingBackgroundJob = true;
        // A blank message keeps the previous text while the counts still update.
        if (!string.IsNullOrWhiteSpace(message))
        {
            BackgroundWorkMessage = $"Computing statistics - " + message;
        }
        BackgroundWorkCurrent = processed;
        BackgroundWorkTotal = total;
        TriggerDatasetProgressChanged();
    }

    public void SetWorkingWithMessage(string message)
    {
        IsWorkingBackgroundJob = true;
        BackgroundWorkMessage = message;
        TriggerDatasetProgressChanged();
    }

    public void SetDone()
    {
        IsWorkingBackgroundJob = false;
        BackgroundWorkMessage = "";
        BackgroundWorkCurrent = 0;
        BackgroundWorkTotal = null;
        TriggerDatasetProgressChanged();
    }
}
