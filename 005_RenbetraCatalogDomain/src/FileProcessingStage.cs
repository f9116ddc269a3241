namespace Renbetra.Catalog.Domain;

/// <summary>
/// Names the file-version processing lifecycle stages that both the worker
/// and the dashboard share, in their canonical order.
/// </summary>
public enum FileProcessingStage
{
    /// <summary>
    /// Declaration order is the canonical stage order that the worker and dashboard share, so do
    /// not reorder members.
    /// </summary>
    Downloading,
    Hashing,
    Identifying,
    Converting,
    Statistics,
    Profiling,
    RegisteringMetadata,
    Finalizing,
    RegisteringDerivedFiles,
    UploadingDerivedFiles,
    GeneratingDocument,
    ExportingDataset,
    UploadingGeneratedFile,
    RegisteringGeneratedFile,
    BuildingPackage,
}
