/*
 * Links alias columns in a set of Stata frames to the columns they stand for in other frames, and
 * reads their cells by following a stored row link. Configure runs in three phases over all
 * readers: it attaches a resolver to each dataset, builds a binding for each alias column from the
 * frame's fralias_/frlink_ characteristics, and then resolves bindings depth-first so chained
 * aliases take the storage type of their final column. Descriptions are only created after all of
 * that. ReadAsync then follows the link column, checks that the linking keys still agree, and
 * reads the target cell, going through further aliases as needed.
 */
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal sealed class StataFramesetAliases : StataAliasResolver
{
    /// <summary>
    /// Binding slot for each column of _data, indexed like Columns; null means the column is read
    /// locally.
    /// </summary>
    private readonly StataDataset _data;
    private readonly Binding?[] _bindings;
    private readonly StataFrameCache _cache;

    private StataFramesetAliases(StataDataset data, StataFrameCache cache)
    {
        _data = data;
        _cache = cache;
        _bindings = new Binding?[data.Columns.Length];
    }

    /// <summary>
    /// Every dataset needs its resolver before the second pass starts, because the second pass
    /// reads both source and target resolvers through Aliases.
    /// </summary>
    internal static void Configure(Dictionary<string, StataReader> readers, StataFrameCache cache)
    {
        foreach (StataReader reader in readers.Values)
        {
            reader.Data.Aliases = new StataFramesetAliases(reader.Data, cache);
        }
        foreach ((string targetName, StataReader target) in readers)
        {
            StataDataset data = target.Data;
            StataFramesetAliases self = (StataFramesetAliases)data.Aliases!;
            // Only fralias_ and frlink_ characteristics, keyed by (variable, name); a repeated
            // pair throws instead of letting one value silently win.
            Dictionary<(string Variable, string Name), string> characteristics = [];
            foreach (StataCharacteristic characteristic in data.Metadata.Characteristics)
            {
                if (!(characteristic.Name.Value.StartsWith("fralias_", StringComparison.Ordinal) ||
                    characteristic.Name.Value.StartsWith("frlink_", StringComparison.Ordinal)))
                {
                    continue;
                }
                if (!characteristics.TryAdd((characteristic.Variable.Value, characteristic.Name.Value), characteristic.Contents.Value))
                {
                    throw new InvalidDataException("Duplicate operative alias/link characteristic.");
                }
            }
            for (int column = 0; column < data.Columns.Length; column++)
            {
                StataColumnMetadata alias = data.Columns[column];
                if (alias.StorageType != StataStorageType.Alias)
                {
                    continue;
                }
                // The alias names its link column, the link column names the target frame, and the
                // alias names the target variable. The target frame is looked up by its key in
                // readers.
                string linkColumn = Characteristic(alias.Name.Value, "fralias_from");
                string linkFile = Characteristic(linkColumn, "frlink_fname2");
                string shortTargetName = Characteristic(alias.Name.Value, "fralias_varname");
                if (!readers.TryGetValue(linkFile, out StataReader? readerHolder))
                {
                    throw new InvalidDataException($"Alias '{alias.Name.Value}' names absent target frame '{linkFile}'.");
                }
                // The link must record this frame as its source and must have been generated into
                // the link column itself; only version 1 and 1:1 or m:1 links are accepted.
                if (Characteristic(linkColumn, "frlink_ver") != "1" ||
                    Characteristic(linkColumn, "frlink_mtyp") is not ("1:1" or "m:1") ||
                    Characteristic(linkColumn, "frlink_fname1") != targetName ||
                    Characteristic(linkColumn, "frlink_gen") != linkColumn)
                {
                    throw new InvalidDataException("Alias linking metadata has an unsupported version, cardinality, or source identity.");
                }
                int linkIndex = FindColumn(data, linkColumn);
                StataStorageType linkType = data.Columns[linkIndex].StorageType;
                // The link holds one-based row numbers that are read straight from this file, so
                // it cannot be text or another alias.
                if (linkType is StataStorageType.String or StataStorageType.StrL or StataStorageType.Alias)
                {
                    throw new InvalidDataException("A frame link must be a local numeric column.");
                }
                // The stored target count is optional, but when it is present it must be plain
                // digits and match the target's current RowCount. For example, "500" against 499
                // rows throws.
                if (characteristics.TryGetValue((linkColumn, "frlink_N2"), out string? expectedCount) &&
                    (!long.TryParse(expectedCount, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long expected) || expected != readerHolder.Data.RowCount))
                {
                    throw new InvalidDataException("A frame link's stored target count is stale.");
                }
                // Passing null separators splits on whitespace, so "id year" becomes two names;
                // the lists pair up by position.
                string[] localNames = Characteristic(linkColumn, "frlink_vl1").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                string[] targetNames = Characteristic(linkColumn, "frlink_vl2p").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (localNames.Length == 0 || localNames.Length != targetNames.Length)
                {
                    throw new InvalidDataException("A frame link needs matching nonempty linking-key lists.");
                }
                int[] localKeys = localNames.Select(FindLocalColumn).ToArray();
                int[] targetKeys = targetNames.Select((string name) => FindColumn(readerHolder.Data, name)).ToArray();
                self._bindings[column] = new Binding(linkFile, readerHolder.Data, FindColumn(readerHolder.Data, shortTargetName), linkIndex, localKeys, targetKeys);
                continue;

                int FindLocalColumn(string name)
                {
                    return FindColumn(data, name);
                }

                string Characteristic(string variable, string name)
                {
                    return characteristics.TryGetValue((variable, name), out string? value) && value.Length > 0 ? value :
                        throw new InvalidDataException($"Missing alias characteristic {variable}[{name}].");
                }
            }
        }
        // Visit state per (dataset, column): 0 means unvisited, 1 means in progress, and 2 means
        // resolved. It is shared across all frames so that cycles between frames are caught.
        Dictionary<(StataDataset Data, int Column), byte> states = [];
        foreach (StataReader reader in readers.Values)
        {
            StataFramesetAliases self = (StataFramesetAliases)reader.Data.Aliases!;
            for (int column = 0; column < self._bindings.Length; column++)
            {
                self.Resolve(column, states, 0);
            }
        }
        foreach (StataReader reader in readers.Values)
        {
            reader.Data.CreateDescriptions();
        }
    }

    /// <summary>
    /// Resolves every dependency before this column: the target column, then the local and target
    /// key columns. An alias of an alias therefore takes the final storage type and release rather
    /// than the Alias type. Finding a column that is still in progress means there is a cycle.
    /// </summary>
    private void Resolve(int column, Dictionary<(StataDataset Data, int Column), byte> states, int depth)
    {
        Binding? binding = _bindings[column];
        if (binding is null)
        {
            return;
        }
        (StataDataset, int) id = (_data, column);
        byte state = states.GetValueOrDefault(id);
        if (state == 2)
        {
            return;
        }
        if (state == 1 || depth >= 128)
        {
            throw new InvalidDataException("Alias dependencies contain a cycle or exceed 128 links.");
        }
        states[id] = 1;
        StataFramesetAliases target = (StataFramesetAliases)binding.Target.Aliases!;
        target.Resolve(binding.Column, states, depth + 1);
        foreach (int key in binding.LocalKeys)
        {
            Resolve(key, states, depth + 1);
        }
        foreach (int key in binding.TargetKeys)
        {
            target.Resolve(key, states, depth + 1);
        }
        StataColumnMetadata underlying = binding.Target.Columns[binding.Column];
        // If the target is itself an alias, it was resolved above, so its ResolvedAlias carries
        // the real type.
        StataStorageType storage = underlying.ResolvedAlias?.StorageType ?? underlying.StorageType;
        int release = underlying.ResolvedAlias?.Release ?? binding.Target.Release;
        _data.Columns[column].ResolveAlias(new StataResolvedAlias(binding.TargetName, underlying.Name.Value, storage, release));
        // The alias shares the target's binary-column entry so that it is treated like the column
        // it reads.
        _data.BinaryColumns[column] = binding.Target.BinaryColumns[binding.Column];
        states[id] = 2;
    }

    internal override ValueTask<StataCell> ReadAsync(int column, long row, CancellationToken token)
    {
        return ReadCellAsync(column, row, token, 0);
    }

    /// <summary>
    /// Depth counts links followed in this one read and stops runaway chains at 128. The row is
    /// checked against this dataset, which on recursive calls is the target frame.
    /// </summary>
    private async ValueTask<StataCell> ReadCellAsync(int column, long row, CancellationToken token, int depth)
    {
        if (depth >= 128 || row < 0 || row >= _data.RowCount)
        {
            throw new InvalidDataException("Frame reference is cyclic or outside target row bounds.");
        }
        Binding? binding = _bindings[column];
        if (binding is null)
        {
            return await LocalCellAsync(column, row, token).ConfigureAwait(false);
        }
        StataCell linkCell = await LocalCellAsync(binding.Link, row, token).ConfigureAwait(false);
        // A missing link value of any kind means there is no matched row. The result is an empty
        // cell of the alias's resolved type, and keys and target are not read.
        if (StataMissingValue.Classify(linkCell.Release, linkCell.Storage, linkCell.Bits).Kind != StataMissingKind.None)
        {
            StataResolvedAlias resolved = _data.Columns[column].ResolvedAlias!;
            return new StataCell(resolved.StorageType, resolved.Release, 0, Array.Empty<byte>(), _data.Encoding, true);
        }
        double link = StataBinary.Number(linkCell.Bits, linkCell.Storage);
        // The link must be a whole number from 1 to the target's RowCount. The upper bound of
        // about 9.22e18 keeps the cast to long in range. For example, 3.0 passes and gives ordinal
        // 2, while 2.5 or 0 throws.
        if (!double.IsFinite(link) || link < 1 || link > binding.Target.RowCount ||
            link >= 9.223372036854776E18 || Math.Truncate(link) != link)
        {
            throw new InvalidDataException($"Frame link at row {row + 1} is not a valid one-based target-row reference.");
        }
        long ordinal = checked((long)link - 1);
        StataFramesetAliases target = (StataFramesetAliases)binding.Target.Aliases!;
        // Each key pair is read through ReadCellAsync, so keys can themselves be aliases. A
        // mismatch means the stored row number no longer points at the matching record.
        for (int index = 0; index < binding.LocalKeys.Length; index++)
        {
            StataCell source = await ReadCellAsync(binding.LocalKeys[index], row, token, depth + 1).ConfigureAwait(false);
            StataCell key = await target.ReadCellAsync(binding.TargetKeys[index], ordinal, token, depth + 1).ConfigureAwait(false);
            if (!SameKey(source, key))
            {
                throw new InvalidDataException($"Stale frame link at row {row + 1}: stored target row disagrees with linking keys.");
            }
        }
        return await target.ReadCellAsync(binding.Column, ordinal, token, depth + 1).ConfigureAwait(false);
    }

    private async ValueTask<StataCell> LocalCellAsync(int column, long row, CancellationToken token)
    {
        StataColumnMetadata descriptor = _data.Columns[column];
        // Fixed-width rows: for example, DataOffset 1000, RowWidth 20, row 3 and column offset 8
        // give byte 1068. Checked arithmetic turns overflow into an exception.
        long offset = checked(_data.DataOffset + row * _data.RowWidth + descriptor.Offset);
        ReadOnlyMemory<byte> raw = await _cache.ReadAsync(_data.Source, offset, descriptor.Width, token).ConfigureAwait(false);
        if (descriptor.StorageType == StataStorageType.StrL)
        {
            // A strL slot holds only a key; the default key means an empty value, and any other
            // key is looked up in Strings to fetch the bytes from the source.
            StataStrLKey key = _data.StringKey(raw.Span);
            if (key == default)
            {
                raw = ReadOnlyMemory<byte>.Empty;
            }
            else
            {
                StataStrL value = _data.Strings[key];
                raw = await _cache.ReadAsync(_data.Source, value.Offset, value.Length, token).ConfigureAwait(false);
            }
        }
        else if (descriptor.StorageType == StataStorageType.String)
        {
            // Fixed strings are NUL-padded, so the value ends at the first zero byte, or fills the
            // whole width if there is none.
            int end = raw.Span.IndexOf((byte)0);
            if (end >= 0)
            {
                raw = raw[..end];
            }
            return new StataCell(descriptor.StorageType, _data.Release, 0, raw, _data.Encoding, false,
                new StataFixedTextLocation(offset, row, column, descriptor.Name.Value));
        }
        else
        {
            // Numeric cells keep only the raw bits, decoded with the dataset's byte order.
            return new StataCell(descriptor.StorageType, _data.Release, StataBinary.Bits(raw.Span, _data.Little));
        }
        return new StataCell(descriptor.StorageType, _data.Release, 0, raw, _data.Encoding);
    }

    /// <summary>
    /// Compares two linking-key cells, which may come from different frames with different storage
    /// types. Text matches by bytes when the code pages are equal, and otherwise through the
    /// cache's text comparison. Numbers that are not missing compare as doubles, so a byte 5
    /// matches a double 5.0.
    /// </summary>
    private bool SameKey(StataCell left, StataCell right)
    {
        bool leftText = left.Storage is StataStorageType.String or StataStorageType.StrL;
        bool rightText = right.Storage is StataStorageType.String or StataStorageType.StrL;
        if (leftText != rightText)
        {
            throw new InvalidDataException("Linking keys have incompatible character/numeric types.");
        }
        if (leftText)
        {
            return left.Encoding.CodePage == right.Encoding.CodePage ? left.Bytes.Span.SequenceEqual(right.Bytes.Span) :
                _cache.SameText(left, right);
        }
        StataMissingValue leftMissing = left.SystemMissing ? new StataMissingValue(StataMissingKind.System, null) :
            StataMissingValue.Classify(left.Release, left.Storage, left.Bits);
        StataMissingValue rightMissing = right.SystemMissing ? new StataMissingValue(StataMissingKind.System, null) :
            StataMissingValue.Classify(right.Release, right.Storage, right.Bits);
        // If either side is missing, both must be the same missing value. Noncanonical missing
        // values also need identical storage and bits.
        if (leftMissing.Kind != StataMissingKind.None || rightMissing.Kind != StataMissingKind.None)
        {
            return leftMissing == rightMissing && (leftMissing.Kind != StataMissingKind.Noncanonical ||
                (left.Storage == right.Storage && left.Bits == right.Bits));
        }
        double leftValue = StataBinary.Number(left.Bits, left.Storage), rightValue = StataBinary.Number(right.Bits, right.Storage);
        return leftValue == rightValue;
    }

    /// <summary>
    /// Exact, case-sensitive name match. Zero matches or more than one match throws, so a binding
    /// never picks one column by chance.
    /// </summary>
    private static int FindColumn(StataDataset data, string name)
    {
        int match = -1;
        for (int index = 0; index < data.Columns.Length; index++)
        {
            if (data.Columns[index].Name.Value == name)
            {
                if (match >= 0)
                {
                    throw new InvalidDataException($"Ambiguous frame variable '{name}'.");
                }
                match = index;
            }
        }
        return match < 0 ? throw new InvalidDataException($"Frame variable '{name}' does not exist.") : match;
    }

    /// <summary>
    /// TargetName is the target frame's key in readers. Column is in Target, while Link and
    /// LocalKeys are in the source. LocalKeys and TargetKeys pair up by index.
    /// </summary>
    private sealed record Binding(string TargetName, StataDataset Target, int Column, int Link, int[] LocalKeys, int[] TargetKeys);
}
