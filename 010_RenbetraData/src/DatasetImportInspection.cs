/*
 * Read-only results of inspecting a dataset import: the dataset entity, its frames, and any
 * diagnostics, sources and CSV profile.
 */
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data;

public sealed class DatasetImportInspection
{
    internal DatasetImportInspection(DatasetEntity dataset, IReadOnlyList<DatasetImportFrame> frames)
    {
        Dataset = dataset;
        Frames = frames;
    }

    public DatasetEntity Dataset { get; }

    public IReadOnlyList<DatasetImportFrame> Frames { get; }

    /// <summary>
    /// Starts as an empty array, so callers never see null unless code inside the assembly sets it
    /// to null.
    /// </summary>
    public IReadOnlyList<DatasetImportDiagnostic> Diagnostics { get; internal init; } =
        Array.Empty<DatasetImportDiagnostic>();

    public IReadOnlyList<DatasetSourceFrame> Sources { get; internal init; } =
        Array.Empty<DatasetSourceFrame>();

    public CsvSourceProfile SourceProfile { get; internal init; }
}

public sealed class DatasetImportFrame
{
    internal DatasetImportFrame(Guid sessionId, DataFrameEntity metadata)
    {
        SessionId = sessionId;
        // Each frame gets a fresh random handle. Two frames built from the same session and
        // metadata still get different handles.
        Handle = Guid.NewGuid();
        Metadata = metadata;
    }

    internal Guid SessionId { get; }

    public Guid Handle { get; }

    public DataFrameEntity Metadata { get; }
}
