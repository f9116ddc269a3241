using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

/// <summary>Which SAS file a header must open.</summary>
internal enum SasFileKind { Sas7bdat, Sas7bcat }

/// <summary>
/// Parses the header shared by sas7bdat and sas7bcat files: the 32-byte magic, the layout markers
/// (byte 32 selects 8-byte words, byte 35 a 4-byte padding, byte 37 the byte order), the encoding
/// code at 70, the names and dates, and the header, page and page-count fields.
/// </summary>
internal static class SasCommonHeaderParser
{
    private static ReadOnlySpan<byte> DatasetMagic => [0xC2, 0xEA, 0x81, 0x60, 0xB3, 0x14, 0x11, 0xCF, 0xBD, 0x92, 0x08, 0x00, 0x09, 0xC7, 0x31, 0x8C, 0x18, 0x1F, 0x10, 0x11];
    private static ReadOnlySpan<byte> CatalogMagic => [0xC2, 0xEA, 0x81, 0x63, 0xB3, 0x14, 0x11, 0xCF, 0xBD, 0x92, 0x08, 0x00, 0x09, 0xC7, 0x31, 0x8C, 0x18, 0x1F, 0x10, 0x11];
    private const int MinimumHeaderSize = 1024;

    internal static async ValueTask<InternalSasHeader> ReadAsync(ISasDataSource source, SasFileKind kind, CancellationToken token)
    {
        if (source.Length < MinimumHeaderSize) throw new InvalidDataException("The input is too short to hold a SAS header.");
        var start = new byte[MinimumHeaderSize];
        await source.ReadExactlyAsync(0, start, token).ConfigureAwait(false);
        var magic = start.AsSpan(12, 20);
        bool dataset = magic.SequenceEqual(DatasetMagic);
        if (kind == SasFileKind.Sas7bdat ? !dataset : !magic.SequenceEqual(CatalogMagic))
            throw new InvalidDataException(kind == SasFileKind.Sas7bdat ? "The input is not a sas7bdat file." : "The input is not a sas7bcat file.");
        if (kind == SasFileKind.Sas7bdat && start.AsSpan(0, 12).ContainsAnyExcept((byte)0) && !HasAlternativeDatasetMagic(start))
            throw new InvalidDataException("The input is not a sas7bdat file.");

        bool wide = start[32] == 0x33, little = start[37] == 0x01;
        int padding = start[35] == 0x33 ? 4 : 0, wordSize = wide ? 8 : 4, shift = padding + (wide ? 4 : 0);
        int headerSize = Int32(start, 196 + padding, little), pageSize = Int32(start, 200 + padding, little);
        long pageCount = wide ? Int64(start, 204 + padding, little) : Int32(start, 204 + padding, little);
        if (headerSize < MinimumHeaderSize || headerSize > source.Length || pageSize <= 0 || pageCount < 0)
            throw new InvalidDataException("The SAS header declares an invalid header size, page size or page count.");
        var raw = new byte[headerSize];
        await source.ReadExactlyAsync(0, raw, token).ConfigureAwait(false);
        (Encoding encoding, string name) = SasEncodingResolver.Resolve(raw[70]);
        return new InternalSasHeader
        {
            RawBytes = raw,
            ByteOrder = little ? SasByteOrder.LittleEndian : SasByteOrder.BigEndian,
            WordSize = wordSize,
            HeaderPaddingSize = padding,
            HeaderSize = headerSize,
            PageSize = pageSize,
            PageCount = pageCount,
            FileLength = source.Length,
            ArchitectureMarker = raw[32],
            PaddingMarker = raw[35],
            EndianMarker = raw[37],
            PlatformMarker = raw[39],
            EncodingCode = raw[70],
            EncodingName = name,
            TextEncoding = encoding,
            FileInfo = DecodeFixedText(raw.AsSpan(84, 8), encoding),
            TableName = DecodeFixedText(raw.AsSpan(92, 64), encoding),
            FileType = DecodeFixedText(raw.AsSpan(156, 8), encoding),
            CreationSeconds = Double(raw, 164 + padding, little),
            ModificationSeconds = Double(raw, 172 + padding, little),
            Release = DecodeFixedText(raw.AsSpan(216 + shift, 8), encoding),
            Host = DecodeFixedText(raw.AsSpan(224 + shift, 16), encoding),
            OsVersion = DecodeFixedText(raw.AsSpan(240 + shift, 16), encoding),
            OsVendor = DecodeFixedText(raw.AsSpan(256 + shift, 16), encoding),
            OsName = DecodeFixedText(raw.AsSpan(272 + shift, 16), encoding),
        };
    }

    /// <summary>
    /// A dataset whose magic carries the standard 20 signature bytes after a nonzero 12-byte prefix
    /// (the prefix is zero in SAS's own files).
    /// </summary>
    internal static bool HasAlternativeDatasetMagic(ReadOnlySpan<byte> header) =>
        header.Length >= 32 && header.Slice(12, 20).SequenceEqual(DatasetMagic) && header[..12].ContainsAnyExcept((byte)0);

    /// <summary>Decodes a blank- or NUL-padded field; an empty field gives null.</summary>
    internal static string? DecodeFixedText(ReadOnlySpan<byte> bytes, Encoding encoding)
    {
        int end = bytes.Length;
        while (end > 0 && bytes[end - 1] is 0 or (byte)' ') end--;
        return end == 0 ? null : encoding.GetString(bytes[..end]);
    }

    private static int Int32(byte[] bytes, int offset, bool little) => little
        ? BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset)) : BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset));

    private static long Int64(byte[] bytes, int offset, bool little) => little
        ? BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(offset)) : BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(offset));

    private static double Double(byte[] bytes, int offset, bool little) => little
        ? BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(offset)) : BinaryPrimitives.ReadDoubleBigEndian(bytes.AsSpan(offset));
}
