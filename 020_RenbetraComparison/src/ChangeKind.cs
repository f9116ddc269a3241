/*
 * Enumerates item-level change categories: unchanged, added, removed, modified or moved.
 */
namespace Renbetra.Comparison;

public enum ChangeKind
{
    Unchanged,
    Added,
    Removed,
    Modified,
    Moved
}
