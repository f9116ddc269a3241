using System.Security.Cryptography;

namespace Renbetra.Sasquatch.Internal;

internal sealed partial class SpssEncryptedSource
{
    /// <summary>
    /// NIST SP 800-108 counter-mode fixed input: counter 1, the SPSS label, a zero delimiter, the
    /// SPSS context and the output length of 256 bits.
    /// </summary>
    private static ReadOnlySpan<byte> KeyDerivationInput =>
    [
        0x00, 0x00, 0x00, 0x01,
        0x35, 0x27, 0x13, 0xcc, 0x53, 0xa7, 0x78, 0x89, 0x87, 0x53, 0x22, 0x11, 0xd6, 0x5b, 0x31, 0x58,
        0xdc, 0xfe, 0x2e, 0x7e, 0x94, 0xda, 0x2f, 0x00, 0xcc, 0x15, 0x71, 0x80, 0x0a, 0x6c, 0x63, 0x53,
        0x00,
        0x38, 0xc3, 0x38, 0xac, 0x22, 0xf3, 0x63, 0x62, 0x0e, 0xce, 0x85, 0x3f, 0xb8, 0x07, 0x4c, 0x4e,
        0x2b, 0x77, 0xc7, 0x21, 0xf5, 0x1a, 0x80, 0x1d, 0x67, 0xfb, 0xe1, 0xe1, 0x83, 0x07, 0xd8, 0x0d,
        0x00, 0x00, 0x01, 0x00,
    ];

    /// <summary>
    /// The AES-256 key of an encrypted system file: the password (at most 10 bytes) padded with
    /// zeros to 32 bytes keys an AES-CMAC of the fixed input, and the 16-byte tag is used twice.
    /// </summary>
    internal static byte[] DeriveKey(ReadOnlySpan<byte> password)
    {
        var padded = new byte[32];
        password[..Math.Min(10, password.Length)].CopyTo(padded);
        using var aes = Aes.Create();
        Span<byte> subkey = stackalloc byte[16], block = stackalloc byte[16];
        try
        {
            aes.Key = padded;
            // RFC 4493: K1 doubles AES(0); a final partial block is padded with 0x80 and uses K2.
            subkey.Clear();
            aes.EncryptEcb(subkey, subkey, PaddingMode.None);
            DoubleSubkey(subkey);
            ReadOnlySpan<byte> message = KeyDerivationInput;
            int blocks = (message.Length + 15) / 16;
            bool complete = message.Length % 16 == 0;
            if (!complete) DoubleSubkey(subkey);
            block.Clear();
            for (int index = 0; index < blocks; index++)
            {
                var part = message.Slice(index * 16, Math.Min(16, message.Length - index * 16));
                for (int i = 0; i < part.Length; i++) block[i] ^= part[i];
                if (index == blocks - 1)
                {
                    if (!complete) block[part.Length] ^= 0x80;
                    for (int i = 0; i < 16; i++) block[i] ^= subkey[i];
                }
                aes.EncryptEcb(block, block, PaddingMode.None);
            }
            var key = new byte[32];
            block.CopyTo(key);
            block.CopyTo(key.AsSpan(16));
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(padded);
            CryptographicOperations.ZeroMemory(subkey);
            CryptographicOperations.ZeroMemory(block);
        }
    }
}
