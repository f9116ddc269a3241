using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// The footer of a Parquet file: the Thrift FileMetaData at <see cref="Offset"/>, then its 4-byte
/// little-endian length and the "PAR1" magic. <see cref="Tail"/> holds all of it.
/// </summary>
internal sealed class ParquetFooter
{
    private static ReadOnlySpan<byte> Magic => "PAR1"u8;

    private ParquetFooter(Stream source, long offset, byte[] tail)
    {
        Source = source;
        Offset = offset;
        Tail = tail;
    }

    /// <summary>The stream the footer was read from.</summary>
    internal Stream Source { get; }

    /// <summary>Where the metadata starts, which is where the data pages end.</summary>
    internal long Offset { get; }

    /// <summary>The encoded metadata, its length and the closing magic.</summary>
    internal byte[] Tail { get; }

    internal static void ValidateStream(Stream source, bool requireWritable)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead || !source.CanSeek || (requireWritable && !source.CanWrite))
            throw new ArgumentException(requireWritable
                ? "The Parquet stream must be readable, writable and seekable."
                : "The Parquet stream must be readable and seekable.", nameof(source));
    }

    /// <summary>Reads the footer; a metadata block longer than <paramref name="limit"/> is refused.</summary>
    internal static async Task<ParquetFooter> ReadAsync(Stream source, int limit, CancellationToken token)
    {
        long length = source.Length;
        if (length < 12) throw new InvalidDataException("The stream is too short to be a Parquet file.");
        var edge = new byte[8];
        source.Position = 0;
        await source.ReadExactlyAsync(edge.AsMemory(0, 4), token).ConfigureAwait(false);
        if (!edge.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("The stream does not start with the Parquet magic.");
        source.Position = length - 8;
        await source.ReadExactlyAsync(edge, token).ConfigureAwait(false);
        if (edge.AsSpan(4).SequenceEqual("PARE"u8)) throw new NotSupportedException("Parquet files with an encrypted footer are not supported.");
        if (!edge.AsSpan(4).SequenceEqual(Magic)) throw new InvalidDataException("The stream does not end with the Parquet magic.");
        int metadataLength = BinaryPrimitives.ReadInt32LittleEndian(edge);
        if (metadataLength <= 0 || metadataLength > limit || metadataLength > length - 12)
            throw new InvalidDataException("The Parquet footer length is invalid or exceeds the configured limit.");
        long offset = length - 8 - metadataLength;
        var tail = new byte[metadataLength + 8];
        source.Position = offset;
        await source.ReadExactlyAsync(tail, token).ConfigureAwait(false);
        return new ParquetFooter(source, offset, tail);
    }

    /// <summary>Lets the native Parquet reader check the footer before the managed codec parses it.</summary>
    internal void ValidateBeforeManagedParsing(ParquetFooterOverlay overlay)
    {
        try
        {
            ParquetInspector.ReadArrowSchema(overlay, Tail.Length - 8);
        }
        catch (ParquetSharp.ParquetException failure)
        {
            throw new InvalidDataException("Invalid or unsupported Parquet footer.", failure);
        }
    }

    /// <summary>Decodes the Thrift FileMetaData.</summary>
    internal Task<ParquetWire.FileMetaData> DecodeAsync(CancellationToken token) =>
        ParquetWire.FileMetaData.DecodeAsync(Tail[..^8], token);
}

/// <summary>
/// A read-only view of a Parquet file whose bytes before the footer come from the original stream
/// and whose footer is a prepared replacement, so a new footer can be checked before it is written.
/// </summary>
internal sealed class ParquetFooterOverlay : Stream
{
    private readonly Stream _source;
    private readonly long _offset;
    private readonly int _limit;
    private byte[] _tail;
    private long _position;

    internal ParquetFooterOverlay(ParquetFooter original, int limit)
    {
        _source = original.Source;
        _offset = original.Offset;
        _tail = original.Tail;
        _limit = limit;
    }

