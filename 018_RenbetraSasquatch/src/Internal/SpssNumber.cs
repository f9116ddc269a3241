/*
 * Pairs a double value with IsSystemMissing and ReservedOperand flags, both defaulting false.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Renbetra.Sasquatch.Internal;

[StructLayout(LayoutKind.Auto)]
internal readonly record struct SpssNumber(double Value, bool IsSystemMissing = false, bool ReservedOperand = false);
