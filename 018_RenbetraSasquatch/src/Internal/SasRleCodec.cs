using System;
using System.IO;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Decodes the SASYZCRL (RLE) compressed row format. Each token starts with a control byte whose
/// high nibble is the command and whose low nibble extends the length.
/// </summary>
internal static class SasRleCodec
{
    /// <summary>
    /// Decodes one row into exactly destination.Length bytes; running out of input, emitting past
    /// that length, or leaving input unread throws InvalidDataException.
    /// </summary>
    public static void Decompress(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        var input = 0;
        var output = 0;
        while (output < destination.Length)
        {
            RequireInput(source, input, 1);
            var control = source[input++];
            var low = control & 0x0f;
            switch (control >> 4)
            {
                // Literal copies: 64 + 256 * low + next byte (plus 4096 for command 1), 96 + low,
                // or 1, 17, 33 or 49 + low.
                case 0: Copy(source, ref input, destination, ref output, 64 + (low << 8) + Next(source, ref input)); break;
                case 1: Copy(source, ref input, destination, ref output, 4096 + 64 + (low << 8) + Next(source, ref input)); break;
                case 2: Copy(source, ref input, destination, ref output, 96 + low); break;
                case 8: case 9: case 10: case 11: Copy(source, ref input, destination, ref output, 1 + ((control - 0x80))); break;
                // A long run of the byte that follows its two length bytes: 18 + 256 * low + next.
                case 4:
                {
                    var count = 18 + (low << 8) + Next(source, ref input);
                    Fill(destination, ref output, Next(source, ref input), count);
                    break;
                }
                // Long runs of '@', ' ' or zero: 17 + 256 * low + next byte.
                case 5: Fill(destination, ref output, (byte)'@', 17 + (low << 8) + Next(source, ref input)); break;
                case 6: Fill(destination, ref output, (byte)' ', 17 + (low << 8) + Next(source, ref input)); break;
                case 7: Fill(destination, ref output, 0, 17 + (low << 8) + Next(source, ref input)); break;
                // A short run of the next byte: 3 + low.
                case 12: Fill(destination, ref output, Next(source, ref input), 3 + low); break;
                // Short runs of '@', ' ' or zero: 2 + low.
                case 13: Fill(destination, ref output, (byte)'@', 2 + low); break;
                case 14: Fill(destination, ref output, (byte)' ', 2 + low); break;
                case 15: Fill(destination, ref output, 0, 2 + low); break;
                default: throw new InvalidDataException($"Unknown SASYZCRL command 0x{control:x2}.");
            }
        }

        if (input != source.Length)
            throw new InvalidDataException("SASYZCRL payload continues beyond the decoded row length.");
    }

    private static byte Next(ReadOnlySpan<byte> source, ref int input)
    {
        RequireInput(source, input, 1);
        return source[input++];
    }

    private static void Copy(ReadOnlySpan<byte> source, ref int input, Span<byte> destination, ref int output, int count)
    {
        RequireInput(source, input, count);
        RequireOutput(destination, output, count);
        source.Slice(input, count).CopyTo(destination[output..]);
        input += count;
        output += count;
    }

    private static void Fill(Span<byte> destination, ref int output, byte value, int count)
    {
        RequireOutput(destination, output, count);
        destination.Slice(output, count).Fill(value);
        output += count;
    }

    private static void RequireInput(ReadOnlySpan<byte> source, int offset, int count)
    {
        if (count > source.Length - offset)
            throw new InvalidDataException("A SASYZCRL token extends beyond its compressed payload.");
    }

    private static void RequireOutput(Span<byte> destination, int offset, int count)
    {
        if (count > destination.Length - offset)
            throw new InvalidDataException("A SASYZCRL token extends beyond the decoded row length.");
    }
}
