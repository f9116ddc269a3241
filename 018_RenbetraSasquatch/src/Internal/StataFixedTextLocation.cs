/*
 * Identifies a fixed-width text cell by offset, row, column and name.
 */
namespace Renbetra.Sasquatch.Internal;


internal readonly record struct StataFixedTextLocation(long Offset, long Row, int Column, string Name);
