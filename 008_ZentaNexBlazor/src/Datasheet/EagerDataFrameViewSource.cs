/*
 * Serves column headers, column entities, name lookups and value-label lookups from a data-frame
 * context already held in memory, and every method answers with an already completed task. The
 * header list and the id index are built on first use and kept in fields, so later calls reuse
 * them and never re-read the context's columns. Dictionaries passed to the constructor are
 * optional: the name dictionary is tried before the context, and the value-label dictionary is the
 * only source of value labels. Prefetching does nothing, since there is nothing left to load.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Blazor.Datasheet;

/// <summary>
/// Wraps an eagerly materialised <see cref="DataFrameContext"/> behind the
/// <see cref="IDataFrameViewSource"/> seam.
/// </summary>
public sealed class EagerDataFrameViewSource : IDataFrameViewSource
{
    private readonly DataFrameContext _context;
    /// <summary>
    /// Value-label sets keyed by set id; when null, GetValueLabelsAsync returns null for every id.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, EntityResponse>? _valueLabelsById;
    /// <summary>
    /// Columns keyed by name, tried before the context's own name lookup; when null, only the
    /// context is asked.
    /// </summary>
    private readonly IReadOnlyDictionary<string, EntityResponse>? _columnsByName;

    /// <summary>
    /// Filled on the first header request and never reset, so the same list instance is returned
    /// from then on.
    /// </summary>
    private IReadOnlyList<DataFrameColumnHeader>? _headers;
    private Dictionary<Guid, EntityResponse>? _columnsById;

    public EagerDataFrameViewSource(
        DataFrameContext context,
        IReadOnlyDictionary<Guid, EntityResponse>? valueLabelsById,
        IReadOnlyDictionary<string, EntityResponse>? columnsByName)
    {
        _context = context;
        _valueLabelsById = valueLabelsById;
        _columnsByName = columnsByName;
    }

    public long RecordCount => _context.RecordCount;

    public MetadataContext MetadataContext => _context.MetadataContext;

    public int ColumnOverscan => 25;

    public Task<IReadOnlyList<DataFrameColumnHeader>> GetColumnHeadersAsync(
        CancellationToken cancellationToken = default)
    {
        // Headers are built once on first call and reused; after an edit the record view makes a
        // new source. Columns flagged as missing-value columns are left out, and a column with no
        // label gets an empty label.
        _headers ??= _context.Columns
            .Where(column => !column.GetIsFlaggedMissingValues(_context.MetadataContext))
            .Select(column => new DataFrameColumnHeader(
                column.Id,
                column.GetName(_context.MetadataContext),
                column.GetFirstLabel(_context.MetadataContext, "")))
            .ToList();

        return Task.FromResult(_headers);
    }

    public Task<IReadOnlyList<EntityResponse>> GetColumnEntitiesAsync(
        IReadOnlyList<Guid> columnIds,
        CancellationToken cancellationToken = default)
    {
        // Grouping by id keeps only the first column for an id listed twice, so ToDictionary
        // cannot throw on duplicate keys.
        _columnsById ??= _context.Columns
            .GroupBy(column => column.Id)
            .ToDictionary(group => group.Key, group => group.First());

        var columns = new List<EntityResponse>();
        // The result follows the order of the requested ids, repeats an id requested twice and
        // silently drops unknown ids, so three ids with one unknown give two entities.
        foreach (var columnId in columnIds)
        {
            if (_columnsById.TryGetValue(columnId, out var column))
            {
                columns.Add(column);
            }
        }

        return Task.FromResult<IReadOnlyList<EntityResponse>>(columns);
    }

    public Task<EntityResponse?> GetColumnByNameAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // A name found in the supplied dictionary wins; if it is absent or no dictionary was
        // given, the context's lookup decides, and that may also give null.
        var column = _columnsByName?.GetValueOrDefault(name)
            ?? _context.GetColumnByName(name);
        return Task.FromResult(column);
    }

    public Task<IReadOnlyDictionary<string, string>?> GetValueLabelsAsync(
        Guid valueLabelSetId,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyDictionary<string, string>? lookup = null;
        if (_valueLabelsById is not null && _valueLabelsById.TryGetValue(valueLabelSetId, out var valueLabelSet))
        {
            // Only the frame's first language is used; with no languages, a null language is
            // passed to the lookup.
            var language = _context.Frame.GetLanguages(_context.MetadataContext)?.FirstOrDefault();
            lookup = valueLabelSet.GetValueLabelLookup(_context.MetadataContext, language);
        }

        // Null when no value-label dictionary was given or the set id is not in it.
        return Task.FromResult(lookup);
    }

    public Task PrefetchValueLabelsAsync(
        IReadOnlyList<Guid> valueLabelSetIds,
        CancellationToken cancellationToken = default)
    {
        // Eager value labels are already materialised; nothing to fetch.
        return Task.CompletedTask;
    }
}
