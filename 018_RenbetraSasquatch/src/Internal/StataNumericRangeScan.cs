/*
 * Scans Arrow record batches before a Stata write to find numeric fields that hold values Stata
 * cannot keep in their natural storage type, and flags them for promotion. ForDiscovery builds a
 * scanner only when the input mode is not Raw, some metadata column resolves to byte, int, long or
 * float storage, and the schema has candidate Int8, Int16, Int32, Float or Double fields. Observe
 * is called per batch and sets Promote flags, which only ever go from false to true. Apply then
 * copies the flags into the write plan's options.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using System.Runtime.CompilerServices;

namespace Renbetra.Sasquatch.Internal;

internal sealed class StataNumericRangeScan
{
    /// <summary>
    /// Threshold built from a fixed bit pattern; BelowFiniteMinimum compares doubles against it.
    /// </summary>
    private static readonly float Minimum = BitConverter.UInt32BitsToSingle(0xFEFFFFFFu);
    private readonly int[] _fields;

    public StataNumericRangeScan(int fieldCount, int[] fields)
    {
        _fields = fields;
        // One flag per schema field, indexed by field position, even though only _fields are
        // scanned.
        Promote = new bool[fieldCount];
    }

    internal bool[] Promote { get; }

    internal static bool BelowFiniteMinimum(double value)
    {
        return value < Minimum && double.IsFinite(value);
    }

    internal StataWritePlan Apply(StataWritePlan plan)
    {
        // Returns the same plan when nothing needs promotion, so the common case allocates
        // nothing.
        return !Promote.Contains(true) ? plan :
            new StataWritePlan(plan.Metadata, plan.Schema, plan.Options.WithNumericPromotions(Promote), plan.Budget);
    }

    internal static StataNumericRangeScan? ForDiscovery(DataFrameDescription metadata, Schema schema,
        StataWriterOptions options)
    {
        if (StataWritePlan.InputMode(schema, options) == StataInputMode.Raw ||
            !metadata.Columns.Any(static column => (column.Stata?.ResolvedAlias?.StorageType ?? column.Stata?.StorageType) is
                StataStorageType.Byte or StataStorageType.Int or StataStorageType.Long or StataStorageType.Float))
        {
            return null;
        }
        int[] fields = Enumerable.Range(0, schema.FieldsList.Count).Where(index => schema.GetFieldByIndex(index).DataType.TypeId is
            ArrowTypeId.Int8 or ArrowTypeId.Int16 or ArrowTypeId.Int32 or ArrowTypeId.Float or ArrowTypeId.Double).ToArray();
        return fields.Length == 0 ? null : new StataNumericRangeScan(schema.FieldsList.Count, fields);
    }

    internal void Observe(RecordBatch batch, CancellationToken token)
    {
        foreach (int field in _fields)
        {
            // A field that is already flagged stays flagged and is not rescanned. This is also why
            // plain assignment below cannot reset a true flag.
            if (Promote[field])
            {
                continue;
            }
            IArrowArray array = batch.Column(field);
            switch (array)
            {
                case Int8Array values:
                    // Only a valid element equal to the type's MinValue triggers promotion; the
                    // value slice is cut to the batch length.
                    Promote[field] = ContainsMinimum(values, values.Values[..batch.Length], sbyte.MinValue, token);
                    break;
                case Int16Array values:
                    Promote[field] = ContainsMinimum(values, values.Values[..batch.Length], short.MinValue, token);
                    break;
                case Int32Array values:
                    Promote[field] = ContainsMinimum(values, values.Values[..batch.Length], int.MinValue, token);
                    break;
                default:
                    FloatArray? singles = array as FloatArray;
                    DoubleArray? doubles = array as DoubleArray;
                    for (int row = 0; row < batch.Length; row++)
                    {
                        // Cancellation is checked every 1024 rows, when the low ten bits of row
                        // are zero.
                        if ((row & 0x3ff) == 0)
                        {
                            token.ThrowIfCancellationRequested();
                        }
                        // Null slots are skipped. Infinities and NaN never trigger promotion, only
                        // finite values below Minimum.
                        if (array.IsValid(row) && BelowFiniteMinimum(singles?.Values[row] ?? doubles!.Values[row]))
                        {
                            Promote[field] = true;
                            break;
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Searches fixed chunks of 1024 elements with a vectorised IndexOf and checks cancellation
    /// once per chunk. A hit on a null slot resumes just past it. For example, a null MinValue at
    /// index 5 restarts the search at index 6 rather than at the end of the chunk.
    /// </summary>
    private static bool ContainsMinimum<T>(IArrowArray array, ReadOnlySpan<T> values, T minimum, CancellationToken token)
        where T : unmanaged, IEquatable<T>
    {
        for (int start = 0; start < values.Length;)
        {
            token.ThrowIfCancellationRequested();
            int length = Math.Min(1024, values.Length - start);
            int offset = values.Slice(start, length).IndexOf(minimum);
            if (offset < 0)
            {
                start += length;
            }
            else if (array.IsValid(start + offset))
            {
                return true;
            }
            else
            {
                start += offset + 1;
            }
        }
        return false;
    }
}
