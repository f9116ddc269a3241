/*
 * One page's header fields and its subheader pointer table, with bit tests on the page type to
 * classify it. Bits 0x0F00 give the core class, where 0x0100 is data and 0x0200 is mixed. Any bit
 * in 0x9000 marks a special page, which is neither of these, and bit 0x0080 flags deleted rows.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class InternalSasPage
{
    public required int PageIndex { get; init; }
    public required ushort PageType { get; init; }
    public required ushort BlockCount { get; init; }
    public required ushort SubheaderCount { get; init; }
    public required ulong PageUnusedBytes { get; init; }
    public required int PointerTableEnd { get; init; }
    public required InternalSasPointer[] Pointers { get; init; }

    public int CoreClass => PageType & 0x0F00;
    public bool HasDeletedRows => (PageType & 0x0080) != 0;
    public bool IsSpecial => (PageType & 0x9000) != 0;
    public bool IsData => !IsSpecial && CoreClass == 0x0100;
    public bool IsMixed => !IsSpecial && CoreClass == 0x0200;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an exact page type of 0x4000 counts even though 0x4000
    /// is outside the 0x9000 mask.
    /// </summary>
    public bool IsPointerBearing
        => !IsSpecial && CoreClass is 0x0000 or 0x0200 or 0x0400
        || PageType == 0x4000;

    // Count pointers that contribute a row position: compressed row pointers
    // (methods 3 and 5) and local uncompressed data pointers.
    public int PointerRowPositionCount
    {
        get
        {
            var count = 0;
            foreach (var pointer in Pointers)
            {
                // Counted when compression is 3 or 5, or when there is a local payload with
                // compression 4 or with compression 0, type 1 and not metadata; so compression 0,
                // type 1, length 40 counts, while the same entry with length 0 is skipped.
                if (pointer.Compression is not (3 or 5)
                    && (!pointer.HasLocalPayload
                        || pointer.Compression != 4
                           && !(pointer.Compression == 0 && pointer.PointerType == 1 && !pointer.IsMetadata)))
                {
                    continue;
                }
                count++;
            }
            return count;
        }
    }
}
