using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>File-level SAS7 header geometry and catalog header creation/modification metadata.</summary>
public sealed class Sas7bcatFileMetadata
{
    /// <summary>
    /// The checks run before any assignment, so an invalid argument leaves no partly built object.
    /// </summary>
    internal Sas7bcatFileMetadata(
        string encoding,
        byte encodingCode,
        SasByteOrder byteOrder,
        Sas7bcatLayout layout,
        int wordSize,
        int headerPaddingSize,
        int headerLength,
        int pageSize,
        long pageCount,
        long fileLength,
        long trailingByteCount,
        byte architectureMarker,
        byte paddingMarker,
        byte endianMarker,
        byte platformMarker,
        string platform,
        string fileType,
        string tableName,
        string fileInfo,
        string release,
        string host,
        string osVersion,
        string osVendor,
        string osName,
        DateTime? created,
        DateTime? modified,
        string? decodingEncoding = null)
    {
        // Only encoding is checked for null or empty; the other strings are stored as given.
        ArgumentException.ThrowIfNullOrEmpty(encoding);
        // WordSize is limited to 4 or 8 because the layout uses either 32-bit or 64-bit pointers.
        if (wordSize is not (4 or 8))
        {
            throw new ArgumentOutOfRangeException(nameof(wordSize));
        }

        if (headerPaddingSize is not (0 or 4))
        {
            throw new ArgumentOutOfRangeException(nameof(headerPaddingSize));
        }

        // Header length and page size must be at least 1, while the page count may be zero when no
        // complete page exists.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headerLength);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);
        ArgumentOutOfRangeException.ThrowIfNegative(pageCount);
        ArgumentOutOfRangeException.ThrowIfNegative(fileLength);
        ArgumentOutOfRangeException.ThrowIfNegative(trailingByteCount);
        // Trailing bytes are part of the file, so for example a 100-byte file can carry at most
        // 100 of them.
        if (trailingByteCount > fileLength)
        {
            throw new ArgumentOutOfRangeException(nameof(trailingByteCount), "Trailing bytes cannot exceed the file length.");
        }

        // Timestamps that are tagged UTC or Local would mislead callers, so only unspecified-kind
        // values are accepted; a null timestamp is allowed.
        if (created is not null && created.Value.Kind != DateTimeKind.Unspecified)
        {
            throw new ArgumentException("SAS timestamps must have DateTimeKind.Unspecified.", nameof(created));
        }

        if (modified is not null && modified.Value.Kind != DateTimeKind.Unspecified)
        {
            throw new ArgumentException("SAS timestamps must have DateTimeKind.Unspecified.", nameof(modified));
        }

        Encoding = encoding;
        // When no separate decoding encoding is given, text is decoded with the catalog encoding
        // itself.
        DecodingEncoding = decodingEncoding ?? encoding;
        EncodingCode = encodingCode;
        ByteOrder = byteOrder;
        Layout = layout;
        WordSize = wordSize;
        HeaderPaddingSize = headerPaddingSize;
        HeaderLength = headerLength;
        PageSize = pageSize;
        PageCount = pageCount;
        FileLength = fileLength;
        TrailingByteCount = trailingByteCount;
        ArchitectureMarker = architectureMarker;
        PaddingMarker = paddingMarker;
        EndianMarker = endianMarker;
        PlatformMarker = platformMarker;
        Platform = platform;
        FileType = fileType;
        TableName = tableName;
        FileInfo = fileInfo;
        Release = release;
        Host = host;
        OsVersion = osVersion;
        OsVendor = osVendor;
        OsName = osName;
        Created = created;
        Modified = modified;
    }

    /// <summary>Catalog encoding name.</summary>
    public string Encoding { get; }

    /// <summary>Encoding used to decode text; defaults to <see cref="Encoding"/>.</summary>
    public string DecodingEncoding { get; }

    /// <summary>Whether the source encoding code was the unspecified value.</summary>
    public bool IsEncodingUnspecified => EncodingCode == 0;

    /// <summary>Raw SAS encoding code.</summary>
    public byte EncodingCode { get; }

    /// <summary>Catalog byte order.</summary>
    public SasByteOrder ByteOrder { get; }

    /// <summary>Catalog bit-width layout.</summary>
    public Sas7bcatLayout Layout { get; }

    /// <summary>Pointer width in bytes, 4 or 8.</summary>
    public int WordSize { get; }

    /// <summary>Header padding size in bytes, 0 or 4.</summary>
    public int HeaderPaddingSize { get; }

    /// <summary>Parser-validated logical header length.</summary>
    public int HeaderLength { get; }

    /// <summary>Catalog header and entry-page size.</summary>
    public int PageSize { get; }

    /// <summary>Number of complete pages available.</summary>
    public long PageCount { get; }

    /// <summary>Complete retained file length.</summary>
    public long FileLength { get; }

    /// <summary>Incomplete final-record byte count.</summary>
    public long TrailingByteCount { get; }

    /// <summary>Raw architecture code.</summary>
    public byte ArchitectureMarker { get; }

    /// <summary>Raw catalog padding-byte value.</summary>
    public byte PaddingMarker { get; }

    /// <summary>Raw endian marker.</summary>
    public byte EndianMarker { get; }

    /// <summary>Raw platform code.</summary>
    public byte PlatformMarker { get; }

    /// <summary>Known platform, or an exact hexadecimal unknown/unspecified value.</summary>
    public string Platform { get; }

    /// <summary>Catalog file type recorded in the header.</summary>
    public string FileType { get; }

    /// <summary>Table name recorded in the header.</summary>
    public string TableName { get; }

    /// <summary>File information recorded in the header, preserved exactly.</summary>
    public string FileInfo { get; }

    /// <summary>SAS release recorded in the header.</summary>
    public string Release { get; }

    /// <summary>Writer host recorded in the header.</summary>
    public string Host { get; }

    /// <summary>Writer operating-system version.</summary>
    public string OsVersion { get; }

    /// <summary>Writer operating-system vendor.</summary>
    public string OsVendor { get; }

    /// <summary>Writer operating-system name.</summary>
    public string OsName { get; }

    /// <summary>Catalog creation timestamp, preserved with SAS’s unspecified kind.</summary>
    public DateTime? Created { get; }

    /// <summary>Catalog modification timestamp, preserved with SAS’s unspecified kind.</summary>
    public DateTime? Modified { get; }
}
