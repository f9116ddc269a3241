/*
 * Fills a BlazorDatasheet sheet from a data frame source on demand, in fixed blocks of rows and
 * columns rather than all at once. EnsureLoadedAsync splits a requested region into block origins
 * and loads them one at a time. For each block, its cells are first blanked through the dispatch
 * callback. The column values are then read and turned into cell values on a thread-pool task
 * under a one-slot semaphore, and the resulting writes go back through dispatch to the sheet and a
 * local cell cache. Bookkeeping sets of block keys decide whether a block is skipped, reported as
 * loading, or reloaded after the cache is cleared for size.
 */
using System.Collections.Concurrent;
using System.Globalization;
using BlazorDatasheet;
using BlazorDatasheet.DataStructures.Geometry;
using BlazorDatasheet.Formula.Core;
using BlazorDatasheet.Core.Data;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Microsoft.FluentUI.AspNetCore.Components;
using DataType = Renbetra.Catalog.Domain.DataType;
using Region = BlazorDatasheet.DataStructures.Geometry.Region;
using Serilog;
using Action = System.Action;

namespace ZentaNex.Blazor.Datasheet
{
    /// <summary>
    /// A simple-to-use data store that loads data from a DataFrame and provides it to the Datasheet component.
    /// </summary>
    public class DataFrameMatrixDataStore : IDisposable
    {
        public IDataFrameViewSource Source { get; }
        public IReadOnlyList<DataFrameColumnHeader> Headers { get; }
        public IDataGetterService DataGetter { get; }
        public bool ShowMissingValuesAsBlank { get; }
        public bool ShowValues { get; }
        public bool ShowLabels { get; }

        /// <summary>
        /// Caller-supplied runner for sheet mutations; MarkRegionLoading and ApplyWrites only reach
        /// the sheet through it, and each call is awaited before the next step.
        /// </summary>
        private readonly Func<Action, Task> _dispatch;
        /// <summary>
        /// Rows per block; row block origins are multiples of this value.
        /// </summary>
        private const int ExtraRows = 100;
        private const int ExtraCols = 25;
        private const int ExtraCellCount = ExtraRows * ExtraCols;
        /// <summary>
        /// Cell budget for one block: with ColumnOverscan 5 it is 100 * (5 + 1) = 600, matching the
        /// overscan + 1 columns a block reads.
        /// </summary>
        private readonly int _blockCellCount;
        /// <summary>
        /// Upper bound on cached cells before a full cache reset: with ColumnOverscan 5 it is
        /// max(2500, 600) * 10 = 25000.
        /// </summary>
        private readonly int _maxCacheCapacity;

        private BlazorDatasheet.Core.Data.Sheet Sheet { get; }
        /// <summary>
        /// Keyed by (absolute row, logical column index); filled only by ApplyWrites.
        /// </summary>
        private Dictionary<(int, int), CellValue> CachedCellValues { get; }
        /// <summary>
        /// Block keys whose load has started and not yet finished, so overlapping requests for the
        /// same block return at once.
        /// </summary>
        private readonly HashSet<(int, int)> _pendingLoads = new();
        /// <summary>
        /// Block keys whose writes have been applied; cleared with the cache, so those blocks load
        /// again when next requested.
        /// </summary>
        private readonly HashSet<(int, int)> _loadedBlocks = new();
        /// <summary>
        /// Cells whose value came from a missing-value column; used by IsMissing.
        /// </summary>
        private readonly HashSet<(int, int)> _missingCells = new();
        /// <summary>
        /// Block keys between the loading mark and the end of the data read, reported through
        /// IsLoading.
        /// </summary>
        private readonly HashSet<(int, int)> _loadingBlocks = new();
        /// <summary>
        /// Lets only one block build its writes at a time.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);

        private MetadataContext MetadataContext => Source.MetadataContext;

        public event System.Action? OnDataLoaded;

