/*
 * Header values taken from the file: byte order, word size, page geometry, encoding, descriptive
 * strings and timestamps. The pointer and page-header sizes follow from the word size: 8 gives
 * 40-byte page headers and 24-byte subheader pointers, and any other value gives 24 and 12. Pages
 * are placed one after another straight after the header.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class InternalSasHeader
{
    public required byte[] RawBytes { get; init; }
    public required SasByteOrder ByteOrder { get; init; }
    public required int WordSize { get; init; }
    public required int HeaderPaddingSize { get; init; }
    public required int HeaderSize { get; init; }
    public required int PageSize { get; init; }
    public required long PageCount { get; init; }
    public required long FileLength { get; init; }

    public required byte ArchitectureMarker { get; init; }
    public required byte PaddingMarker { get; init; }
    public required byte EndianMarker { get; init; }
    public required byte PlatformMarker { get; init; }

    public required byte EncodingCode { get; init; }
    public required string EncodingName { get; init; }
    public required System.Text.Encoding TextEncoding { get; init; }

    public string? FileType { get; init; }
    public string? TableName { get; init; }
    public string? FileInfo { get; init; }
    public string? Release { get; init; }
    public string? Host { get; init; }
    public string? OsVersion { get; init; }
    public string? OsVendor { get; init; }
    public string? OsName { get; init; }
    public double CreationSeconds { get; init; }
    public double ModificationSeconds { get; init; }

    public int PageHeaderSize => WordSize == 8 ? 40 : 24;
    public int SubheaderPointerSize => WordSize == 8 ? 24 : 12;
    public bool IsWide => WordSize == 8;

    /// <summary>
    /// With HeaderSize 1024 and PageSize 4096, page 2 starts at 1024 + 8192 = 9216; checked
    /// arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    public long PageOffset(int pageIndex)
        => checked(HeaderSize + ((long)pageIndex * PageSize));
}
