/*
 * Progress report pairing a phase with completed and total counts.
 */
namespace Renbetra.Sasquatch;

public readonly record struct LotusProgress(LotusProgressPhase Phase, long Completed, long Total);
