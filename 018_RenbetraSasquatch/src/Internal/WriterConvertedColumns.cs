/*
 * Derives column descriptions and primary-to-companion pairs from a missing-value plan, returning
 * a plan's stored description when one exists and synthesizing one otherwise.
 */
using Apache.Arrow;

namespace Renbetra.Sasquatch.Internal;

internal static class WriterConvertedColumns
{
    internal static Dictionary<int, WriterMissingColumnPlan>? Index(WriterMissingPlan? plan) =>
        plan?.Columns.ToDictionary(static column => column.PrimaryIndex);

    internal static DataFrameColumnDescription Column(
        DataFrameDescription metadata,
        Field field,
        int fieldIndex,
        Dictionary<int, WriterMissingColumnPlan> conversions)
    {
        if (conversions.TryGetValue(fieldIndex, out WriterMissingColumnPlan? plan))
        {
            return plan.Binding.Metadata
                ?? throw new ArgumentException($"Primary field '{field.Name}' requires matching metadata.");
        }

        // A field without a plan gets a source index past all existing ones: existing 0 to 4 and
        // fieldIndex 2 give 4 + 1 + 2 = 7; with no columns the result is fieldIndex.
        int nextSourceIndex = -1;
        foreach (DataFrameColumnDescription column in metadata.Columns)
            nextSourceIndex = Math.Max(nextSourceIndex, column.SourceIndex);

        return DataFrameColumnDescription.Create(
            checked(nextSourceIndex + 1 + fieldIndex),
            field.Name,
            field.DataType);
    }

    internal static Dictionary<int, int> Companions(WriterMissingPlan plan)
    {
        var companions = new Dictionary<int, int>();
        foreach (WriterMissingColumnPlan column in plan.Columns)
        {
            // A repeated primary index makes Add throw.
            if (!column.KeepSeparate && column.CompanionIndex >= 0)
                companions.Add(column.PrimaryIndex, column.CompanionIndex);
        }

        return companions;
    }
}
