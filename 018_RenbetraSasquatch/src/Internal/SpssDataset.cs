/*
 * Holds the state shared while reading one SPSS dataset: the source, settings, parsed header and
 * dictionary fields, POR and ZSAV buffers, and a diagnostic log. The public fields are mutable so
 * parsing code can fill them in place. ResolveTypes then gives each column an Arrow type, and
 * BuildDescription reads those types to build the final DataFrameDescription. The byte-order and
 * text helpers decode raw spans using the ByteOrder, Format, Encoding and PorLookup values present
 * at call time.
 */
using System.Buffers.Binary;
using System.Text;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SpssDataset(ISasDataSource source, SpssSettings settings, SpssDiagnosticLog diagnostics)
{
    public readonly ISasDataSource Source = source;
    public readonly SpssSettings Settings = settings;
    /// <summary>
    /// Text uses this for every non-POR format, so until it is replaced, non-POR text decodes as
    /// Latin1.
    /// </summary>
    public Encoding Encoding = Encoding.Latin1;
    public readonly SpssDiagnosticLog Diagnostics = diagnostics;
    public readonly List<SpssContinuationInference> ContinuationInferences = [];

    public SpssFileFormat Format;
    public SpssCompression Compression;
    public SpssByteOrder? ByteOrder;
    public SpssFloatingPointFormat? FloatingPointFormat;
    // Encoding metadata
    public string? EncodingSource = "fallback";
    public string? Product, CreationDate, CreationTime, Label;
    public string? Author, Subproduct;
    public ReadOnlyMemory<byte> EncryptionHeader;
    /// <summary>
    /// Padding byte handed to SpssColumn.Trim when Text is asked to trim; 32 is the ASCII space.
    /// </summary>
    public byte Space = 32;
    public byte[] RawHeader = [];
    public long? DeclaredRows, ExtendedRows;
    public SpssRowCountSource CountSource;
    public long RowCount = -1;
    public int? WeightIndex;
    public long DataOffset;
    public int SlotCount, RowWidth, PhysicalSlotCount;
    public double Bias;
    public ulong? SystemMissingWord, LowestWord, HighestWord;
    public char? PorVersion;
    public int? PorPrecision;
    public SpssPorBookmark PorDataBookmark;
    /// <summary>
    /// A null ByteOrder counts as not little-endian, so Int32 and Int64 read big-endian until
    /// ByteOrder is set to LittleEndian.
    /// </summary>
    public bool LittleEndian => ByteOrder is SpssByteOrder.LittleEndian;
    public readonly List<SpssColumn> Columns = [];
    public readonly List<SpssDictionaryRecord> Records = [];
    public readonly List<string> Documents = [];
    public readonly List<SpssAttribute> Attributes = [];
    public readonly List<SpssVariableSet> VariableSets = [];
    public readonly List<SpssMultipleResponseSet> MultipleResponseSets = [];
    public byte[] PorTable = [], PorLookup = [], PorSyntax = [];
    public byte[][] PorCandidates = [];
    public SpssZsavBlock[] ZsavBlocks = [];
    public byte[] ZsavHeader = [], ZsavTrailer = [];
    public DataFrameDescription? Description;
    /// <summary>
    /// Running total of bytes accepted by ReserveMetadata; it only grows.
    /// </summary>
    private long _metadataBytes;

    public void ReserveMetadata(long bytes)
    {
        // Comparing against the remaining budget avoids overflowing _metadataBytes + bytes. For
        // example, with a limit of 1000 and 900 used, a request of 200 exceeds the 100 left and
        // throws without changing the total. Negative requests are rejected, so the total can
        // never be lowered.
        if (bytes < 0 || bytes > Settings.MetadataLimit - _metadataBytes)
            throw new InvalidDataException("SPSS metadata exceeds the configured byte budget.");
        _metadataBytes += bytes;
    }

    public void ResolveTypes()
    {
        foreach (var column in Columns)
        {
            if (column.Name.Length == 0)
                throw new InvalidDataException("SPSS variable names must not be empty.");

            // CompileMissing runs for every column, string or numeric, before its Arrow type is
            // chosen.
            column.CompileMissing();
            var type = column.Print.Type;
            // POR print type codes 83 through 123 are shifted down by 82 before matching, so 102
            // is treated as 20 and 103 as 21.
            if (Format == SpssFileFormat.Por && type is > 82 and <= 123)
                type -= 82;

            // Any nonzero Width gives a string column, or binary when Characters is Binary.
            // Numeric columns stay double unless ConvertTemporalValues is on; then the listed
            // codes become microsecond timestamps with no time zone or microsecond durations, and
            // all other codes stay double.
            column.ArrowType =
                column.Width != 0
                    ? (Settings.Characters == CharacterOutput.Binary ? BinaryType.Default : StringType.Default)
                    : !Settings.ConvertTemporalValues ? DoubleType.Default : type switch
                    {
                        20 or 22 or 23 or 24 or 28 or 29 or 30 or 38 or 39 or 41 =>
                            new TimestampType(TimeUnit.Microsecond, (string?)null),
                        21 or 25 or 40 => DurationType.FromTimeUnit(TimeUnit.Microsecond),
                        _ => DoubleType.Default
                    };
        }
    }

    public void BuildDescription()
    {
        var columns = new DataFrameColumnDescription[Columns.Count];
        for (var index = 0; index < columns.Length; index++)
        {
            var column = Columns[index];
            // Integer inference applies only to numeric columns that ResolveTypes did not make
            // temporal, so it reads the ArrowType set there. It overwrites that type with the one
            // recorded in column.Inference.
            var inferInteger = Settings.InferIntegerTypes && column.Width == 0 &&
                               column.ArrowType.TypeId is not (ArrowTypeId.Timestamp or ArrowTypeId.Duration);
            if (inferInteger)
                column.ArrowType = column.Inference.Type;
            // String columns get no numeric evidence. For numeric columns with a Count of zero,
            // minimum and maximum are reported as null, and integrality is the negation of
            // NonIntegral.
            var inference = column.Width != 0
                ? null
                : new SpssNumericTypeEvidence(
                    column.Inference.Count,
                    column.Inference.Count != 0 ? column.Inference.Minimum : null,
                    column.Inference.Count != 0 ? column.Inference.Maximum : null,
                    !column.Inference.NonIntegral,
                    inferInteger);
            columns[index] = new DataFrameColumnDescription(
                index,
                column.Name,
                column.Label,
                column.ArrowType,
                DataFrameDescription.SpssSourceFormat(Format),
                new SpssColumnMetadata(column, inference));
        }

        // RowCount is passed as it stands, so it is still -1 here unless a count was set before
        // this call.
        Description = new DataFrameDescription(Label, RowCount, columns, new SpssFileMetadata(this));
    }

    public int Int32(ReadOnlySpan<byte> span) =>
        LittleEndian ? BinaryPrimitives.ReadInt32LittleEndian(span) : BinaryPrimitives.ReadInt32BigEndian(span);

    public long Int64(ReadOnlySpan<byte> span) =>
        LittleEndian ? BinaryPrimitives.ReadInt64LittleEndian(span) : BinaryPrimitives.ReadInt64BigEndian(span);

    public string Text(ReadOnlySpan<byte> bytes, bool trim = false)
    {
        if (trim)
            bytes = SpssColumn.Trim(bytes, Space);

        // POR text goes through the PorLookup table instead of Encoding, and it skips the
        // replacement-character check below.
        if (Format == SpssFileFormat.Por)
            return SpssPorCharacters.Decode(bytes, PorLookup, Diagnostics);

        var value = Encoding.GetString(bytes);
        // Any U+FFFD in the result is logged, whether it came from an unmapped byte or was already
        // in the data. The log counts repeats of the same code and message instead of storing each
        // one.
        if (value.Contains('\uFFFD'))
            Diagnostics.Add("UnmappedText", "Text decoding produced a replacement character.");

        return value;
    }
}