    /// <summary>Replaces the footer with the encoding of <paramref name="metadata"/>.</summary>
    internal async Task WriteMetadataAsync(ParquetWire.FileMetaData metadata, CancellationToken token)
    {
        byte[] encoded = await metadata.EncodeAsync(token).ConfigureAwait(false);
        if (encoded.Length > _limit) throw new InvalidDataException("The prepared footer exceeds the configured footer limit.");
        var tail = new byte[encoded.Length + 8];
        encoded.CopyTo(tail, 0);
        BinaryPrimitives.WriteInt32LittleEndian(tail.AsSpan(encoded.Length), encoded.Length);
        "PAR1"u8.CopyTo(tail.AsSpan(encoded.Length + 4));
        _tail = tail;
    }

    /// <summary>The current footer, its length and magic.</summary>
    internal ReadOnlyMemory<byte> GetTail() => _tail;

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => _offset + _tail.Length;

    public override long Position
    {
        get => _position;
        set => _position = value is >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length && _position < Length)
        {
            int read;
            if (_position < _offset)
            {
                _source.Position = _position;
                read = _source.Read(buffer.Slice(total, (int)Math.Min(buffer.Length - total, _offset - _position)));
                if (read == 0) throw new EndOfStreamException("The Parquet source ended before its footer.");
            }
            else
            {
                read = (int)Math.Min(buffer.Length - total, Length - _position);
                _tail.AsSpan((int)(_position - _offset), read).CopyTo(buffer[total..]);
            }
            total += read;
            _position += read;
        }
        return total;
    }

    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _position + offset,
        _ => Length + offset,
    };

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>
/// Footer key/value values. A key that <see cref="ParquetMetadataOptions.CompressKey"/> selects is
/// stored under key + "_zstd_b64" as base64 of its zstd-compressed UTF-8 value.
/// </summary>
internal static class ParquetMetadataValues
{
    private const string Suffix = "_zstd_b64";
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>The logical name of a stored key.</summary>
    internal static string LogicalKey(string key, ParquetMetadataOptions options) =>
        key.EndsWith(Suffix, StringComparison.Ordinal) && Compressed(key[..^Suffix.Length], options) ? key[..^Suffix.Length] : key;

    /// <summary>Whether a logical key is stored compressed.</summary>
    internal static bool Compressed(string key, ParquetMetadataOptions options) => options.CompressKey?.Invoke(key) == true;

    /// <summary>Sets a logical key, replacing whichever stored form it had.</summary>
    internal static void Upsert(Dictionary<string, string?> footer, string key, string? value, ParquetMetadataOptions options, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        footer.Remove(key);
        footer.Remove(key + Suffix);
        if (!Compressed(key, options)) { footer[key] = value; return; }
        using var compressor = new SharpCompress.Compressors.ZStandard.Compressor();
        footer[key + Suffix] = value is null ? null : Convert.ToBase64String(compressor.Wrap(Utf8.GetBytes(value)));
    }

    /// <summary>The footer's entries under their logical keys, with compressed values expanded.</summary>
    internal static IReadOnlyList<ParquetMetadataEntry> Read(List<ParquetWire.KeyValue>? entries, ParquetMetadataOptions options, CancellationToken token)
    {
        var result = new List<ParquetMetadataEntry>();
        foreach (var entry in entries ?? [])
        {
            token.ThrowIfCancellationRequested();
            string logical = LogicalKey(entry.Key, options);
            string? value = entry.Value;
            if (logical != entry.Key && value is not null)
            {
                byte[] compressed = Convert.FromBase64String(value);
                using var decompressor = new SharpCompress.Compressors.ZStandard.Decompressor();
                ulong size = SharpCompress.Compressors.ZStandard.Decompressor.GetDecompressedSize(compressed);
                if (size > (ulong)options.MaximumFooterBytes) throw new InvalidDataException($"Compressed metadata '{logical}' exceeds the footer limit.");
                value = Utf8.GetString(decompressor.Unwrap(compressed));
            }
            result.Add(new ParquetMetadataEntry(logical, value));
        }
        return result;
    }
}
