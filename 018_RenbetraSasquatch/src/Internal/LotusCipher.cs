using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Renbetra.Sasquatch.Internal
{
    internal static class LotusCipher
    {
        /// <summary>
        /// Derives a 16-bit checksum from 1 to 16 password bytes, then builds 16 key bytes from the
        /// password padded with a fixed mask, each XORed with the high or low checksum byte
        /// alternately.
        /// </summary>
        internal static byte[] CreateKeys(ReadOnlySpan<byte> password, bool modern, out ushort checksum)
        {
            if (password.Length is < 1 or > 16 || password.Contains((byte)0))
            {
                throw new ArgumentException(
                    "Lotus passwords require 1–16 non-NUL literal bytes.");
            }
            uint f = 0xFFFF, upper = 0;
            foreach (byte value in password)
            {
                f ^= value;
                upper = (upper & 0x00FF) | ((f << 8) & 0xFFFF);
                upper = ((upper << 4) & 0xFFF0 | (upper >> 12)) & 0xFFFF;
                f ^= upper;
                upper = (upper << 8 | upper >> 8) & 0xFFFF;
                upper = (upper << 1 | upper >> 15) & 0xFFFF;
                upper = (upper << 8 | upper >> 8) & 0xFFFF;
                f = (f << 8 | f >> 8) & 0xFFFF;
                f ^= upper;
                upper = ((upper >> 4) & 0x0FFF | upper << 12) & 0xE0FF;
                f ^= upper;
                upper = (upper >> 1 | upper << 15) & 0xFFFF;
                f = (f ^ (upper >> 8)) & 0xFFFF;
            }
            ReadOnlySpan<byte> mask = modern ?
                [0xB9, 0x5F, 0xD7, 0x31, 0xDB, 0x75, 0x09, 0x72, 0x5D,
                    0x85, 0x32, 0x11, 0x05, 0x11, 0x58, 0x00] :
                [0xBB, 0xFF, 0xFF, 0xBA, 0xFF, 0xFF, 0xB9, 0x80, 0x00,
                    0xBE, 0x0F, 0x00, 0xBF, 0x0F, 0x00, 0x00];
            byte[] keys = new byte[16];
            for (int i = 0; i < keys.Length; i++)
            {
                // For example a 5-byte password fills keys 0 to 4 and takes mask bytes 0 to 10 for
                // keys 5 to 15.
                byte value = i < password.Length ? password[i] : mask[i - password.Length];
                keys[i] = (byte)(value ^ (f >> (i % 2 == 0 ? 8 : 0)));
            }
            checksum = (ushort)f;
            return keys;
        }

        /// <summary>
        /// Unscrambles body in place, starting at key position index, and returns the next index so
        /// a caller can continue across records.
        /// </summary>
        internal static byte Transform(
            Span<byte> body, ReadOnlySpan<byte> keys, byte index, bool modern)
        {
            // In modern mode the salt starts from the body length's low byte and the step from key
            // 13, so the same bytes decode differently in bodies of different length.
            int salt = body.Length & 0xFF, step = keys[13];
            for (int i = 0; i < body.Length; i++)
            {
                byte raw = body[i];
                if (modern)
                {
                    body[i] = (byte)(raw ^ keys[index & 15]);
                    // The next key index comes from the scrambled byte plus the salt, so bytes
                    // must be processed strictly in order.
                    index = (byte)(raw + salt);
                    salt = (salt + step) & 0xFF;
                    step = (step + 1) & 0xFF;
                }
                else
                {
                    int rotated = (((raw << 1) | (raw >> 7)) & 0xFF) ^ keys[index & 15];
                    body[i] = (byte)((rotated >> 6) | (rotated << 2));
                    index++;
                }
            }
            return index;
        }
    }
}