        public DataFrameMatrixDataStore(
            IDataFrameViewSource source,
            IReadOnlyList<DataFrameColumnHeader> headers,
            IDataGetterService dataGetter,
            Sheet sheet,
            bool showMissingValuesAsBlank,
            bool showValues,
            bool showLabels,
            Func<Action, Task> dispatch)
        {
            this.Source = source;
            this.Headers = headers;
            this.DataGetter = dataGetter;
            this.Sheet = sheet;
            this.ShowMissingValuesAsBlank = showMissingValuesAsBlank;
            this.ShowValues = showValues;
            this.ShowLabels = showLabels;
            this._dispatch = dispatch;
            _blockCellCount = ExtraRows * (Math.Max(1, source.ColumnOverscan) + 1);
            _maxCacheCapacity = Math.Max(ExtraCellCount, _blockCellCount) * 10;
            // Initial dictionary size is the smaller of the cap and the total cell count; the long
            // product avoids int overflow on large frames, and zero records or headers give
            // capacity 0.
            var cacheCapacity = Convert.ToInt32(Math.Min(_maxCacheCapacity, Math.Max(0L, (long)headers.Count * source.RecordCount)));
            CachedCellValues = new Dictionary<(int, int), CellValue>(cacheCapacity);
        }

        public bool IsMissing(int row, int col) => _missingCells.Contains((row, col));

        /// <summary>
        /// Maps the cell to its block origin the same way LoadDataAsync does: with ColumnOverscan
        /// 5, cell (237, 12) belongs to block (200, 10).
        /// </summary>
        public bool IsLoading(int row, int col)
        {
            var columnBlockWidth = Math.Max(1, Source.ColumnOverscan);
            var blockKey = (row / ExtraRows * ExtraRows, col / columnBlockWidth * columnBlockWidth);
            return _loadingBlocks.Contains(blockKey);
        }

        /// <summary>
        /// Walks every block that intersects the region, row blocks outer and column blocks inner,
        /// and awaits each load in turn, so blocks load sequentially.
        /// </summary>
        public async Task EnsureLoadedAsync(IRegion region)
        {
            // Empty sources return early, which also keeps the clamps below from getting an upper
            // bound under zero.
            if (Source.RecordCount <= 0 || Headers.Count == 0)
                return;

            // Clamps the region to the data bounds so requests past the last row or column only
            // load edge blocks.
            var top = Math.Clamp(region.Top, 0, Convert.ToInt32(Source.RecordCount - 1));
            var bottom = Math.Clamp(region.Bottom, 0, Convert.ToInt32(Source.RecordCount - 1));
            var left = Math.Clamp(region.Left, 0, Headers.Count - 1);
            var right = Math.Clamp(region.Right, 0, Headers.Count - 1);
            var columnBlockWidth = Math.Max(1, Source.ColumnOverscan);

            // Rounds down to block origins: top 237 gives 200, and with ColumnOverscan 5, left 12
            // gives 10.
            var firstRowBlock = top / ExtraRows * ExtraRows;
            var firstColBlock = left / columnBlockWidth * columnBlockWidth;

            for (var row = firstRowBlock; row <= bottom; row += ExtraRows)
            {
                for (var col = firstColBlock; col <= right; col += columnBlockWidth)
                {
                    await LoadDataAsync(row, col);
                }
            }
        }

