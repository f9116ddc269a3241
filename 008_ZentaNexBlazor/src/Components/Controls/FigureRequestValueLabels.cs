using ZentaNex.Blazor.Services;
using Renbetra.Figures;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Fills the value labels (<see cref="FigureRequestColumn.ValueLabels"/>) of the dimension columns
/// in a figure request, and of the row and column dimensions of its table. Columns without labels,
/// or whose labels can't be read, are left unlabeled.
/// </summary>
internal static class FigureRequestValueLabels
{
    public static async Task ApplyAsync(ValueLabelCache cache,
        Guid organizationId,
        FigureDataSource dataSource,
        FigureComputeRequest request,
        CancellationToken cancellationToken = default)
    {
        // Without a frame there is nothing to look labels up in, so the request is left untouched.
        if (dataSource.FrameId is not { } frameId)
            return;

        foreach (var channel in request.Channels)
        {
            if (channel.Kind != VariableKind.Cat) continue;
            // The "feature" dimension channel is skipped on purpose; its columns keep whatever
            // ValueLabels they already had.
            if (channel.Id == "feature") continue;
            foreach (var column in channel.Columns)
                await ApplyToColumnAsync(cache, organizationId, dataSource.RecordId, frameId,
                    column, cancellationToken);
        }

        if (request.Table is { } table)
        {
            // Table dimensions are labeled separately, so a column that also appears in a channel
            // is looked up twice.
            foreach (var column in table.RowDims.Concat(table.ColDims))
                await ApplyToColumnAsync(cache, organizationId, dataSource.RecordId, frameId,
                    column, cancellationToken);
        }
    }

    private static async Task ApplyToColumnAsync(
        ValueLabelCache cache,
        Guid organizationId,
        Guid recordId,
        Guid frameId,
        FigureRequestColumn column,
        CancellationToken cancellationToken)
    {
        try
        {
            var labels = await cache.GetColumnLabelsAsync(organizationId, recordId, frameId,
                column.Name, cancellationToken);
            // A fresh dictionary is copied in, so later edits to the column never reach the cached
            // labels; an empty result is stored as null, not as an empty map.
            column.ValueLabels = labels is not null && labels.Count > 0
                ? new Dictionary<string, string>(labels)
                : null;
        }
        catch
        {
            // Labels are optional; a column whose labels can't be read goes unlabeled.
            column.ValueLabels = null;
        }
    }
}
