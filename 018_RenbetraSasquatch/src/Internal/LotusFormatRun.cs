/*
 * Pairs a format byte with the column at which that run ends.
 */
namespace Renbetra.Sasquatch.Internal;

internal readonly record struct LotusFormatRun(int EndColumn, byte Format);
