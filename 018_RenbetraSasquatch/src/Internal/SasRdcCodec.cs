using System;
using System.IO;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Decodes the SASYZCR2 (RDC) compressed row format.
/// </summary>
internal static class SasRdcCodec
{
    private const int CommandBitWidth = 16;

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
            RequireInput(source, input, 2);
            // Each 16-bit control word is big-endian regardless of file byte order; a clear bit
            // means one literal byte, a set bit means a two-byte token.
            var command = (source[input] << 8) | source[input + 1];
            input += 2;

            // MSB first. Inactive later bits are the final command's padding and
            // are never interpreted as additional work.
            for (var bit = CommandBitWidth - 1; bit >= 0 && output < destination.Length; --bit)
            {
                if ((command & (1 << bit)) == 0)
                {
                    RequireInput(source, input, 1);
                    destination[output++] = source[input++];
                    continue;
                }

                RequireInput(source, input, 2);
                var high = source[input++];
                var low = source[input++];
                if (high <= 0x0f)
                {
                    // A high byte of 0x00..0x0f is a short run: the low byte repeated 3 to 18
                    // times.
                    Fill(destination, ref output, low, 3 + high);
                    continue;
                }

                var opcode = high >> 4;
                if (opcode == 1)
                {
                    RequireInput(source, input, 1);
                    var value = source[input++];
                    // Long run of the following byte; length is 19 plus a 12-bit count, e.g. high
                    // 0x12, low 0x01 gives 19 + 2 + 16 = 37 bytes.
                    Fill(destination, ref output, value, 19 + (high & 0x0f) + (low << 4));
                }
                else
                {
                    // The 12-bit distance starts at 3, so high 0x3a, low 0x02 gives 3 + 10 + 32 =
                    // 45 bytes back.
                    var distance = 3 + (high & 0x0f) + (low << 4);
                    int count;
                    if (opcode == 2)
                    {
                        RequireInput(source, input, 1);
                        // Opcode 2 takes its length from one extra byte (16 to 271); opcodes 3 to
                        // 15 use the opcode itself as the length.
                        count = 16 + source[input++];
                    }
                    else
                    {
                        count = opcode;
                    }

                    CopyBackReference(destination, ref output, distance, count);
                }
            }
        }

        if (input != source.Length)
        {
            // Unused command bits may remain in the final control word, but any
            // input bytes left after emitting exactly one row length are malformed.
            throw new InvalidDataException("SASYZCR2 payload continues beyond the decoded row length.");
        }
    }

    private static void CopyBackReference(
        Span<byte> destination, ref int output, int distance, int count)
    {
        if (distance <= 0 || distance > output)
        {
            throw new InvalidDataException("A SASYZCR2 back-reference precedes the decoded row.");
        }

        RequireOutput(destination, output, count);
        // A replay may extend past its own starting point, in which case the source
        // and target ranges overlap and the bytes are replayed one at a time.
        if (count > distance)
        {
            for (var i = 0; i < count; ++i)
            {
                destination[output + i] = destination[output - distance + i];
            }
        }
        else
        {
            // When count does not exceed distance, a plain span copy is enough.
            var source = destination.Slice(output - distance, count);
            var target = destination.Slice(output, count);
            source.CopyTo(target);
        }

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
        // The uint cast and subtraction keep offset + count from overflowing int.
        if (offset < 0 || count < 0 || (uint)offset > (uint)source.Length ||
            count > source.Length - offset)
        {
            throw new InvalidDataException("A SASYZCR2 token extends beyond its compressed payload.");
        }
    }

    private static void RequireOutput(Span<byte> destination, int offset, int count)
    {
        if (offset < 0 || count < 0 || (uint)offset > (uint)destination.Length ||
            count > destination.Length - offset)
        {
            throw new InvalidDataException("A SASYZCR2 token extends beyond the decoded row length.");
        }
    }
}
