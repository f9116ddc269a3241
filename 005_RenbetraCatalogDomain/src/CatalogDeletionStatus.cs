/*
 * Declares six statuses numbered 0 to 5, so an unset value reads as Discovering.
 */
namespace Renbetra.Catalog.Domain;

public enum CatalogDeletionStatus
{
    Discovering,
    Removing,
    Waiting,
    Completed,
    Blocked,
    Queued
}
