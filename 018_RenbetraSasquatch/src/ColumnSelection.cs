/*
 * Describes which columns a read keeps: all of them, none, a list of names or a list of
 * non-negative indexes. The factory methods copy the input into a read-only array, so later
 * changes to the caller's collection do not change the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renbetra.Sasquatch;

public sealed class ColumnSelection
{
    public static ColumnSelection All { get; } = new(null, null);
    /// <summary>
    /// An empty selection is stored as an empty index list, not as null. The projection therefore
    /// takes its index path and produces zero columns instead of treating it like All.
    /// </summary>
    public static ColumnSelection None { get; } = new(null, []);

    private ColumnSelection(IReadOnlyList<string>? names, IReadOnlyList<int>? indices)
    {
        Names = names;
        Indices = indices;
    }

    internal IReadOnlyList<string>? Names { get; }
    internal IReadOnlyList<int>? Indices { get; }

    public static ColumnSelection ByNames(params string[] names) => ByNames((IEnumerable<string>)names);

    public static ColumnSelection ByNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var copy = names.ToArray();
        foreach (var name in copy) ArgumentNullException.ThrowIfNull(name);
        return copy.Length == 0 ? None : new(Array.AsReadOnly(copy), null);
    }

    public static ColumnSelection ByIndices(params int[] indices) => ByIndices((IEnumerable<int>)indices);

    public static ColumnSelection ByIndices(IEnumerable<int> indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        var copy = indices.ToArray();
        foreach (var index in copy) ArgumentOutOfRangeException.ThrowIfNegative(index);
        return copy.Length == 0 ? None : new(null, Array.AsReadOnly(copy));
    }
}
