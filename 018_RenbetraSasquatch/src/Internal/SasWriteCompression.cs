/*
 * Compresses one row into a caller-supplied buffer with either a run-length encoder (Rle) or a run
 * and back-reference encoder (Rdc). Each returns the number of bytes written, or 0 once the
 * encoded form would reach the end of output. Both use Run to measure repeats. Rdc also indexes a
 * caller-supplied positions table by Hash, so that table needs at least 4096 entries.
 */
using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

internal static class SasWriteCompression
{
    /// <summary>
    /// Bytes 0, 32 and 64 are worth a repeat command at two copies, while other bytes need three.
    /// </summary>
    internal static int Rle(ReadOnlySpan<byte> row, Span<byte> output)
    {
        int input = 0, at = 0;
        while (input < row.Length)
        {
            byte value = row[input];
            int repeated = Run(row, input, 18 + 4094);
            bool space = value is 0 or 32 or 64;
            if (repeated >= (space ? 2 : 3))
            {
                int count = Math.Min(repeated, space ? 18 + 4094 : 19 + 4094);
                int encodedLength = space ? count <= 17 ? 1 : 2 : count <= 18 ? 2 : 3;
                if (at + encodedLength >= output.Length) return 0;
                if (space)
                {
                    int command = value switch { 32 => 14, 0 => 15, _ => 13 };
                    // Short fill runs put the command in the high nibble and count-2 in the low
                    // one, so 5 spaces give 0xE3. Longer fill runs use command-8 and a 12-bit
                    // count-17, so 20 spaces give 0x60 0x03.
                    if (count <= 17) output[at++] = (byte)((command << 4) | (count - 2));
                    else
                    {
                        int small = count - 17;
                        output[at++] = (byte)(((command - 8) << 4) | (small >> 8));
                        output[at++] = (byte)small;
                    }
                }
                else if (count <= 18)
                {
                    // For 3 to 18 copies, writes 0xC0 plus count-3, then the byte.
                    output[at++] = (byte)(0xc0 | (count - 3));
                    output[at++] = value;
                }
                else
                {
                    // From 19 copies on, 0x40 carries the top bits of count-18.
                    int small = count - 18;
                    output[at++] = (byte)(0x40 | (small >> 8));
                    output[at++] = (byte)small;
                    output[at++] = value;
                }
                input += count;
                continue;
            }

            int start = input;
            // Collects literals until a qualifying repeat starts or 4160 bytes are taken. The
            // first byte always goes in, since the current position already failed the repeat
            // test, so the loop always advances.
            while (input - start < 64 + 4096 && input < row.Length)
            {
                int candidateRepeat = Run(row, input, 3);
                bool candidateSpace = row[input] is 0 or 32 or 64;
                if (candidateRepeat >= (candidateSpace ? 2 : 3)) break;
                input++;
            }
            int length = input - start;
            int prefix = length <= 64 ? 1 : 2;
            if (at + prefix + length >= output.Length) return 0;
            if (length <= 64) output[at++] = (byte)(0x80 + length - 1);
            else
            {
                int small = length - 64;
                output[at++] = (byte)(small >> 8);
                output[at++] = (byte)small;
            }
            row.Slice(start, length).CopyTo(output[at..]); at += length;
        }
        return at;
    }

    /// <summary>
    /// Emits groups made of a big-endian 16-bit control word and up to 16 items, with bit 15 for
    /// the first item. A set bit marks a run or back-reference, and a clear bit marks one literal
    /// byte. The control slot is reserved up front and written when the group ends, so unused low
    /// bits stay zero.
    /// </summary>
    internal static int Rdc(ReadOnlySpan<byte> row, Span<byte> output, Span<int> positions)
    {
        positions.Fill(-1);
        int input = 0, at = 0;
        while (input < row.Length)
        {
            if (at + 2 >= output.Length) return 0;
            int controlAt = at;
            at += 2;
            ushort control = 0;
            for (int bit = 15; bit >= 0 && input < row.Length; bit--)
            {
                int repeat = Run(row, input, 15 + 4099);
                int match = 0, offset = 0;
                if (input + 2 < row.Length)
                {
                    int previous = positions[Hash(row, input)];
                    offset = input - previous;
                    // Hash hits may be collisions, so the bytes are compared directly. Offsets 3
                    // to 4098 fit the 12-bit offset-3 field, and capping the length at the offset
                    // keeps the source from overlapping the bytes being encoded.
                    if (previous >= 0 && offset >= 3 && offset <= 3 + 4095)
                    {
                        int limit = Math.Min(Math.Min(271, offset), row.Length - input);
                        while (match < limit && row[previous + match] == row[input + match]) match++;
                    }
                }
                // Gain is the length minus the encoded size, and the run wins ties. A repeat of 4
                // and a match of 4 both gain 2, so the run is written.
                int long0 = repeat >= 3 ? repeat - (repeat <= 18 ? 2 : 3) : 0;
                int long1 = match >= 3 ? match - (match <= 15 ? 2 : 3) : 0;
                int consumed;
                if (long0 > 0 && long0 >= long1)
                {
                    int needed = repeat <= 18 ? 2 : 3;
                    if (at + needed >= output.Length) return 0;
                    control |= unchecked((ushort)(1 << bit));
                    if (repeat <= 18) { output[at++] = (byte)(repeat - 3); output[at++] = row[input]; }
                    else
                    {
                        int small = repeat - 19;
                        output[at++] = (byte)(0x10 | (small & 15));
                        output[at++] = (byte)(small >> 4);
                        output[at++] = row[input];
                    }
                    consumed = repeat;
                }
                else if (long1 > 0)
                {
                    int length = match <= 15 ? 2 : 3;
                    if (at + length >= output.Length) return 0;
                    control |= unchecked((ushort)(1 << bit));
                    int small = offset - 3;
                    // Matches of 3 to 15 keep their length in the high nibble. Longer matches mark
                    // nibble 2 and add a byte of length-16, which is at most 255 given the 271
                    // cap.
                    output[at++] = (byte)(((match <= 15 ? match : 2) << 4) | (small & 15));
                    output[at++] = (byte)(small >> 4);
                    if (match >= 16) output[at++] = (byte)(match - 16);
                    consumed = match;
                }
                else
                {
                    if (at + 1 >= output.Length) return 0;
                    output[at++] = row[input];
                    consumed = 1;
                }
                int end = input + consumed;
                while (input < end)
                {
                    // Every consumed position is indexed, not only literals, so later bytes can
                    // refer back into runs and matches.
                    if (input + 2 < row.Length) positions[Hash(row, input)] = input;
                    input++;
                }
            }
            BinaryPrimitives.WriteUInt16BigEndian(output[controlAt..], control);
        }
        return at;
    }

    private static int Hash(ReadOnlySpan<byte> row, int index) => (row[index] * 251 ^ row[index + 1] * 31 ^ row[index + 2]) & 4095;
    private static int Run(ReadOnlySpan<byte> row, int index, int maximum)
    {
        int length = 1;
        int limit = Math.Min(maximum, row.Length - index);
        while (length < limit && row[index + length] == row[index]) length++;
        return length;
    }
}
