/*
 * Locates and tests a per-page bitmap of deleted rows, placed after the row data and the page's
 * unused bytes.
 */
using System;
using System.IO;

namespace Renbetra.Sasquatch.Internal;

internal readonly record struct SasDeletionBitmap(int Offset, int RowCount)
{
    public static SasDeletionBitmap Create(
        InternalSasPage page, int pageSize, int dataStart, int rowLength, int rowCount)
    {
        // Example: pageSize 4096, dataStart 24, rowLength 100, rowCount 3 and 8 unused bytes give
        // rowBytes 300, an offset of 332 and one bitmap byte, which fits on the page.
        var rowBytes = checked((long)rowCount * rowLength);
        if (rowCount < 0 || rowLength < 0 || dataStart < 0 || dataStart > pageSize ||
            rowBytes > pageSize - dataStart ||
            page.PageUnusedBytes > (ulong)(pageSize - dataStart - rowBytes))
        {
            throw InvalidGeometry(page);
        }

        var offset = checked(dataStart + (int)rowBytes + (int)page.PageUnusedBytes);
        if (checked((int)((rowCount + 7L) / 8L)) > pageSize - offset)
        {
            throw InvalidGeometry(page);
        }

        return new SasDeletionBitmap(offset, rowCount);
    }

    public bool IsDeleted(ReadOnlySpan<byte> pageBytes, int rowIndex)
    {
        // The unsigned cast rejects negative indexes in the same comparison. Row 10, for example,
        // reads byte Offset + 1 with mask 0x20.
        if ((uint)rowIndex >= (uint)RowCount)
        {
            throw new InvalidDataException("A SAS deletion bitmap row index exceeds its coverage.");
        }

        // The most significant bit of each byte marks the lowest row index.
        return (pageBytes[Offset + (rowIndex >> 3)] & (1 << (7 - (rowIndex & 7)))) != 0;
    }

    private static InvalidDataException InvalidGeometry(InternalSasPage page) =>
        new($"The deletion bitmap on SAS page {page.PageIndex + 1} escapes the page boundary.");
}
