using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;

namespace ZentaNex.Blazor.Datasheet;

/// <summary>
///     The data a datasheet view presents: what the columns are called, what their value labels are,
///     and the metadata behind the columns. <see cref="ColumnOverscan"/> is how many columns beyond the
///     visible ones are loaded.
/// </summary>
public interface IDataFrameViewSource
{
    /// <summary>
    /// The total number of records in the frame.
    /// </summary>
    long RecordCount { get; }

    MetadataContext MetadataContext { get; }

    /// <summary>
    /// The extra columns loaded beyond the visible ones, so horizontal scrolling has data ready.
    /// </summary>
    int ColumnOverscan { get; }

    Task<IReadOnlyList<DataFrameColumnHeader>> GetColumnHeadersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     The entities behind <paramref name="columnIds"/>.
    /// </summary>
    Task<IReadOnlyList<EntityResponse>> GetColumnEntitiesAsync(
        IReadOnlyList<Guid> columnIds, CancellationToken cancellationToken = default);

    Task<EntityResponse> GetColumnByNameAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Maps each value of a value label set to its label.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetValueLabelsAsync(Guid valueLabelSetId, CancellationToken cancellationToken = default);

    /// <summary>
    ///     Loads value label sets the view will need shortly.
    /// </summary>
    Task PrefetchValueLabelsAsync(IReadOnlyList<Guid> valueLabelSetIds, CancellationToken cancellationToken = default);
}