        /// <summary>
        /// Loads one block: marks it as loading, blanks its cells, builds writes off the calling
        /// context, applies them, and raises OnDataLoaded. The arguments are clamped and snapped to
        /// the block origin, so any cell inside a block addresses the whole block.
        /// </summary>
        private async Task LoadDataAsync(int row, int col)
        {
            var beginColumnIndex = Math.Clamp(col, 0, Headers.Count - 1);
            var beginRowIndexInt = Math.Clamp(row, 0, Convert.ToInt32(Source.RecordCount - 1));
            var columnBlockWidth = Math.Max(1, Source.ColumnOverscan);
            var blockKey = (beginRowIndexInt / ExtraRows * ExtraRows, beginColumnIndex / columnBlockWidth * columnBlockWidth);
            beginRowIndexInt = blockKey.Item1;
            beginColumnIndex = blockKey.Item2;

            // Skips blocks already applied or in flight; since this check runs before any await, a
            // second request for the same block returns without loading it.
            if (_loadedBlocks.Contains(blockKey) || _pendingLoads.Contains(blockKey))
                return;

            _pendingLoads.Add(blockKey);
            Log.Debug("DataFrameMatrixDataStore: Loading data for region starting at row {Row}, col {Col}", beginRowIndexInt, beginColumnIndex);

            try
            {
                // On overflow the cache, missing-cell marks and loaded-block marks are dropped
                // together, so cache entries and loaded flags stay in step.
                if (CachedCellValues.Count + _blockCellCount > _maxCacheCapacity)
                {
                    CachedCellValues.Clear();
                    _missingCells.Clear();
                    _loadedBlocks.Clear();
                }

                
                //fix range -- for now load fixed size blocks to ensure smooth scrolling and reduce cache churn
                var endColumnIndex = Math.Min(beginColumnIndex + Source.ColumnOverscan, Headers.Count - 1);
                // The column end is ColumnOverscan past the start, and the row end is ExtraRows
                // past the start, both inclusive and clamped. For a block at row 200 with
                // ColumnOverscan 5 this reads rows 200..300 and columns 10..15, or fewer at the
                // frame's edges.
                var beginRowIndex = (long)beginRowIndexInt;
                var endRowIndex = Math.Min((long)beginRowIndexInt + ExtraRows, Source.RecordCount - 1);
                var length = endRowIndex + 1L - beginRowIndex;
                _loadingBlocks.Add(blockKey);
                var endRowIndexInt = Convert.ToInt32(endRowIndex);
                // Blanks the block's cells before the read so the sheet shows them as empty while
                // IsLoading reports the block.
                await _dispatch(() => MarkRegionLoading(beginRowIndexInt, endRowIndexInt, beginColumnIndex, endColumnIndex));
                await _loadLock.WaitAsync();
                List<ColumnWrite> writes;
                try
                {
                    // The column reads and conversions run on the thread pool; only the resulting
                    // list comes back to be applied through dispatch.
                    writes = await Task.Run(() => BuildBlockWritesAsync(beginColumnIndex, endColumnIndex, beginRowIndex, length));
                }
                finally
                {
                    _loadLock.Release();
                }

                // The loading flag is cleared before the writes land; the block is marked loaded
                // only after ApplyWrites has finished.
                _loadingBlocks.Remove(blockKey);
                await _dispatch(() => ApplyWrites(writes));
                _loadedBlocks.Add(blockKey);
                // Raised once per block after its writes are applied.
                OnDataLoaded?.Invoke();
            }
            finally
            {
                // Runs on failure too: a block whose load threw is neither pending nor marked
                // loaded, so a later request tries it again.
                _pendingLoads.Remove(blockKey);
                _loadingBlocks.Remove(blockKey);
            }
        }

        /// <summary>
        /// Resolves the block's header columns to column entities and prefetches their data, plus
        /// any missing-value columns, over the row range in one request. It then builds one primary
        /// write per resolved column, followed by one overlay write per missing-value column that
        /// resolves by name, all at the primary column's index.
        /// </summary>
        private async Task<List<ColumnWrite>> BuildBlockWritesAsync(int beginColumnIndex, int endColumnIndex, long beginRowIndex, long length)
        {
            var regionColumnIds = new List<Guid>();
            for (var logicalColumnIndex = beginColumnIndex; logicalColumnIndex <= endColumnIndex; logicalColumnIndex++)
            {
                regionColumnIds.Add(Headers[logicalColumnIndex].Id);
            }

            var regionColumns = await Source.GetColumnEntitiesAsync(regionColumnIds);
            // ToDictionary throws if two entities share an Id; headers whose Id is not returned
            // are skipped in both loops.
            var regionColumnsById = regionColumns.ToDictionary(x => x.Id);

            var regionColumnNames = new List<string>();
            var regionValueLabelSetIds = new List<Guid>();
            // Ordinal set so a missing-value column shared by several columns is prefetched once.
            var regionMissingColumnNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var regionColumnId in regionColumnIds)
            {
                if (!regionColumnsById.TryGetValue(regionColumnId, out var dataColumn))
                    continue;

                regionColumnNames.Add(dataColumn.GetName(MetadataContext));

                var valueLabelSetId = dataColumn.GetValueLabelsIdentifier(MetadataContext);
                if (valueLabelSetId.HasValue)
                {
                    regionValueLabelSetIds.Add(valueLabelSetId.Value);
                }

                var missingValueColumnNames = dataColumn.GetMissingValuesColumnNames(MetadataContext) ?? new List<string>();
                foreach (var missingValueColumnName in missingValueColumnNames)
                {
                    regionMissingColumnNames.Add(missingValueColumnName);
                }
            }
            regionColumnNames.AddRange(regionMissingColumnNames);

