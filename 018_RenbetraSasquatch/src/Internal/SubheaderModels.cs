/*
 * Small value records for subheader data: a text reference and a column attribute.
 */
namespace Renbetra.Sasquatch.Internal;

internal readonly record struct SasTextReference(ushort TextIndex, ushort Offset, ushort Length)
{
    public bool IsEmpty => Length == 0;
}

internal readonly record struct SasColumnAttribute(ulong RowOffset, uint Width, byte StorageType);
