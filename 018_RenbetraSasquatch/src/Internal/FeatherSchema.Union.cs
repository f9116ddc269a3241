using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed partial class FeatherSchema
{
    /// <summary>
    /// Reads an IPC Union table: field 0 is the mode (0 sparse, 1 dense) and field 1 the optional
    /// type ids, one per child; without ids the children are numbered from 0.
    /// </summary>
    static IArrowType Union(FeatherFlatBuffer fb, int type, Field[] fields)
    {
        UnionMode mode = fb.Short(type, 0, 0) switch
        {
            0 => UnionMode.Sparse,
            1 => UnionMode.Dense,
            _ => throw new InvalidDataException("Invalid union mode."),
        };
        FeatherFlatBuffer.Vector ids = fb.Items(type, 1, sizeof(int));
        int[] typeIds = ids.Start == 0
            ? [.. Enumerable.Range(0, fields.Length)]
            : [.. Enumerable.Range(0, ids.Count).Select(index => fb.Int32(ids.At(index)))];
        if (typeIds.Length != fields.Length || typeIds.Any(id => id is < 0 or > 127) || typeIds.Distinct().Count() != typeIds.Length)
            throw new InvalidDataException("Union type ids must be distinct values from 0 to 127, one per child.");
        return new UnionType(fields, typeIds, mode);
    }
}