            // Data and value-label prefetches come before the per-column reads, which then fetch
            // the same columns one by one.
            await DataGetter.PrefetchAsync(regionColumnNames, beginRowIndex, length);
            await Source.PrefetchValueLabelsAsync(regionValueLabelSetIds);
            var writes = new List<ColumnWrite>();
            for (var logicalColumnIndex = beginColumnIndex; logicalColumnIndex <= endColumnIndex; logicalColumnIndex++)
            {
                if (!regionColumnsById.TryGetValue(Headers[logicalColumnIndex].Id, out var columnInfo))
                    continue;

                IReadOnlyDictionary<string, string>? valueLabels = null;
                var valueLabelSetId = columnInfo.GetValueLabelsIdentifier(MetadataContext);
                if (valueLabelSetId.HasValue)
                {
                    valueLabels = await Source.GetValueLabelsAsync(valueLabelSetId.Value);
                }

                // Primary write for the column: every row in range gets a cell value, nulls
                // included.
                var write = await BuildColumnWriteAsync(logicalColumnIndex, columnInfo, valueLabels, beginRowIndex, length, true, false);
                if (write != null)
                    writes.Add(write);

                var missingValueColumnNames = columnInfo.GetMissingValuesColumnNames(MetadataContext) ?? new List<string>();
                foreach (var missingValueColumnName in missingValueColumnNames)
                {
                    var otherColumn = await Source.GetColumnByNameAsync(missingValueColumnName);
                    if (otherColumn is null)
                        continue;

                    IReadOnlyDictionary<string, string>? otherValueLabels = null;
                    var otherValueLabelSetId = otherColumn.GetValueLabelsIdentifier(MetadataContext);
                    if (otherValueLabelSetId.HasValue)
                    {
                        otherValueLabels = await Source.GetValueLabelsAsync(otherValueLabelSetId.Value);
                    }

                    // Overlay writes follow the primary write in the list, so ApplyWrites puts
                    // their non-null values over the primary cells of the same column.
                    write = await BuildColumnWriteAsync(logicalColumnIndex, otherColumn, otherValueLabels, beginRowIndex, length, false, true);
                    if (write != null)
                        writes.Add(write);
                }
            }


            return writes;
        }

        /// <summary>
        /// Sets every cell in the inclusive region to null with history paused, so the blanking is
        /// not recorded as an undoable edit.
        /// </summary>
        private void MarkRegionLoading(int top, int bottom, int left, int right)
        {
            Sheet.Commands.PauseHistory();
            try
            {
                var region = new Region(top, bottom, left, right);
                Sheet.Cells.SetValues(region, null!);
            }
            finally
            {
                Sheet.Commands.ResumeHistory();
            }
        }

