/*
 * Builds Arrow schema descriptions for a parsed Stata dataset and derives lookup keys for
 * long-string references from raw cell bytes. The init-only properties carry the parsed header
 * state. CreateDescriptions then fills Raw, Native, Semantic and Temporals, which stay null until
 * it runs. Description picks between the native and temporal-aware views. StringKey splits an
 * 8-byte reference into two numbers, and the byte split depends on the file release.
 */
using Apache.Arrow.Types;
using System.Runtime.CompilerServices;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

sealed class StataDataset
{
    required internal ISasDataSource Source { get; init; }
    required internal StataReaderOptions Options { get; init; }
    required internal Encoding Encoding { get; init; }
    required internal int Release { get; init; }
    required internal bool Little { get; init; }
    required internal long RowCount { get; init; }
    required internal int RowWidth { get; init; }
    required internal long DataOffset { get; init; }
    required internal StataColumnMetadata[] Columns { get; init; }
    required internal bool[] BinaryColumns { get; init; }
    required internal Dictionary<StataStrLKey, StataStrL> Strings { get; init; }
    required internal StataFileMetadata Metadata { get; init; }
    internal DataFrameDescription Raw { get; private set; } = null!;
    internal DataFrameDescription Native { get; private set; } = null!;
    internal DataFrameDescription Semantic { get; private set; } = null!;
    internal StataTemporal[] Temporals { get; private set; } = null!;
    internal StataAliasResolver? Aliases { get; set; }

    /// <summary>
    /// Builds one column description per column for each view. The two views differ only in Arrow
    /// type: the semantic view uses the temporal type when the column format resolves to one, and
    /// otherwise falls back to the native type.
    /// </summary>
    internal void CreateDescriptions()
    {
        var raw = new DataFrameColumnDescription[Columns.Length];
        var semantic = new DataFrameColumnDescription[Columns.Length];
        Temporals = new StataTemporal[Columns.Length];
        for (int c = 0; c < Columns.Length; c++)
        {
            var column = Columns[c];
            // An alias column with a resolved target is typed by the target's storage type instead
            // of its own.
            var t = column.ResolvedAlias?.StorageType ?? column.StorageType;
            // Text columns become binary when the column itself is flagged as binary or when the
            // options force binary output for every column.
            var nativeType = NativeType(t, BinaryColumns[c] || Options.CharacterOutput == CharacterOutput.Binary);
            var temporal = StataTemporal.Resolve(column.Format, Options.BusinessCalendars, Options.LeapSeconds);
            // A date-like format on a text or alias column is ignored, so these columns keep their
            // native type in the semantic view.
            if (t is StataStorageType.String or StataStorageType.StrL or StataStorageType.Alias) temporal = default;
            Temporals[c] = temporal;
            raw[c] = new DataFrameColumnDescription(c, column.Name.Value, column.Label.Value, nativeType, column);
            semantic[c] = new DataFrameColumnDescription(c, column.Name.Value, column.Label.Value, temporal.ArrowType ?? nativeType, column);
        }
        Raw = new DataFrameDescription(Metadata.Label.Value, RowCount, raw, Metadata);
        // Native and Raw refer to the same description object, not to a copy.
        Native = Raw;
        Semantic = new DataFrameDescription(Metadata.Label.Value, RowCount, semantic, Metadata);
    }
    internal DataFrameDescription Description(StataValueMode mode) => mode == StataValueMode.SplitMissingTemporal ? Semantic : Native;
    /// <summary>
    /// Each numeric storage type maps to the smallest Arrow type of matching width, so Int becomes
    /// 16-bit and Long becomes 32-bit. Unresolved aliases map to NullType, and any other value
    /// throws.
    /// </summary>
    internal static IArrowType NativeType(StataStorageType type, bool binary) => type switch
    {
        StataStorageType.Byte => Int8Type.Default, StataStorageType.Int => Int16Type.Default,
        StataStorageType.Long => Int32Type.Default, StataStorageType.Float => FloatType.Default,
        StataStorageType.Double => DoubleType.Default, StataStorageType.String or StataStorageType.StrL
            => binary ? BinaryType.Default : StringType.Default,
        StataStorageType.Alias => NullType.Default, _ => throw new ArgumentOutOfRangeException(nameof(type))
    };
    internal StataStrLKey StringKey(ReadOnlySpan<byte> bytes) => StringKey(bytes, Release, Little);
    /// <summary>
    /// Reads the first number from 4 bytes for release 117 and earlier, from 3 bytes for releases
    /// 119 and 121, and from 2 bytes otherwise. The second number comes from the rest of the 8-byte
    /// span. For release 118 the split is bytes 0–1 and bytes 2–7. Spans shorter than 8 bytes
    /// throw.
    /// </summary>
    internal static StataStrLKey StringKey(ReadOnlySpan<byte> bytes, int release, bool little)
    {
        var vo = release is <= 117 ? 4 : release is 119 or 121 ? 3 : 2;
        var objectValue = (uint)StataBinary.Unsigned(bytes[..vo], little);
        var o = vo;
        return new(objectValue, StataBinary.Unsigned(bytes.Slice(o, 8 - o), little));
    }
}
