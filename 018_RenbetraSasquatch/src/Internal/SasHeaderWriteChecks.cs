namespace Renbetra.Sasquatch.Internal;

// A SAS header repeats four endian-specific date/time bytes in its check
// fields.  Keeping a central byte-for-byte writer prevents subtly different
// check-field implementations from accumulating across native writer producers.
internal static class SasHeaderWriteChecks
{
    internal static void Write(Span<byte> header, int creationOffset, int checksOffset, bool littleEndian)
    {
        // Big-endian files take the other four bytes of the 8-byte creation value, so the same
        // bytes are used whichever byte order wrote them.
        var source = header.Slice(creationOffset + (littleEndian ? 0 : 4), 4);
        var checks = header.Slice(checksOffset, 16);
        source.CopyTo(checks[0..4]);
        // The first check field holds the raw bytes, and the three after it each hold the same XOR
        // of those bytes with a fixed mask.
        for (var i = 0; i < 4; i++)
        {
            var value = (byte)(source[i] ^ "LNoe"u8[i]);
            checks[4 + i] = value;
            checks[8 + i] = value;
            checks[12 + i] = value;
        }
    }
}
