using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

/// <summary>One format block of a catalog being written, with its planned place.</summary>
internal sealed class SasCatalogWritePlannedFormat
{
    internal required string Name { get; init; }
    internal required bool IsCharacter { get; init; }
    /// <summary>Encoded keys: 8 transformed bytes for numeric formats, the text for character ones.</summary>
    internal required byte[][] Keys { get; init; }
    internal required byte[][] Labels { get; init; }
    /// <summary>Whether character keys need the extended-length layout (a key over 16 bytes).</summary>
    internal bool ExtendedKeys { get; init; }
    /// <summary>Zero-based physical page and position of the block's first link header.</summary>
    internal int Page { get; set; }
    internal int Position { get; set; }
    /// <summary>Length of the block payload, without link headers.</summary>
    internal int Length { get; init; }
}

/// <summary>
/// Validates a catalog definition and lays it out in the wide (64-bit) little-endian sas7bcat
/// form that the catalog reader parses: an 8192-byte header, 4096-byte pages, index entries on page
/// 1 and on pages from 3, then format blocks chained across pages from FirstDataPage.
/// </summary>
internal sealed class SasCatalogWritePlan
{
    internal const int HeaderLength = 8192, PageLength = 4096, LinkLength = 32;
    internal const int BaseLength = 138, NumericExtension = 20, LongNameLength = 32;

