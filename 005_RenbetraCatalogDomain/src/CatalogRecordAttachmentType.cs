namespace Renbetra.Catalog.Domain;

/// <summary>
/// Identifies how a logical file contributes to catalog-record readiness statistics.
/// </summary>
public enum CatalogRecordAttachmentType
{
    /// <summary>
    /// The readiness statistics for a record are counted per value here.
    /// </summary>
    CatalogFile,
    Markdown,
    VirtualDataFrame,
    ExactValueFrequencies
}
