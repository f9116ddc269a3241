using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// The page index of a compressed sas7bdat: a root page naming its leaf pages, and leaf pages that
/// list each data page with the rows it holds. Index pages carry page type 0x9000, which readers
/// skip as special pages.
/// </summary>
internal sealed class SasCompressedPageIndex
{
    /// <summary>Entries of 16 bytes after the 40-byte page header of the smallest (64 KiB) page.</summary>
    private const int EntriesPerPage = (65_536 - 40) / 16;
    private readonly long _budget;
    private readonly List<int> _rows = [];

    internal SasCompressedPageIndex(long budget) => _budget = budget;

    /// <summary>Rows in the data pages added so far.</summary>
    internal long RowCount { get; private set; }

    /// <summary>Leaf pages written after the last data page.</summary>
    internal int AdditionalPages => (_rows.Count + EntriesPerPage - 1) / EntriesPerPage;

    internal void AddPage(int rows)
    {
        if (checked((_rows.Count + 1) * 16L) > _budget)
            throw new InvalidDataException("The compressed page index exceeds MaximumMetadataBytes.");
        _rows.Add(rows);
        RowCount = checked(RowCount + rows);
    }

    /// <summary>The root lists the leaf page numbers, each with the first row its pages hold.</summary>
    internal void RenderRoot(Span<byte> page, long root, long firstChild, int firstPageSubheaderCount)
    {
        Header(page, root, AdditionalPages, firstPageSubheaderCount);
        long firstRow = 0;
        for (int leaf = 0; leaf < AdditionalPages; leaf++)
        {
            Entry(page, leaf, firstChild + leaf, firstRow);
            for (int i = leaf * EntriesPerPage; i < Math.Min(_rows.Count, (leaf + 1) * EntriesPerPage); i++) firstRow += _rows[i];
        }
    }

    /// <summary>A leaf lists consecutive data pages, which start right after the root page.</summary>
    internal void RenderLeaf(Span<byte> page, int leaf, long root, long pageNumber)
    {
        int first = leaf * EntriesPerPage, count = Math.Min(EntriesPerPage, _rows.Count - first);
        Header(page, pageNumber, count, 0);
        BinaryPrimitives.WriteInt64LittleEndian(page[8..], root);
        for (int i = 0; i < count; i++) Entry(page, i, root + 1 + first + i, _rows[first + i]);
    }

    private static void Header(Span<byte> page, long number, int entries, int parentCount)
    {
        page.Clear();
        BinaryPrimitives.WriteInt64LittleEndian(page, number);
        BinaryPrimitives.WriteInt64LittleEndian(page[16..], parentCount);
        BinaryPrimitives.WriteUInt16LittleEndian(page[32..], 0x9000);
        BinaryPrimitives.WriteUInt16LittleEndian(page[34..], checked((ushort)entries));
    }

    private static void Entry(Span<byte> page, int index, long pageNumber, long value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(page[(40 + index * 16)..], pageNumber);
        BinaryPrimitives.WriteInt64LittleEndian(page[(48 + index * 16)..], value);
    }
}
