/*
 * Holds one decoded numeric cell: its double value, missing-value kind and tag, the raw stored
 * word and width, with IsMissing true for any kind but None.
 */
using Apache.Arrow;

namespace Renbetra.Sasquatch.Internal;

internal readonly record struct XportNumericValue(
    double Value,
    SasMissingKind MissingKind,
    byte MissingTag,
    ulong RawWord,
    int StoredWidth)
{
    public bool IsMissing => MissingKind != SasMissingKind.None;
}
