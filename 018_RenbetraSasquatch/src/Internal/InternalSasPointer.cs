/*
 * A subheader pointer entry whose two wide fields are read as an in-page offset and length when it
 * has a local payload.
 */
namespace Renbetra.Sasquatch.Internal;

// Pointers are exact byte ranges within an already-loaded page.
internal readonly record struct InternalSasPointer(
    ulong OffsetOrPage,
    ulong LengthOrPointer,
    byte Compression,
    byte PointerType,
    int PointerIndex,
    bool IsMetadata = false)
{
    /// <summary>
    /// A zero length never has a payload; otherwise only the listed compression codes do.
    /// </summary>
    public bool HasLocalPayload => LengthOrPointer switch
    {
        0 => false,
        _ => Compression is 0 or 2 or 4 or 6 or 9 or 13
    };

    /// <summary>
    /// The checked casts throw OverflowException for values above int.MaxValue.
    /// </summary>
    public int LocalOffset => checked((int)OffsetOrPage);
    public int LocalLength => checked((int)LengthOrPointer);
}
