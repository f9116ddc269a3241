/*
 * An Encoding that writes text as single bytes of a fixed canonical POR table and reads those
 * bytes back. Table gives each mapped portable position a byte, with printable ASCII keeping its
 * own code, and EncodeMap and DecodeMap are derived from it in that order. Encoding walks the text
 * by text elements. Unsupported elements either throw or are replaced by a composed, stripped or
 * blank form according to the policy, and those changes are counted when CountChanges is set.
 * Decoding throws on any byte outside the table instead of using a fallback.
 */
namespace Renbetra.Sasquatch.Internal;

using System.Buffers;
using System;
using Sasquatch;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>Single-byte encoding for the portable SPSS character table.</summary>
internal sealed class SpssPorEncoding : Encoding {
    private readonly SpssPorUnsupportedCharacterPolicy _policy;
    private readonly int _maximumFallbackBytes;

    /// <summary>
    /// Caller-adjusted budget. The size guard in Convert checks against the smaller of this value
    /// and the constructor limit, and nothing in this class decreases it.
    /// </summary>
    internal int AvailableWorkingBytes { get; set; }

    /// <summary>
    /// Approximations and Replacements count unsupported text elements, and AffectedValues counts
    /// Convert calls that had at least one. They grow only in writing passes while CountChanges is
    /// true, so the counting pass made by GetByteCount adds nothing.
    /// </summary>
    internal long Approximations { get; private set; }

    internal long Replacements { get; private set; }

    internal long AffectedValues { get; private set; }

    internal bool CountChanges { get; set; }

