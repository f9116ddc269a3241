/*
 * Enumerates field-level change categories; unlike ChangeKind, it has no unchanged value.
 */
namespace Renbetra.Comparison;

public enum FieldChangeKind
{
    Added,
    Removed,
    Modified
}
