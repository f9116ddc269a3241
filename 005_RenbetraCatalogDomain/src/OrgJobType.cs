/*
 * Declares seven job types, numbered 0 to 6 in declaration order.
 */
namespace Renbetra.Catalog.Domain;

public enum OrgJobType
{
    FileIngest,
    FixityBatch,
    FixityReport,
    FixityFileReplace,
    DocumentGeneration,
    SearchReindex,
    CatalogDeletion,
}