    internal SpssPorEncoding(
        SpssPorUnsupportedCharacterPolicy policy,
        int maximumWorkingBytes = 64 * 1024 * 1024) : base(0) {
        if (!Enum.IsDefined(policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumWorkingBytes);
        _maximumFallbackBytes = maximumWorkingBytes;
        AvailableWorkingBytes = maximumWorkingBytes;
        _policy = policy;
    }

    public override string WebName => "renbetra-por";
    public override bool IsSingleByte => true;
    public override int GetMaxByteCount(int charCount) => checked(charCount * 18);
    public override int GetMaxCharCount(int byteCount) => byteCount;
    public override int GetByteCount(char[] chars, int index, int count) => Convert(chars.AsSpan(index, count), default, write: false);
    public override int GetByteCount(string text) => Convert(text.AsSpan(), default, write: false);
    public override int GetByteCount(ReadOnlySpan<char> chars) => Convert(chars, default, write: false);
    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) =>
        Convert(chars.AsSpan(charIndex, charCount), bytes.AsSpan(byteIndex), write: true);
    public override int GetBytes(ReadOnlySpan<char> chars, Span<byte> bytes) => Convert(chars, bytes, write: true);
    public override int GetCharCount(byte[] bytes, int index, int count) => GetCharCount(bytes.AsSpan(index, count));
    public override int GetCharCount(ReadOnlySpan<byte> bytes) {
        // Every byte must decode to a table character, since there is no decoder fallback.
        // GetChars runs this check first, so nothing is written for invalid input.
        foreach (byte b in bytes) if (DecodeMap[b] == '\uFFFD') throw new DecoderFallbackException("The byte is not a character in the canonical POR table.");
        return bytes.Length;
    }
    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) =>
        GetChars(bytes.AsSpan(byteIndex, byteCount), chars.AsSpan(charIndex));
    public override int GetChars(ReadOnlySpan<byte> bytes, Span<char> chars) {
        GetCharCount(bytes);
        for (int i = 0; i < bytes.Length; i++) chars[i] = DecodeMap[bytes[i]];
        return bytes.Length;
    }

    /// <summary>
    /// Shared by counting and writing. With write false it only sums the bytes each element needs,
    /// which can differ from the input length when a substitute is used. With write true it stores
    /// those bytes, so the destination must already be large enough.
    /// </summary>
    private int Convert(ReadOnlySpan<char> text, Span<byte> bytes, bool write) {
        int count = 0;
        bool affected = false;
        for (int i = 0; i < text.Length;) {
            // Text elements keep a base character together with its combining marks, and keep
            // surrogate pairs together, so a substitute replaces the whole cluster.
            int length = StringInfo.GetNextTextElementLength(text[i..]);
            var current = text.Slice(i, length);
            i += length;
            bool supported = IsSupported(current);
            string? substitute = null;
            bool replacement = false;
            if (!supported) {
                // Lone surrogates throw even under a non-Error policy.
                ValidateUnicode(current);
                if (_policy == SpssPorUnsupportedCharacterPolicy.Error)
                    throw new EncoderFallbackException("Text contains a character unsupported by the Renbetra POR profile.");
                // The guard allows 128 bytes per UTF-16 unit of the element, so a three-unit
                // element needs 384 bytes within the smaller working limit.
                if ((long)current.Length * 128 > Math.Min(_maximumFallbackBytes, AvailableWorkingBytes))
                    throw new InvalidDataException("A POR normalization text element exceeds MaximumWorkingBytes.");
                // NFC is tried first, so a decomposed 'e' plus U+0301 becomes 'é', which the table
                // holds, and is counted as an approximation.
                substitute = current.ToString().Normalize(NormalizationForm.FormC);
                if (!IsSupported(substitute.AsSpan())) {
                    // If the element is still unsupported, NFKD is applied and all mark categories
                    // are removed, so 'ō' becomes 'o'. An empty or still unsupported result
                    // becomes a single space and is counted as a replacement.
                    string stable = substitute.Normalize(NormalizationForm.FormKD);
                    var filtered = ArrayPool<char>.Shared.Rent(stable.Length);
                    try {
                        int f = 0;
                        foreach (var scalar in stable.EnumerateRunes()) {
                            var category = Rune.GetUnicodeCategory(scalar);
                            if (category is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)) f += scalar.EncodeToUtf16(filtered.AsSpan(f));
                        }
                        substitute = f == 0 || !IsSupported(filtered.AsSpan(0, f)) ? " " : new string(filtered, 0, f);
                        replacement = f == 0 || !IsSupported(filtered.AsSpan(0, f));
                    } finally { ArrayPool<char>.Shared.Return(filtered); }
                }
                affected = true;
                if (write && CountChanges) {
                    if (replacement) Replacements++; else Approximations++;
                }
            }
            var source = substitute is null ? current : substitute.AsSpan();
            if (write)
                foreach (char c in source) bytes[count++] = EncodeMap[c];
            else
                count = checked(count + source.Length);
        }
        if (write && CountChanges && affected) AffectedValues++;
        return count;
    }

    /// <summary>
    /// Text counts as supported only if every UTF-16 unit is a key. The map holds no surrogates, so
    /// characters outside the Basic Multilingual Plane always take the fallback path.
    /// </summary>
    private static bool IsSupported(ReadOnlySpan<char> text) {
        foreach (char c in text) if (!EncodeMap.ContainsKey(c)) return false;
        return true;
    }

    private static void ValidateUnicode(ReadOnlySpan<char> text) {
        while (!text.IsEmpty) {
            if (Rune.DecodeFromUtf16(text, out _, out int consumed) != OperationStatus.Done)
                throw new EncoderFallbackException("Malformed UTF-16 input.");
            text = text[consumed..];
        }
    }

    /// <summary>
    /// Static initializers run in declaration order, so Table must precede EncodeMap and EncodeMap
    /// must precede DecodeMap; otherwise the later builders would read null.
    /// </summary>
    internal static readonly byte[] Table = CreateTable();
    private static byte[] CreateTable() {
        byte[] table = new byte[256];
        // Positions with no character keep the byte '0', but they are never added to EncodeMap.
        Array.Fill(table, (byte)'0');
        Span<bool> used = stackalloc bool[256];
        used.Clear();
        // The newline and carriage-return codes are reserved, so no character can be given them.
        // The first position holding each printable ASCII character takes that character's code as
        // its byte.
        used[(byte)'\n'] = used[(byte)'\r'] = true;
        for (int i = 0; i < 255; i++) {
            char c = SpssPorCharacters.Unicode[i];
            if (c is >= ' ' and <= '~' && !used[c]) { table[i] = (byte)c; used[c] = true; }
        }
        // Every other mapped position, including control characters and repeats, takes the next
        // unused byte counting up from 128 and wrapping past 255.
        int next = 128;
        for (int i = 0; i < 255; i++) {
            char c = SpssPorCharacters.Unicode[i];
            if (c == '\uFFFD' || (c is >= ' ' and <= '~')) continue;
            while (used[next & 255]) next++;
            table[i] = (byte)(next & 255); used[next & 255] = true;
        }
        return table;
    }
    private static readonly Dictionary<char, byte> EncodeMap = CreateEncodeMap();
    private static Dictionary<char, byte> CreateEncodeMap() {
        var map = new Dictionary<char, byte>();
        for (int i = 0; i < 255; i++) {
            char c = SpssPorCharacters.Unicode[i];
            // TryAdd keeps the lowest position for a character that appears twice. The byte of a
            // later repeat, such as the second newline, therefore has no DecodeMap entry and fails
            // to decode.
            if (c != '\uFFFD') map.TryAdd(c, Table[i]);
        }
        return map;
    }
    private static readonly char[] DecodeMap = CreateDecodeMap();
    private static char[] CreateDecodeMap() {
        var map = new char[256];
        Array.Fill(map, '\uFFFD');
        foreach (var pair in EncodeMap) map[pair.Value] = pair.Key;
        return map;
    }
}
