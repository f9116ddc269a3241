/*
 * Extension methods that turn Parquet Int96 timestamps into DateTime values by packing the three
 * 32-bit parts into a byte buffer for ParquetSharp's NanoTime.
 */
using Renbetra.Catalog.Domain;

using ParquetSharp;

namespace Renbetra.Data;

public static class Extensions
{
    public static DateTime ToDateTime(this Int96 int96)
    {
        // Reconstruct the 12-byte buffer that NanoTime's Span constructor expects:
        // bytes 0-3: A, bytes 4-7: B, bytes 8-11: C
        byte[] bytes = new byte[12];
        // BitConverter.GetBytes uses the machine's byte order, so the buffer layout follows the
        // host's endianness.
        Array.Copy(BitConverter.GetBytes(int96.A), 0, bytes, 0, 4);
        Array.Copy(BitConverter.GetBytes(int96.B), 0, bytes, 4, 4);
        Array.Copy(BitConverter.GetBytes(int96.C), 0, bytes, 8, 4);
        NanoTime nanoTime = new(bytes);
        // The method returns NanoTime, which turns into a DateTime through NanoTime's implicit
        // conversion.
        return nanoTime;
    }

    public static DateTime? ToDateTime(this Int96? int96)
    {
        // A missing value gives null instead of a DateTime.
        if (!int96.HasValue) return null;

        byte[] bytes = new byte[12];
        Array.Copy(BitConverter.GetBytes(int96.Value.A), 0, bytes, 0, 4);
        Array.Copy(BitConverter.GetBytes(int96.Value.B), 0, bytes, 4, 4);
        Array.Copy(BitConverter.GetBytes(int96.Value.C), 0, bytes, 8, 4);
        NanoTime nanoTime = new(bytes);
        return nanoTime;
    }
}
