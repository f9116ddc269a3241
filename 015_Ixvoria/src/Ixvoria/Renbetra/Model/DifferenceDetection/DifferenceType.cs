/*
 * Classifies a comparison result with fixed values; Updated shares Changed's value 1.
 */
namespace Ixvoria.Renbetra.Model.DifferenceDetection
{
#pragma warning disable CA1008
    public enum DifferenceType
    {
        Same = 0,
        Changed = 1,
        Added = 2,
        Removed = 3,
        Updated = Changed
    }
#pragma warning restore CA1008
}
