/*
 * Keys strL entries by variable and observation, storing offset and length.
 */
namespace Renbetra.Sasquatch.Internal;


internal readonly record struct StataStrLKey(uint Variable, ulong Observation);

internal readonly record struct StataStrL(long Offset, int Length, bool Binary, bool Referenced = false);
