namespace Renbetra.Sasquatch;

/// <summary>Describes one parsed representation in an R data file or R Data Set.</summary>
public sealed class RFileDescription
{
    /// <summary>
    /// Each list argument is copied into a fresh read-only array, so later edits to the caller's
    /// lists never reach this description; the arrays are not guarded against null.
    /// </summary>
    internal RFileDescription(
        RFileFormat format,
        int version,
        RRepresentation representation,
        RCompression compression,
        int? writer,
        int? minimum,
        byte[] header,
        string encoding,
        long physicalLength,
        long logicalLength,
        IReadOnlyList<DataFrameDescription> frames,
        IReadOnlyList<RObjectDescription> objects,
        IReadOnlyList<RDiagnostic> diagnostics,
        long objectCount,
        long rootObjectIndex,
        long? rootFlagsOffset)
    {
        Format = format;
        SerializationVersion = version;
        Representation = representation;
        Compression = compression;
        WriterVersion = writer;
        MinimumReaderVersion = minimum;
        // The header is cloned before wrapping, so mutating the caller's buffer afterwards cannot
        // change RawHeader.
        RawHeader = Array.AsReadOnly((byte[])header.Clone());
        NativeEncoding = encoding;
        PhysicalLength = physicalLength;
        LogicalLength = logicalLength;
        // ToArray snapshots the frames; AsReadOnly alone would expose a live view of the caller's
        // list.
        Frames = Array.AsReadOnly(frames.ToArray());
        Objects = Array.AsReadOnly(objects.ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        ObjectCount = objectCount;
        RootObjectIndex = rootObjectIndex;
        RootFlagsOffset = rootFlagsOffset;
    }

    /// <summary>The descriptive container format.</summary>
    public RFileFormat Format { get; }

    /// <summary>The R serialization version.</summary>
    public int SerializationVersion { get; }

    /// <summary>How the logical byte stream is encoded.</summary>
    public RRepresentation Representation { get; }

    /// <summary>The internal compression method, or none.</summary>
    public RCompression Compression { get; }

    /// <summary>The R writer version, or null when not recorded.</summary>
    public int? WriterVersion { get; }

    /// <summary>The minimum R reader version, or null when not recorded.</summary>
    public int? MinimumReaderVersion { get; }

    /// <summary>Exact logical bytes up to and including the header terminator.</summary>
    public IReadOnlyList<byte> RawHeader { get; }

    /// <summary>Raw native encoding declared by serialization format version 3, or an empty string.</summary>
    public string NativeEncoding { get; }

    /// <summary>Original file or R Data Set member length.</summary>
    public long PhysicalLength { get; }

    /// <summary>Complete logical R serialization stream length.</summary>
    public long LogicalLength { get; }

    /// <summary>Retained top-level R data.frame descriptions in logical offset order. Nested frames inside lists are not included.</summary>
    public IReadOnlyList<DataFrameDescription> Frames { get; }

    /// <summary>Descriptions of retained serialized reference objects, not every logical object reached by traversal.</summary>
    public IReadOnlyList<RObjectDescription> Objects { get; }

    /// <summary>Diagnostics with physical and logical offsets described by each message.</summary>
    public IReadOnlyList<RDiagnostic> Diagnostics { get; }

    /// <summary>Serialized object count used for Sasquatch's bounded reference table.</summary>
    public long ObjectCount { get; }

    /// <summary>Serialized reference index of the root object.</summary>
    public long RootObjectIndex { get; }

    /// <summary>Logical offset of the root object's flag word.</summary>
    public long? RootFlagsOffset { get; }
}
