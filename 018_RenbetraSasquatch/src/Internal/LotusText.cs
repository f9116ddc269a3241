using System.Text;

namespace Renbetra.Sasquatch.Internal
{
    internal sealed class LotusText
    {
        /// <summary>
        /// Encoder and decoder fallbacks throw, so invalid bytes or lone surrogates become
        /// exceptions rather than replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 =
            new(false, throwOnInvalidBytes: true);

        private static readonly Encoding?[] Groups = CreateGroups();
        private readonly Encoding? _encoding;
        private readonly int _group;

        internal LotusText(Encoding? encoding, int group)
        {
            _encoding = encoding is null ? null : Encoding.GetEncoding(
                encoding.CodePage, EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            _group = group;
        }

        /// <summary>
        /// Uses the fixed encoding when one is given, otherwise decodes LMBCS. destination must
        /// allow for a few characters per byte, and surrogate pairs are checked only after the
        /// whole span is decoded.
        /// </summary>
        internal int Decode(ReadOnlySpan<byte> bytes, Span<char> destination)
        {
            if (_encoding is not null)
            {
                return _encoding.GetChars(bytes, destination);
            }
            int count = 0;
            for (int i = 0; i < bytes.Length;)
            {
                byte single = bytes[i++];
                // ASCII and a few control bytes pass through unchanged, with no group prefix.
                if (single is >= 32 and < 128 or 0 or 9 or 10 or 13 or 25)
                {
                    destination[count++] = (char)single;
                    continue;
                }
                if (single == 15)
                {
                    Require(bytes, i, 1);
                    byte item = bytes[i++];
                    // The character is written before the range check, but an invalid escape still
                    // throws, so it is never returned.
                    destination[count++] = (char)(item < 128 ? item - 32 : item);
                    if (item is < 32 or >= 64 and < 160)
                    {
                        throw new DecoderFallbackException("Invalid LMBCS control escape.");
                    }
                    continue;
                }
                if (single == 20)
                {
                    Require(bytes, i, 2);
                    byte order = bytes[i++], pair = bytes[i++];
                    // Prefix 20 carries a big-endian UTF-16 unit; the order byte 246 gives the
                    // pair in the high byte with a zero low byte.
                    destination[count++] = order == 246 ?
                        (char)(pair << 8) : (char)((order << 8) | pair);
                    continue;
                }
                // Bytes below 32 are explicit group prefixes; other high bytes use the default
                // group and start at the current byte.
                bool native = single < 32;
                int group = native ? single : _group;
                if (group < 1 || group >= Groups.Length || (group != 2 && Groups[group] is null))
                {
                    throw new DecoderFallbackException(
                        "Unsupported LMBCS optimization/group identifier.");
                }
                int payload = native ? i : i - 1;
                Require(bytes, payload, 1);
                int sequence = 1;
                if (group < 16)
                {
                    byte b = bytes[payload];
                    // After an explicit single-byte group prefix, a byte below 128 is looked up in
                    // the exception table instead of the code page.
                    if (native && b < 128)
                    {
                        destination[count++] = LotusLmbcsTables.Exception((group << 8) | b);
                        i = payload + 1;
                        continue;
                    }
                    if (group == 2)
                    {
                        char greek = "\0\u0001\u0002\u0003\u0004\u0005\u0006\u0007\u0008\t\n\u000B\u000C\r\u000E\u000F\u0010\u0011\u0012\u0013\u0014\u0015\u0016\u0017\u0018\u0019\u001C\u001B\u007F\u001D\u001E\u001F !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~\u001AÇüéâäàΆçêëèïîΈÄΉΊ\uFFFFΌôöΎûùΏÖÜά£έήίϊΐόύΑΒΓΔΕΖΗ½ΘΙ«»░▒▓│┤ΚΛΜΝ╣║╗╝ΞΟ┐└┴┬├─┼ΠΡ╚╔╩╦╠═╬ΣΤΥΦΧΨΩαβγ┘┌█▄δε▀ζηθικλμνξοπρσςτ´\u00AD±υφχ§ψ¸°¨ωϋΰώ■\u00A0"[b];
                        if (greek == 0xffff)
                        {
                            throw new DecoderFallbackException("Unmapped LMBCS Greek byte.");
                        }
                        destination[count++] = greek;
                        i = payload + 1;
                        continue;
                    }
                }
                else if (native)
                {
                    // For double-byte groups, repeating the group byte marks a single-byte
                    // character that follows it.
                    if (bytes[payload] == group) payload++;
                    else sequence = 2;
                }
                else
                {
                    byte b = bytes[payload];
                    // Lead-byte ranges decide whether a character takes one or two bytes: group 16
                    // uses one set of ranges and groups 17 to 19 use 0x81–0xFE.
                    sequence = group == 16 ?
                        (b is >= 0xE0 and <= 0xFC or >= 0x81 and <= 0x9F ? 2 : 1) :
                        (b is >= 0x81 and <= 0xFE ? 2 : 1);
                }
                Require(bytes, payload, sequence);
                count += Groups[group]!.GetChars(bytes.Slice(payload, sequence), destination[count..]);
                i = payload + sequence;
            }
            try
            {
                Utf8.GetByteCount(destination[..count]);
            }
            catch (EncoderFallbackException exception)
            {
                throw new DecoderFallbackException(
                    "Unpaired LMBCS Unicode surrogate.", exception);
            }
            return count;
        }

        internal int ToUtf8(ReadOnlySpan<byte> bytes, Span<char> characters, Span<byte> utf8)
        {
            int characterCount = Decode(bytes, characters);
            return Utf8.GetBytes(characters[..characterCount], utf8);
        }

        internal string GetString(ReadOnlySpan<byte> bytes)
        {
            // Two characters per input byte plus one covers the worst-case output.
            char[] characters = new char[checked(bytes.Length * 2 + 1)];
            return new string(characters, 0, Decode(bytes, characters));
        }

        private static void Require(ReadOnlySpan<byte> bytes, int start, int count)
        {
            if (start > bytes.Length || count > bytes.Length - start)
            {
                throw new DecoderFallbackException("Truncated LMBCS sequence.");
            }
        }

        private static Encoding?[] CreateGroups()
        {
            Encoding.RegisterProvider(
                System.Text.CodePagesEncodingProvider.Instance);
            // Index is the LMBCS group id; 0 leaves a group without a code page, and group 2 is
            // decoded by its own table.
            int[] pages = [0, 850, 0, 1255, 1256, 1251, 852, 0, 1254, 0, 0, 874, 0, 0, 0, 0,
                932, 949, 950, 936];
            Encoding?[] groups = new Encoding?[pages.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                if (pages[i] != 0)
                {
                    groups[i] = Encoding.GetEncoding(
                        pages[i], EncoderFallback.ExceptionFallback,
                        DecoderFallback.ExceptionFallback);
                }
            }
            return groups;
        }
    }
}