    internal SasCatalogWritePlan(SasCatalogWriteDefinition definition, Sas7bcatWriterOptions options, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(definition.Formats);
        Options = options;
        Encoding = Encoding.GetEncoding(options.TextEncoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        EncodingCode = SasWritePlan.ResolveEncodingCode(Encoding);
        Name = definition.Name ?? "FORMATS";
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var formats = new List<SasCatalogWritePlannedFormat>(definition.Formats.Count);
        long metadata = 0;
        foreach (var source in definition.Formats)
        {
            token.ThrowIfCancellationRequested();
            var format = (source ?? throw new ArgumentException("A catalog format cannot be null.", nameof(definition))).Snapshot();
            string name = NormalizeName(format.Name, format.IsCharacter);
            if (!names.Add(name)) throw new ArgumentException($"The catalog defines format '{name}' twice.", nameof(definition));
            var keys = new byte[format.Labels.Count][];
            var labels = new byte[format.Labels.Count][];
            var seen = new HashSet<SasCatalogWriteValue>();
            for (int i = 0; i < keys.Length; i++)
            {
                var label = format.Labels[i];
                ArgumentNullException.ThrowIfNull(label.Label, nameof(definition));
                if (!seen.Add(label.Value)) throw new ArgumentException($"Format '{name}' repeats a key.", nameof(definition));
                keys[i] = Key(label.Value, format.IsCharacter, name);
                labels[i] = Encoding.GetBytes(label.Label);
                if (labels[i].Length > ushort.MaxValue - 11) throw new ArgumentException($"A label of format '{name}' is too long.", nameof(definition));
            }
            bool extended = format.IsCharacter && keys.Any(key => key.Length > 16);
            int length = checked(BaseLength + (format.IsCharacter ? 0 : NumericExtension) + (name.Length > 8 ? LongNameLength : 0)
                + keys.Sum(key => !format.IsCharacter ? 30 : extended ? 23 + key.Length : 38) + labels.Sum(label => 11 + label.Length));
            metadata = checked(metadata + length);
            if (metadata > options.Limits.MaximumMetadataBytes) throw new InvalidDataException("The catalog exceeds MaximumMetadataBytes.");
            formats.Add(new SasCatalogWritePlannedFormat { Name = name, IsCharacter = format.IsCharacter, Keys = keys, Labels = labels, ExtendedKeys = extended, Length = length });
            LabelCount += keys.Length;
        }
        Formats = [.. formats];
        MaximumBlockLength = Formats.Length == 0 ? 0 : Formats.Max(format => format.Length);
        // Page 1 holds ten index entries and every page from 3 holds fourteen; pages 0 and 2 hold none.
        FirstDataPage = 3 + (Math.Max(0, Formats.Length - 10) + 13) / 14;
        int page = FirstDataPage, offset = 16;
        foreach (var format in Formats)
        {
            if (PageLength - offset <= LinkLength) { page++; offset = 16; }
            format.Page = page;
            format.Position = offset;
            for (int consumed = 0; consumed < format.Length;)
            {
                int capacity = Math.Min(format.Length - consumed, PageLength - offset - LinkLength);
                consumed += capacity;
                offset += LinkLength + capacity;
                if (consumed < format.Length) { page++; offset = 16; }
            }
        }
        PageCount = page + 1;
        FileLength = HeaderLength + (long)PageCount * PageLength;
    }

    internal Sas7bcatWriterOptions Options { get; }
    internal Encoding Encoding { get; }
    internal byte EncodingCode { get; }
    internal string Name { get; }
    internal SasCatalogWritePlannedFormat[] Formats { get; }
    internal long LabelCount { get; }
    internal int MaximumBlockLength { get; }
    internal int FirstDataPage { get; }
    internal int PageCount { get; }
    internal long FileLength { get; }
    internal IReadOnlyList<Sas7bcatDiagnostic> Diagnostics { get; } = [];

    /// <summary>
    /// Upper-cases a format name and drops a trailing period; character formats start with '$'.
    /// A name is 1 to 32 characters of letters, digits and underscores, and neither starts nor
    /// ends with a digit.
    /// </summary>
    internal static string NormalizeName(string name, bool isCharacter)
    {
        ArgumentNullException.ThrowIfNull(name);
        string normalized = name.Trim().TrimEnd('.').ToUpperInvariant();
        if (normalized.StartsWith('$') != isCharacter)
            normalized = isCharacter ? "$" + normalized : throw new ArgumentException($"Numeric format '{name}' cannot start with '$'.", nameof(name));
        string body = normalized[1..];
        if (!isCharacter) body = normalized;
        if (body.Length == 0 || normalized.Length > 32 || char.IsDigit(body[0]) || char.IsDigit(body[^1]) ||
            body.Any(c => c is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_')))
            throw new ArgumentException($"'{name}' is not a valid SAS format name.", nameof(name));
        return normalized;
    }

    /// <summary>
    /// Numeric keys are stored big-endian so that bytes sort like values: a value of zero or more
    /// as the bits of its negation, a negative value as its inverted bits, and a missing value as
    /// its tag byte above five 0xFF bytes.
    /// </summary>
    private byte[] Key(SasCatalogWriteValue value, bool isCharacter, string name)
    {
        var key = new byte[8];
        switch (value.Kind)
        {
            case SasCatalogWriteValueKind.Numeric when !isCharacter:
                double number = value.Number;
                ulong bits = number < 0 ? ~BitConverter.DoubleToUInt64Bits(number) : BitConverter.DoubleToUInt64Bits(-number);
                BinaryPrimitives.WriteUInt64BigEndian(key, bits);
                return key;
            case SasCatalogWriteValueKind.Missing when !isCharacter:
                byte tag = (byte)(value.Text.Length == 1 ? '.' : value.Text[1]);
                BinaryPrimitives.WriteUInt64BigEndian(key, ((ulong)tag << 40) | 0xFF_FFFF_FFFFUL);
                return key;
            case SasCatalogWriteValueKind.Character when isCharacter:
                return Encoding.GetBytes(value.Text);
            case SasCatalogWriteValueKind.Binary when isCharacter:
                return value.Bytes.ToArray();
            default:
                throw new ArgumentException($"A {value.Kind} key does not belong to {(isCharacter ? "character" : "numeric")} format '{name}'.");
        }
    }
}

/// <summary>Renders the header, index entries, format blocks and link headers of a planned catalog.</summary>
internal static class SasCatalogWriteBytes
{
    private static readonly byte[] Magic = Convert.FromHexString("000000000000000000000000C2EA8163B31411CFBD92080009C7318C181F1011");

    internal static byte[] Header(SasCatalogWritePlan plan)
    {
        var h = new byte[SasCatalogWritePlan.HeaderLength];
        Magic.CopyTo(h, 0);
        // Byte 32 marks 8-byte words, byte 35 no header padding, byte 37 little-endian and byte 39 Unix.
        h[32] = 0x33; h[35] = 0x22; h[37] = 0x01; h[39] = (byte)'1';
        h[70] = plan.EncodingCode;
        "SAS FILE"u8.CopyTo(h.AsSpan(84));
        h.AsSpan(92, 64).Fill((byte)' ');
        plan.Encoding.GetBytes(plan.Name.AsSpan(0, Math.Min(plan.Name.Length, 32)), h.AsSpan(92, 64));
        "CATALOG "u8.CopyTo(h.AsSpan(156));
        var epoch = new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        DateTime created = plan.Options.Created ?? epoch, modified = plan.Options.Modified ?? created;
        BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(164), (created - epoch).TotalSeconds);
        BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(172), (modified - epoch).TotalSeconds);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(196), SasCatalogWritePlan.HeaderLength);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(200), SasCatalogWritePlan.PageLength);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(204), plan.PageCount);
        "9.0401M2"u8.CopyTo(h.AsSpan(220));
        "Linux"u8.CopyTo(h.AsSpan(228));
        "x86_64"u8.CopyTo(h.AsSpan(276));
        return h;
    }

    /// <summary>A 284-byte XLSR entry pointing at a format block (entry type 0x4F, one-based page).</summary>
    internal static void Index(Span<byte> page, int pointer, SasCatalogWritePlannedFormat format)
    {
        var entry = page.Slice(pointer, 284);
        entry.Clear();
        "XLSR"u8.CopyTo(entry);
        BinaryPrimitives.WriteInt64LittleEndian(entry[8..], format.Page + 1L);
        BinaryPrimitives.WriteUInt16LittleEndian(entry[16..], checked((ushort)format.Position));
        entry[74] = 0x4F;
    }

    /// <summary>A link header: next page (one-based, 0 at the end), next position and fragment length.</summary>
    internal static void Link(Span<byte> page, int offset, int length, int nextPage)
    {
        var link = page.Slice(offset, SasCatalogWritePlan.LinkLength);
        link.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(link, checked((uint)nextPage));
        BinaryPrimitives.WriteUInt16LittleEndian(link[8..], (ushort)(nextPage == 0 ? 0 : 16));
        BinaryPrimitives.WriteUInt16LittleEndian(link[10..], checked((ushort)length));
    }

    /// <summary>
    /// The block: flags (0x08 numeric, 0x20 long name), the 8-byte name, the capacity and used
    /// counts, the character-key layout, then one value entry and one label per key.
    /// </summary>
    internal static void Format(Span<byte> block, SasCatalogWritePlannedFormat format, CancellationToken token)
    {
        block = block[..format.Length];
        block.Clear();
        bool numeric = !format.IsCharacter, longName = format.Name.Length > 8;
        int shift = numeric ? 4 : 0;
        BinaryPrimitives.WriteUInt16LittleEndian(block[2..], (ushort)((numeric ? 0x08 : 0) | (longName ? 0x20 : 0)));
        block.Slice(8, 8).Fill((byte)' ');
        Encoding.ASCII.GetBytes(format.Name.AsSpan(0, Math.Min(8, format.Name.Length)), block[8..]);
        BinaryPrimitives.WriteInt64LittleEndian(block[(42 + shift)..], format.Keys.Length);
        BinaryPrimitives.WriteInt64LittleEndian(block[(50 + shift)..], format.Labels.Length);
        if (format.IsCharacter) BinaryPrimitives.WriteUInt32LittleEndian(block[124..], format.ExtendedKeys ? 1u : 0u);
        int cursor = SasCatalogWritePlan.BaseLength + (numeric ? SasCatalogWritePlan.NumericExtension : 0);
        if (longName)
        {
            block.Slice(cursor, SasCatalogWritePlan.LongNameLength).Fill((byte)' ');
            Encoding.ASCII.GetBytes(format.Name, block[cursor..]);
            cursor += SasCatalogWritePlan.LongNameLength;
        }
        for (int i = 0; i < format.Keys.Length; i++)
        {
            if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
            byte[] key = format.Keys[i];
            int length = numeric ? 30 : format.ExtendedKeys ? 23 + key.Length : 38;
            var entry = block.Slice(cursor, length);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[2..], (ushort)(length - 6));
            BinaryPrimitives.WriteUInt32LittleEndian(entry[10..], (uint)i);
            if (numeric) key.CopyTo(entry[22..]);
            else if (format.ExtendedKeys)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(entry[8..], (ushort)key.Length);
                key.CopyTo(entry[23..]);
            }
            else
            {
                entry.Slice(22, 16).Fill((byte)' ');
                key.CopyTo(entry[22..]);
            }
            cursor += length;
        }
        foreach (byte[] label in format.Labels)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(block[(cursor + 8)..], (ushort)label.Length);
            label.CopyTo(block[(cursor + 10)..]);
            // Every label ends with one terminator byte.
            block[cursor + 10 + label.Length] = (byte)' ';
            cursor += 11 + label.Length;
        }
    }
}
