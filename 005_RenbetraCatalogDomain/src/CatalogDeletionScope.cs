/*
 * Declares three deletion scopes, numbered 0 to 2 in declaration order.
 */
namespace Renbetra.Catalog.Domain;

public enum CatalogDeletionScope
{
    LogicalFiles,
    PhysicalFiles,
    CatalogRecord
}
