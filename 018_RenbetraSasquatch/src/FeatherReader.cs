/*
 * Opens a SAS dataset from a path or stream, builds a block index through FeatherIndex, then hands
 * out Arrow record batch streams over a chosen set of columns, one stream at a time. Projection
 * resolves names or indices against the indexed schema and rejects unknown, ambiguous,
 * out-of-range or repeated fields before any stream is created. A lock ties the single active
 * stream to the disposed flag. Dispose releases the data source at once when no stream is active;
 * otherwise Release does it once that stream ends. Metadata and schema queries need no stream.
 */
namespace Renbetra.Sasquatch;

using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

/// <summary>Performs bounded, random-access Arrow IPC File reads over a SAS dataset.</summary>
public sealed class FeatherReader : IDisposable, IAsyncDisposable
{
    private readonly ISasDataSource _source;
    private readonly FeatherIndex _index;
    private readonly FeatherReaderOptions _options;
    /// <summary>
    /// Built on the first name-based selection, this maps each field name to its index, with -1
    /// standing for a name that occurs more than once.
    /// </summary>
    private readonly Lazy<Dictionary<string, int>> _names;
    private readonly Lazy<int[]> _allColumns;
    /// <summary>
    /// Guards _stream and _disposed together so that creating a stream and disposing the reader
    /// cannot interleave.
    /// </summary>
    private readonly object _gate = new();
    private FeatherStream? _stream;
    private bool _disposed;

    private FeatherReader(
        ISasDataSource source,
        FeatherIndex index,
        FeatherReaderOptions options)
    {
        _source = source;
        _index = index;
        _options = options;
        _names = new Lazy<Dictionary<string, int>>(() => IndexNames(index.Layout.Schema));
        _allColumns = new Lazy<int[]>(() => Enumerable.Range(0, index.Layout.Fields.Length).ToArray());
    }

    public static ValueTask<FeatherReader> OpenAsync(
        string path,
        FeatherReaderOptions? options = null,
        IProgress<FeatherProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        OpenAsync(
            new SasFileDataSource(path),
            options ?? new FeatherReaderOptions(),
            progress,
            cancellationToken);

    public static ValueTask<FeatherReader> OpenAsync(
        Stream stream,
        FeatherReaderOptions? options = null,
        IProgress<FeatherProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        OpenAsync(
            new SasStreamDataSource(stream),
            options ?? new FeatherReaderOptions(),
            progress,
            cancellationToken);

    private static async ValueTask<FeatherReader> OpenAsync(
        ISasDataSource source,
        FeatherReaderOptions options,
        IProgress<FeatherProgress>? progress,
        CancellationToken token)
    {
        // If indexing fails, no reader will own the source, so it is disposed here before the
        // exception propagates. An overflow is rethrown as InvalidDataException.
        try
        {
            token.ThrowIfCancellationRequested();
            var index = await FeatherIndex.OpenAsync(
                source,
                options,
                new FeatherProgressReporter(progress, FeatherProgressPhase.IndexingBlocks),
                token).ConfigureAwait(false);
            return new FeatherReader(source, index, options);
        }
        catch (OverflowException overflow)
        {
            source.Dispose();
            throw new InvalidDataException("Overflow in Feather file geometry.", overflow);
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    public DataFrameDescription GetMetadata()
    {
        // No lock is taken here, so the flag is read with Volatile to see a Dispose made on
        // another thread.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed), this);
        return _index.Description;
    }

    public Schema GetArrowSchema(FeatherReadOptions? readOptions = null) =>
        Project(readOptions ?? new FeatherReadOptions()).Schema;

    public IArrowArrayStream GetRecordBatchStream(
        FeatherReadOptions? readOptions = null,
        IProgress<FeatherProgress>? progress = null)
    {
        readOptions ??= new FeatherReadOptions();
        // Options are validated before the lock, so bad input throws without touching reader
        // state.
        var selection = Project(readOptions);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second call throws until the first stream hands control back through Release.
            if (_stream is not null)
                throw new InvalidOperationException(
                    "The Feather reader already has an active batch stream.");
            _stream = new FeatherStream(
                _source,
                _index,
                _options.MaximumWorkingBytes,
                selection.Schema,
                selection.Columns,
                readOptions,
                progress,
                Release);
            return _stream;
        }
    }

    private (Schema Schema, int[] Columns) Project(FeatherReadOptions options)
    {
        var schema = GetMetadata().Feather.Schema;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            options.BatchSize,
            "options.BatchSize");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            options.TargetBatchBytes,
            "options.TargetBatchBytes");
        ArgumentNullException.ThrowIfNull(options.Selection, "options.Selection");

        // With neither names nor indices set, the full schema and the cached array 0..n-1 are
        // returned without further checks.
        int[] indices;
        if (options.Selection.Names is { } names)
        {
            var byName = _names.Value;
            indices = new int[names.Count];
            for (var i = 0; i < names.Count; i++)
            {
                // For fields "a","b","a" the map holds a→-1 and b→1, so selecting "a" by name
                // throws, while indices 0 or 2 still work.
                if (!byName.TryGetValue(names[i], out indices[i]) || indices[i] < 0)
                    throw new ArgumentException(
                        $"Unknown or ambiguous Feather field '{names[i]}'. Use a field index for duplicate names.");
            }
        }
        else if (options.Selection.Indices is { } selected)
        {
            indices = selected.ToArray();
        }
        else return (schema, _allColumns.Value);

        var seen = new HashSet<int>();
        var fields = new Field[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var index = indices[i];
            // The unsigned cast turns a negative index into a huge value, so a single comparison
            // covers both bounds. The HashSet also rejects repeats, including names that resolve
            // to the same index.
            if ((uint)index >= schema.FieldsList.Count || !seen.Add(index))
                throw new ArgumentException("Invalid or repeated Feather projection index.");
            fields[i] = schema.FieldsList[index];
        }
        // The result keeps the caller's selection order and the source schema's metadata.
        return (new Schema(fields, schema.Metadata), indices);
    }

    private static Dictionary<string, int> IndexNames(Schema schema)
    {
        var dictionary = new Dictionary<string, int>(
            schema.FieldsList.Count,
            StringComparer.Ordinal);
        for (var i = 0; i < schema.FieldsList.Count; i++)
        {
            var name = schema.FieldsList[i].Name;
            // The second occurrence fails TryAdd and overwrites the entry with -1; later repeats
            // fail again and keep it at -1.
            if (!dictionary.TryAdd(name, i)) dictionary[name] = -1;
        }
        return dictionary;
    }

    private void Release()
    {
        lock (_gate)
        {
            _stream = null;
            // When Dispose ran while a stream was active, disposal of the source was deferred to
            // this point.
            if (_disposed) _source.Dispose();
        }
    }

    public void Dispose()
    {
        FeatherStream? stream;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            stream = _stream;
            if (stream is null) _source.Dispose();
        }
        // The stream is disposed outside the lock, and the source is left for Release to dispose.
        stream?.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
