/*
 * Wraps a double with its value kind, Number by default, and a Rounded flag defaulting to false.
 */
namespace Renbetra.Sasquatch.Internal;

internal readonly record struct LotusNumber(
    double Value,
    LotusValueKind Kind = LotusValueKind.Number,
    bool Rounded = false);