        /// <summary>
        /// Reads one physical column over the row range and converts it to a ColumnWrite at the
        /// given logical index. An unsupported storage type is rethrown and fails the whole block.
        /// Any other read error is logged and returns null, so that column is left out of the
        /// block.
        /// </summary>
        private async Task<ColumnWrite?> BuildColumnWriteAsync(int logicalColumnIndex, EntityResponse dataColumn, IReadOnlyDictionary<string, string>? valueLabels, long beginRowIndex, long length, bool isIndependentColumn, bool isMissingColumn)
        {
            var physicalColumnIndex = dataColumn.GetIndex(MetadataContext);
            var columnName = dataColumn.GetName(MetadataContext);
            var storageType = dataColumn.GetDataType(MetadataContext);
            var nullable = dataColumn.GetNullable(MetadataContext);
            try
            {
                var clrType = GetColumnClrType(storageType, nullable);
                var rawValues = await DataGetter.GetColumnObjectsAsync(physicalColumnIndex, columnName, beginRowIndex, length, clrType, nullable);
                return BuildColumnWrite(logicalColumnIndex, beginRowIndex, rawValues, valueLabels, GetCellValueType(storageType), isIndependentColumn, isMissingColumn);
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, "Unsupported parquet column type {dataType} for column {name} at physical index {physicalColumnIndex}",
                    dataColumn.GetDataType(MetadataContext), dataColumn.GetName(MetadataContext), physicalColumnIndex);
                throw;
            }
            catch (Exception exception)
            {
                // Logs the exclusive end row, begin plus length.
                Log.Error(exception, "Error reading parquet column {name} at physical index {physicalColumnIndex} for rows {beginRowIndex} to {endRowIndex}",
                    dataColumn.GetName(MetadataContext), physicalColumnIndex, beginRowIndex, beginRowIndex + length);
                return null;
            }
        }

        /// <summary>
        /// Maps a storage type to the CLR element type the data getter is asked for; unmapped types
        /// throw NotSupportedException, which BuildColumnWriteAsync rethrows.
        /// </summary>
        private static Type GetColumnClrType(DataType storageType, bool nullable)
        {
            return storageType switch
            {
                DataType.String => typeof(string),
                DataType.Double => typeof(double),
                DataType.Int64 => typeof(long),
                DataType.Int32 => typeof(int),
                DataType.Int16 => typeof(short),
                DataType.Int8 => typeof(sbyte),
                DataType.Float => typeof(float),
                DataType.TimeSpan => typeof(TimeSpan),
                DataType.DateTime => typeof(DateTime),
                DataType.Uuid => typeof(Guid),
                DataType.Decimal => typeof(decimal),
                DataType.DateOnly => typeof(DateOnly),
                DataType.Boolean => typeof(bool),
                DataType.UInt8 => typeof(byte),
                DataType.UInt16 => typeof(ushort),
                DataType.UInt32 => typeof(uint),
                DataType.UInt64 => typeof(ulong),
                DataType.Half => typeof(Half),
                DataType.ByteArray => typeof(byte[]),
                _ => throw new NotSupportedException($"Unsupported parquet column type {storageType}.")
            };
        }

        /// <summary>
        /// Boolean, unsigned integer, Half, TimeSpan and ByteArray columns map to Unknown, so
        /// CreateCellValue turns their values into text, booleans excepted.
        /// </summary>
        private static CellValueType GetCellValueType(DataType storageType)
        {
            return storageType switch
            {
                DataType.String or DataType.Uuid => CellValueType.Text,
                DataType.Double or DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64 or DataType.Decimal or DataType.Float => CellValueType.Number,
                DataType.DateTime or DataType.DateOnly => CellValueType.Date,
                _ => CellValueType.Unknown
            };
        }

        /// <summary>
        /// A write carries either a full PrimaryColumn array indexed from StartRow or a sparse
        /// OverlayCells list with absolute rows, depending on the isIndependentColumn flag.
        /// </summary>
        private sealed record ColumnWrite(int ColumnIndex, int StartRow, CellValue[]? PrimaryColumn, List<(int row, CellValue value, bool isMissing)>? OverlayCells);

        /// <summary>
        /// Converts raw column values into a ColumnWrite. A primary column gets an array with one
        /// cell per row, nulls becoming Empty. An overlay column gets only its non-null rows, each
        /// tagged with isMissingColumn.
        /// </summary>
        private ColumnWrite BuildColumnWrite(int columnIndex, long startRowIndex, object[] values, IReadOnlyDictionary<string, string>? valueLabels, CellValueType cellValueType, bool isIndependentColumn, bool isMissingColumn)
        {
            var startRow = Convert.ToInt32(startRowIndex);
            // Labelled columns shown with labels are written as text, since the displayed value is
            // a string.
            var effectiveCellValueType = valueLabels != null && ShowLabels ? CellValueType.Text : cellValueType;

            var primaryCells = isIndependentColumn ? new CellValue[values.Length] : null;
            var overlayCells = isIndependentColumn ? null : new List<(int, CellValue, bool)>();
            for (var rowOffset = 0L; rowOffset < values.Length; rowOffset++)
            {
                var rawValue = values[rowOffset];
                var hasValue = false;
                var cellValue = CellValue.Empty;
                if (rawValue != null)
                {
                    string? label = null;
                    // Labels are looked up by the value's string form, so 3 and "3" find the same
                    // label; the lookup is skipped when there are no labels.
                    valueLabels?.TryGetValue(rawValue.ToString() ?? string.Empty, out label);
                    var writeValue = rawValue;
                    if (valueLabels != null)
                    {
                        // Display mode with labels present: value 3 with label "Yes" becomes "3
                        // (Yes)" when both flags are set, "Yes" with labels only, and 3 otherwise.
                        // An unlabelled value shows as "3 ()" or "" in the label modes.
                        if (ShowValues && ShowLabels)
                        {
                            writeValue = $"{rawValue} ({label ?? string.Empty})";
                        }
                        else if (ShowLabels)
                        {
                            writeValue = label ?? string.Empty;
                        }
                        else if (ShowValues)
                        {
                            writeValue = rawValue;
                        }

                    }

                    // A non-null missing-value entry with ShowMissingValuesAsBlank set becomes an
                    // Empty cell that still counts as a value, so it blanks the primary cell
                    // beneath it.
                    if (isMissingColumn && ShowMissingValuesAsBlank)
                        writeValue = null;

                    cellValue = CreateCellValue(writeValue, effectiveCellValueType);
                    hasValue = true;
                }
                else if (isIndependentColumn)
                {
                    // Null rows of a primary column still write Empty so stale content in that
                    // cell is replaced.
                    cellValue = CellValue.Empty;
                    hasValue = true;
                }

                if (primaryCells != null)
                {
                    primaryCells[rowOffset] = cellValue;
                }
                else if (hasValue)
                {
                    // Overlay rows hold absolute sheet rows, while primary cells are offsets from
                    // StartRow.
                    var rowIndex = Convert.ToInt32(startRowIndex + rowOffset);
                    overlayCells!.Add((rowIndex, cellValue, isMissingColumn));
                }
            }

            return new ColumnWrite(columnIndex, startRow, primaryCells, overlayCells);
        }

        /// <summary>
        /// Applies all writes in one batched update with history paused, filling the cache
        /// alongside the sheet. Writes are applied in list order, so overlays land after the
        /// primary column they cover.
        /// </summary>
        private void ApplyWrites(List<ColumnWrite> writes)
        {
            Sheet.BatchUpdates();
            Sheet.Commands.PauseHistory();
            try
            {
                foreach (var write in writes)
                {
                    if (write.PrimaryColumn != null)
                    {
                        // Reshapes the column into single-cell rows so one SetValues call fills
                        // the column from StartRow down.
                        var values = new CellValue[write.PrimaryColumn.Length][];
                        for (var rowOffset = 0; rowOffset < write.PrimaryColumn.Length; rowOffset++)
                        {
                            values[rowOffset] = [write.PrimaryColumn[rowOffset]];
                            CachedCellValues[(write.StartRow + rowOffset, write.ColumnIndex)] = write.PrimaryColumn[rowOffset];
                        }

                        if (values.Length > 0)
                        {
                            Sheet.Cells.SetValues(write.StartRow, write.ColumnIndex, values);
                        }
                    }

                    if (write.OverlayCells != null)
                    {
                        foreach (var (rowIndex, cellValue, isMissing) in write.OverlayCells)
                        {
                            CachedCellValues[(rowIndex, write.ColumnIndex)] = cellValue;
                            Sheet.Cells.SetValue(rowIndex, write.ColumnIndex, cellValue);
                            // Missing-cell marks are only added here; they are removed only when
                            // the cache is reset or the store is disposed.
                            if (isMissing)
                                _missingCells.Add((rowIndex, write.ColumnIndex));
                        }
                    }
                }
            }
            finally
            {
                Sheet.Commands.ResumeHistory();
                Sheet.EndBatchUpdates();
            }
        }

        /// <summary>
        /// Builds a CellValue in priority order: null gives Empty, an existing CellValue is kept,
        /// numbers and dates follow the requested type, and booleans become logical values.
        /// Everything else becomes invariant-culture text, so a Number column value that won't
        /// convert is shown as text.
        /// </summary>
        private static CellValue CreateCellValue(object? value, CellValueType cellValueType)
        {
            if (value is null)
                return CellValue.Empty;

            if (value is CellValue existingCellValue)
                return existingCellValue;

            if (cellValueType == CellValueType.Number && TryConvertToDouble(value, out var numericValue))
                return CellValue.Number(numericValue);

            if (cellValueType == CellValueType.Date)
            {
                if (value is DateTime dateTimeValue)
                    return CellValue.Date(dateTimeValue);

                if (value is DateOnly dateOnlyValue)
                    return CellValue.Date(dateOnlyValue.ToDateTime(TimeOnly.MinValue));
            }

            if (value is bool logicalValue)
                return CellValue.Logical(logicalValue);

            return CellValue.Text(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        }

        /// <summary>
        /// Strings are parsed with the invariant culture, allowing signs, decimals, thousands
        /// separators, exponents and surrounding spaces, so " 1,234.5 " gives 1234.5. Boxed
        /// integral, float, double and decimal values convert directly; any other type gives false
        /// with result 0.
        /// </summary>
        private static bool TryConvertToDouble(object? value, out double result)
        {
            if (value is string stringValue)
            {
                return double.TryParse(
                    stringValue,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture,
                    out result);
            }

            if (value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal)
            {
                result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }

            result = 0;
            return false;
        }

        /// <summary>
        /// Drops subscribers and all bookkeeping; a load still in flight completes without raising
        /// OnDataLoaded.
        /// </summary>
        public void Dispose()
        {
            OnDataLoaded = null;
            _pendingLoads.Clear();
            _loadedBlocks.Clear();
            CachedCellValues.Clear();
            _missingCells.Clear();
            _loadingBlocks.Clear();
        }
    }
}
