using System.ComponentModel.DataAnnotations;
using Renbetra.Data;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Utility;

namespace ZentaNex.Blazor.Interaction;

public class DataImportOptions
{
    public DataImportOptions(ImportOptions options, ParquetOutputOptions outputOptions, DatasetEntity sourceDataset)
    {
        Options = options;
        OutputOptions = outputOptions;
        SourceDataset = sourceDataset;
        // A source with exactly one frame starts selected so the required selection is met without
        // user input; with none or several, the user must choose.
        if (sourceDataset.DataFrames.Count == 1)
        {
            SelectedDatasets = sourceDataset.DataFrames.ToList();
        }
        else
        {
            SelectedDatasets = new List<DataFrameEntity>();
        }
    }

    public ImportOptions Options { get; set; }

    public ParquetOutputOptions OutputOptions { get; }

    public DatasetEntity SourceDataset { get; private set; }

    /// <summary>
    /// Gets or sets the source frames, parallel to the <see cref="DatasetEntity.DataFrames"/>
    /// of <see cref="SourceDataset"/>: <c>Sources[i]</c> is the source behind
    /// <c>SourceDataset.DataFrames[i]</c>.
    /// </summary>
    public IReadOnlyList<DatasetSourceFrame> Sources { get; set; } = Array.Empty<DatasetSourceFrame>();

    public IQueryable<DataFrameEntity> AllDatasetsInSourceFile
        => SourceDataset.DataFrames.AsQueryable();

    /// <summary>
    /// Gets or sets the profile of a delimited-text source. Null for other source kinds.
    /// </summary>
    public CsvSourceProfile? CsvProfile { get; set; }

    /// <summary>
    /// Gets or sets the action that re-reads the source, if any.
    /// </summary>
    public Func<CancellationToken, Task>? RedetectAsync { get; set; }

    /// <summary>
    /// Gets or sets the exception raised while inspecting the source, if any.
    /// </summary>
    public Exception? InspectionError { get; set; }

    /// <summary>
    /// Only the first selected frame counts; -1 means nothing is selected.
    /// </summary>
    public int SelectedIndex =>
        SelectedDataset == null
            ? -1
            : SourceDataset.DataFrames.IndexOf(SelectedDataset);

    [Required]
    // This is called SelectedDatasets (instead of SelectedDataframes) to
    // keep the data binding name consistent with the UI.
    // ReSharper disable once InconsistentNaming
    [MinLengthCollection(1, "Please select a table.")]
    public IEnumerable<DataFrameEntity> SelectedDatasets { get; set; }

    public DataFrameEntity? SelectedDataset => SelectedDatasets.FirstOrDefault();
    /// <summary>
    /// Exactly one language, the default source language, is selected; an empty default yields no
    /// languages and fails this validation.
    /// </summary>
    [MinLengthCollection(1, "Please select a language.")]
    public IEnumerable<string> SelectedLanguages =>
        !string.IsNullOrEmpty(Options.DefaultSourceLanguage)
            ? [Options.DefaultSourceLanguage]
            : [];

    /// <summary>
    /// Gets or sets the diagnostics raised while planning the import.
    /// </summary>
    public IReadOnlyList<DatasetImportDiagnostic> Diagnostics { get; set; } =
        Array.Empty<DatasetImportDiagnostic>();

    /// <summary>
    /// Replaces the source of the import, preserving the frame selection by source identity
    /// where the new sources still contain it.
    /// </summary>
    /// <param name="sourceDataset">The dataset the replacement source opens into.</param>
    /// <param name="csvProfile">The resulting profile, or null for a source with nothing to inspect.</param>
    /// <param name="sources">
    /// The source frames behind <paramref name="sourceDataset"/>, parallel to its
    /// <see cref="DatasetEntity.DataFrames"/>; null leaves the current sources in place.
    /// </param>
    public void ReplaceSource(
        DatasetEntity sourceDataset,
        CsvSourceProfile? csvProfile,
        IReadOnlyList<DatasetSourceFrame>? sources = null)
    {
        // The old index is read before SourceDataset or Sources change, since it looks the
        // selection up in the current frames; taking it later would search the new dataset.
        var selectedIndex = SelectedIndex;
        // An index past the end of Sources (for example when Sources is still empty) gives no
        // identity, so the selection is not carried over.
        var selectedIdentity = selectedIndex >= 0 && selectedIndex < Sources.Count
            ? Sources[selectedIndex].Identity
            : null;

        if (sources is not null)
        {
            // The selection follows its source by identity, not position: if the chosen frame
            // moved from index 2 to 0, index 0 is selected; if it is gone, the index becomes -1.
            selectedIndex = selectedIdentity is null
                ? -1
                : sources.ToList()
                    .FindIndex(item => item.Identity == selectedIdentity);
            Sources = sources;
        }

        SourceDataset = sourceDataset;
        CsvProfile = csvProfile;

        // A surviving index is kept only when it fits the new frames; otherwise a single-frame
        // source is selected automatically, matching the constructor, and anything else leaves the
        // selection empty.
        SelectedDatasets = selectedIndex >= 0 && selectedIndex < sourceDataset.DataFrames.Count
            ? new List<DataFrameEntity> { sourceDataset.DataFrames[selectedIndex] }
            : sourceDataset.DataFrames.Count == 1
                ? sourceDataset.DataFrames.ToList()
                : [];
    }
}
