/*
 * Presents the decrypted payload of a password-protected SPSS file as a readable data source.
 * OpenAsync checks the 36-byte cleartext header, derives an AES key from the password, and
 * decrypts the final block to validate its padding and fix the plaintext Length. ReadExactlyAsync
 * then serves any byte range by decrypting the 16-byte ECB blocks that cover it, under a semaphore
 * that serializes use of the shared Aes object. Disposing releases the Aes, the semaphore and the
 * wrapped source.
 */
using System.Buffers;
using System.Numerics;
using System.Security.Cryptography;

namespace Renbetra.Sasquatch.Internal;

internal sealed partial class SpssEncryptedSource : ISasDataSource
{
    private readonly ISasDataSource _source;
    /// <summary>
    /// Owned by this instance once OpenAsync returns it, and disposed in Dispose.
    /// </summary>
    private readonly Aes _aes;
    // AES key schedules are single-thread mutable; all decrypting transforms share one schedule.
    // Position-independent ECB reads, so only the Aes transform needs exclusion.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    private SpssEncryptedSource(ISasDataSource source, byte[] header, Aes aes)
    {
        _source = source;
        Header = header;
        _aes = aes;
    }

    public long Length { get; private set; }
    public ReadOnlyMemory<byte> Header { get; }

    internal static async ValueTask<SpssEncryptedSource> OpenAsync(
        ISasDataSource source, SpssPassword? password, CancellationToken token)
    {
        if (password is null) throw new ArgumentException("An explicit password is required for this encrypted SPSS file.", nameof(password));
        // The payload after the 36-byte header must be a nonempty whole number of 16-byte AES
        // blocks.
        var ciphertextLength = source.Length - 36;
        if (ciphertextLength <= 0 || ciphertextLength % 16 != 0) throw new InvalidDataException("Invalid encrypted SPSS ciphertext length.");
        var header = new byte[36];
        await source.ReadExactlyAsync(0, header, token).ConfigureAwait(false);
        // Header bytes 8 to 16 must read ENCRYPTED, and bytes 17 to 19 must read SAV; other
        // encrypted kinds are refused with NotSupportedException.
        if (!header.AsSpan(8, 9).SequenceEqual("ENCRYPTED"u8)) throw new InvalidDataException("Invalid SPSS encryption marker.");
        if (!header.AsSpan(17, 3).SequenceEqual("SAV"u8)) throw new NotSupportedException("Only encrypted SAV/ZSAV payloads are supported.");
        var key = DeriveKey(password.Bytes);
        var aes = Aes.Create();
        try
        {
            aes.Key = key;

            var last = new byte[16];
            var plain = new byte[16];
            try
            {
                // ECB blocks decrypt independently, so decrypting only the last ciphertext block
                // is enough to read the padding. A wrong password normally yields bytes that fail
                // the padding check below.
                await source.ReadExactlyAsync(source.Length - 16, last, token).ConfigureAwait(false);
                aes.DecryptEcb(last, plain, PaddingMode.None);
                var pad = plain[15];
                // The last byte n must be 1 to 16, and the final n bytes must all equal n; for
                // example, a block ending 03 03 03 gives a pad of 3.
                if (pad is < 1 or > 16) throw new InvalidDataException("Invalid SPSS password or encrypted padding.");
                for (var index = 16 - pad; index < 16; index++)
                    if (plain[index] != pad) throw new InvalidDataException("Invalid SPSS password or encrypted padding.");

                // Padding is dropped from Length, so with 4096 ciphertext bytes and a pad of 5,
                // callers see 4091 bytes.
                var encrypted = new SpssEncryptedSource(source, header, aes)
                {
                    Length = ciphertextLength - pad
                };
                // Fewer than 176 plaintext bytes are rejected as a truncated header.
                if (encrypted.Length < 176)
                    throw new InvalidDataException("Decrypted SPSS header is truncated.");
                return encrypted;
            }
            finally
            {
                // The raw and decrypted final-block buffers are wiped whether validation passes or
                // fails.
                CryptographicOperations.ZeroMemory(last);
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch
        {
            // On any failure the Aes is disposed here; on success its ownership passes to the
            // returned instance.
            aes.Dispose();
            throw;
        }
        finally
        {
            // The derived key buffer is cleared on both the success and failure paths.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public async ValueTask ReadExactlyAsync(long offset, Memory<byte> destination, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The range is checked against the plaintext Length, so padding bytes are never returned,
        // even though the aligned block read may include them.
        SasFileDataSource.ValidateRange(offset, destination.Length, Length);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Each pass decrypts at most 64 KiB. Because count + alignment never exceeds the
            // chunk, and the chunk is a multiple of 16, the rounded block length always fits the
            // rented buffers.
            const int chunk = 64 * 1024;
            var ciphertext = ArrayPool<byte>.Shared.Rent(chunk);
            var plain = ArrayPool<byte>.Shared.Rent(chunk);
            try
            {
                for (var done = 0; done < destination.Length;)
                {
                    var cipherOffset = checked(offset + done);
                    // Worked case: offset 20, 10 bytes. The alignment is 4, the count is 10, and
                    // encryptedLength is (10+4+15)/16*16 = 16. The read starts at 36+20-4 = 52,
                    // one block is decrypted, and plain[4..14] is copied out.
                    var alignment = (int)(cipherOffset % 16);
                    var count = Math.Min(chunk - alignment, destination.Length - done);
                    var encryptedLength = checked((count + alignment + 15) / 16 * 16);
                    await _source.ReadExactlyAsync(checked(36 + cipherOffset - alignment),
                        ciphertext.AsMemory(0, encryptedLength), cancellationToken).ConfigureAwait(false);
                    _aes.DecryptEcb(ciphertext.AsSpan(0, encryptedLength), plain.AsSpan(0, encryptedLength), PaddingMode.None);
                    plain.AsSpan(alignment, count).CopyTo(destination.Span[done..]);
                    done += count;
                }
            }
            finally
            {
                // Both pooled buffers are cleared on return, so plaintext and ciphertext don't
                // linger in the shared pool.
                ArrayPool<byte>.Shared.Return(ciphertext, true);
                ArrayPool<byte>.Shared.Return(plain, true);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shifts the whole buffer left one bit, treating index 0 as most significant. If a bit falls
    /// off the top, it XORs 135 into the last byte, which is doubling in GF(2^128) as in AES-CMAC
    /// subkey generation. For example, a 16-byte value starting 0x80 and otherwise zero becomes all
    /// zero except a last byte of 135.
    /// </summary>
    private static void DoubleSubkey(Span<byte> value)
    {
        var carry = 0;
        for (var index = value.Length - 1; index >= 0; index--)
        {
            var next = value[index] >> 7;
            value[index] = (byte)(value[index] << 1 | carry);
            carry = next;
        }
        if (carry != 0) value[^1] ^= 135;
    }

    internal static byte[] DecodePassword(string encoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        // At most 20 characters, in pairs, each between '!' and '~', so the result is at most 10
        // bytes.
        if (encoded.Length > 20 || encoded.Length % 2 != 0 || encoded.Any(c => c is < '!' or > '~'))
            throw new ArgumentException("An encoded SPSS password contains at most 20 graphic ASCII characters in pairs.", nameof(encoded));
        var bytes = new byte[encoded.Length / 2];
        try
        {
            for (var index = 0; index < bytes.Length; index++)
            {
                var first = encoded[2 * index];
                var second = encoded[2 * index + 1];
                // Each output byte is rebuilt from one character pair. low, built from both
                // characters' upper four bits, becomes the byte's upper nibble, and high, from
                // their lower four bits, becomes its lower nibble. Each must narrow to exactly one
                // candidate value, or the pair is rejected.
                var low = Unique(Candidates(first >> 4, true, true) & Candidates(second >> 4, true, false));
                var high = Unique(Candidates(first & 15, false, true) & Candidates(second & 15, false, false));
                if (low < 0 || high < 0) throw new ArgumentException("Invalid encoded SPSS password pair.", nameof(encoded));
                bytes[index] = (byte)(low * 16 + high);
            }
            return bytes;
        }
        catch
        {
            // Partial output is wiped before the exception propagates.
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    /// <summary>
    /// Returns the index of the single set bit, or -1 when no bit or several bits are set: 8 gives
    /// 3, while 12 and 0 give -1.
    /// </summary>
    private static int Unique(int mask) =>
        mask != 0 && (mask & (mask - 1)) == 0 ? BitOperations.TrailingZeroCount(mask) : -1;

    private static int Candidates(int nibble, bool high, bool first)
    {
        var set = high
            ? nibble switch { 2 => 0, 3 => 1, 4 or 7 => 2, 5 or 6 => 3, _ => -1 }
            : nibble switch { 0 or 3 or 12 or 15 => 0, 1 or 2 or 13 or 14 => 1, 4 or 7 or 8 or 11 => 2, _ => 3 };
        // An upper-nibble value with no set yields an empty mask, which makes the pair invalid.
        if (set < 0) return 0;
        ReadOnlySpan<int> masks = high
            ? first ? [204, 51, 13056, 52224] : [2570, 1285, 20560, 41120]
            : first ? [51, 204, 13056, 52224] : [1285, 2570, 20560, 41120];
        return masks[set];
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The wrapped source is disposed too, so this instance owns it.
        if (_disposed) return;
        _disposed = true;
        _aes.Dispose();
        _gate.Dispose();
        _source.Dispose();
    }

    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}
