/*
 * Builds the fixed 80-byte, space-padded records of SAS XPORT output. Each header record has a
 * 20-byte prefix at offset 0, an ASCII name of up to eight characters at offset 20, a marker at
 * offset 28, and numeric content from offset 48. Other helpers blank-pad fixed-width fields, round
 * lengths up to whole 80-byte records, and encode the longest prefix of text that fits a byte
 * slot.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>
/// Encodes SAS XPORT record payloads.
/// </summary>
internal static class XportWriterBytes
{
    /// <summary>
    /// Encodes the longest prefix that fits, or nothing when even the first character does not fit.
    /// </summary>
    internal static int EncodeFittingPrefix(ReadOnlySpan<char> value, Span<byte> destination, Encoding encoding, Encoder encoder)
    {
        // The pre-check runs only when the slot is smaller than the worst case for two characters.
        // Larger slots always hold at least one whole character.
        if (!value.IsEmpty && destination.Length < encoding.GetMaxByteCount(2))
        {
            // A leading high surrogate counts as a two-char unit, because it forms one character
            // only together with its pair.
            int minimumLength = char.IsHighSurrogate(value[0]) ? 2 : 1;
            if (encoding.GetByteCount(value[..minimumLength]) > destination.Length)
            {
                // `Encoder.Convert` throws when the output buffer cannot hold even one converted
                // character. Returning zero here avoids that exception.
                return 0;
            }
        }

        // The encoder is passed in by the caller and may hold state from an earlier call.
        // Resetting it first keeps each field independent.
        encoder.Reset();
        encoder.Convert(value, destination, true, out _, out int bytes, out _);
        return bytes;
    }

    private static readonly byte[] HeaderPrefix = "HEADER RECORD*******"u8.ToArray();
    private static readonly byte[] HeaderMarker = "HEADER RECORD!!!!!!!"u8.ToArray();
    public static readonly byte[] AsciiSas = "SAS"u8.ToArray();
    public static readonly byte[] AsciiSasData = "SASDATA"u8.ToArray();
    /// <summary>
    /// Emits no byte-order mark and throws on invalid UTF-16 instead of substituting characters.
    /// </summary>
    public static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] CreateSpaceRecord()
    {
        byte[] record = new byte[80];
        record.AsSpan().Fill((byte)' ');
        return record;
    }

    /// <summary>Creates a header record with up to six five-character numeric fields.</summary>
    public static byte[] CreateHeader(string name, params int[] fields)
    {
        byte[] record = CreateSpaceRecord();
        HeaderPrefix.CopyTo(record, 0);
        CopyAsciiName(record, 20, 8, name);
        HeaderMarker.CopyTo(record, 28);
        for (int i = 0; i < 6; i++)
        {
            int value = i < fields.Length ? fields[i] : 0;
            // The unsigned cast also rejects negative values, because they wrap to numbers above
            // 99999.
            if ((uint)value > 99999u)
            {
                throw new ArgumentOutOfRangeException(nameof(fields), "An XPORT header field must fit five decimal digits.");
            }

            // Zero-pads each field to five digits at offsets 48, 53, …, 73. For example, fields
            // {1, 140} write "00001", "00140", then "00000" four times, filling offsets 48 through
            // 77.
            string text = value.ToString("D5", System.Globalization.CultureInfo.InvariantCulture);
            Encoding.ASCII.GetBytes(text.AsSpan(), record.AsSpan(48 + (i * 5), 5));
        }
        return record;
    }

    /// <summary>Creates a member or namestring record whose count occupies characters 48 through 77.</summary>
    public static byte[] CreateCountHeader(string name, long count)
    {
        byte[] record = CreateSpaceRecord();
        HeaderPrefix.CopyTo(record, 0);
        CopyAsciiName(record, 20, 8, name);
        HeaderMarker.CopyTo(record, 28);
        string text = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (text.Length > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        // The count is left-justified at offset 48. A count of 12 writes "12" at offsets 48–49,
        // and the rest of the record stays blank.
        Encoding.ASCII.GetBytes(text.AsSpan(), record.AsSpan(48, text.Length));
        return record;
    }

    /// <summary>Creates an OBSV8 header whose row count is right-justified to end before character 63.</summary>
    public static byte[] CreateObservationHeader(long rowCount)
    {
        if (rowCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount));
        }
        byte[] record = CreateSpaceRecord();
        HeaderPrefix.CopyTo(record, 0);
        CopyAsciiName(record, 20, 8, "OBSV8");
        HeaderMarker.CopyTo(record, 28);
        string text = rowCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (text.Length > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount), "An OBSV8 row count must fit 15 decimal bytes.");
        }
        // The count is right-justified so that its last digit lands at offset 62. For example,
        // 1234 has length 4 and is written at offsets 59 through 62.
        Encoding.ASCII.GetBytes(text.AsSpan(), record.AsSpan(63 - text.Length, text.Length));
        return record;
    }

    /// <summary>Copies left-justified character data and blank-fills the remaining column width.</summary>
    public static void CopyField(byte[] destination, int offset, int width, ReadOnlySpan<byte> value)
    {
        Span<byte> slot = destination.AsSpan(offset, width);
        slot.Fill((byte)' ');
        // Values longer than the slot are cut to `width`. Shorter values leave the blank fill from
        // the line above.
        value[..Math.Min(value.Length, width)].CopyTo(slot);
    }

    public static long AlignRecord(long length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        long remainder = length % 80;
        // Rounds up to a multiple of 80: 81 has remainder 1 and becomes 160, while 160 stays 160.
        // `checked` throws `OverflowException` when this would exceed `long.MaxValue`.
        return remainder == 0 ? length : checked(length + 80 - remainder);
    }

    private static void CopyAsciiName(byte[] destination, int offset, int width, string value)
    {
        // Rejects names longer than the slot or containing non-ASCII characters. Shorter names
        // keep the record's blank fill after them.
        if (value.Length > width || value.Any(character => character > 0x7F))
        {
            throw new ArgumentException("An XPORT record name must contain at most eight ASCII characters.", nameof(value));
        }
        Encoding.ASCII.GetBytes(value.AsSpan(), destination.AsSpan(offset, value.Length));
    }
}
