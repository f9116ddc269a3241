/*
 * Holds the 256-slot map from portable character position to Unicode and, for each file, inverts
 * the file's embedded table so every file byte resolves to one portable position. Initialize must
 * run before Decode or any numeric parsing, because it fills the dataset's lookup, syntax and
 * candidate arrays that those steps read.
 */
namespace Renbetra.Sasquatch.Internal;

using System;
using Sasquatch;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Initialization and decoding for the portable SPSS character table.
/// </summary>
internal static class SpssPorCharacters {
    private static char[] CreateUnicode() {
        const string portable =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz " +
            ".<(+|&[]!$*);^-/¦,%_>?‘:£@’=\"≤□±■°†~–└┌≥⁰¹²³⁴⁵⁶⁷⁸⁹┘┐≠—⁽⁾⸸" +
            "{}\\¢•ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõöøùúûüýÿþ¡¿«»";
        var table = new char[256];
        // Positions without a character stay U+FFFD. The 191 portable characters fill positions 64
        // through 254, leaving 255 unmapped, and Initialize points bytes with no position at 255.
        Array.Fill(table, '\uFFFD');
        if (portable.Length != 191) throw new InvalidOperationException("Invalid POR Unicode map.");
        portable.CopyTo(0, table, 64, portable.Length);
        // A few low positions carry control characters; 0x15 and 0x25 both decode to a newline.
        table[0x05] = '\t';
        table[0x0B] = '\v';
        table[0x0C] = '\f';
        table[0x0D] = '\r';
        table[0x15] = '\n';
        table[0x16] = '\b';
        table[0x25] = '\n';
        table[0x2D] = '\a';
        return table;
    }

    internal readonly static char[] Unicode = CreateUnicode();

    internal static void Initialize(SpssDataset data, byte[] table) {
        data.PorTable = table;
        var buckets = new List<byte>[256];
        for (int b = 0; b < 256; b++) {
            buckets[b] = [];
        }

        // table[b] is the file byte for portable position b. Each byte's bucket lists positions in
        // ascending order, so the first entry wins. Positions whose byte equals that of position
        // 64 ('0') are skipped, except 64 itself.
        for (int b = 64; b < 255; b++) {
            if (b == 64 || table[b] != table[64]) {
                buckets[table[b]].Add((byte)b);
            }
        }

        // A low position counts only if it has a character and its byte is not yet claimed by any
        // position from 64 up.
        for (int b = 0; b < 64; b++) {
            if (Unicode[b] != '\uFFFD' && table[b] != table[64] && buckets[table[b]].Count == 0) {
                buckets[table[b]].Add((byte)b);
            }
        }

        data.PorLookup = new byte[256];
        data.PorSyntax = new byte[256];
        for (int b = 0; b < 256; b++) {
            // Bytes with no position resolve to 255, which decodes as U+FFFD. PorSyntax keeps, as
            // ASCII, only the characters a numeric token can use, and stores 0 for every other
            // byte.
            byte canonical = buckets[b].Count == 0 ? (byte)255 : buckets[b][0];
            data.PorLookup[b] = canonical;
            data.PorSyntax[b] = canonical switch {
                >= 64 and <= 73 => (byte)('0' + (canonical - 64)),
                >= 74 and <= 99 => (byte)('A' + (canonical - 74)),
                126 => (byte)' ',
                127 => (byte)'.',
                130 => (byte)'+',
                137 => (byte)'*',
                141 => (byte)'-',
                142 => (byte)'/',
                _ => 0
            };
        }

        // Every numeric syntax position (digits, A–T, Z and the punctuation) must round-trip
        // through the lookup. If position 65 shared a byte with 64, that byte would resolve to 64
        // and the check would throw for 65.
        foreach (int c in Enumerable.Range(64, 30).Concat(new[] { 99, 126, 127, 130, 137, 141, 142 })) {
            if (data.PorLookup[table[c]] != c) throw new InvalidDataException($"Ambiguous POR syntax mapping at portable index {c}.");
        }
        data.PorCandidates = buckets.Select(x => x.ToArray()).ToArray();
        data.Space = table[126];
        data.EncodingSource = "POR embedded table; merged Renbetra Unicode profile";
    }



    internal static string Decode(
        ReadOnlySpan<byte> source,
        byte[] lookup,
        SpssDiagnosticLog diagnostics) {
        var chars = new char[source.Length];
        for (int i = 0; i < chars.Length; i++) {
            // A diagnostic is added for each unmapped byte, not once per string.
            chars[i] = Unicode[lookup[source[i]]];
            if (chars[i] == '\uFFFD') diagnostics.Add("UnmappedText",
                "An unmapped POR text byte was replaced; original bytes remain available.");
        }
        return new string(chars);
    }
}
