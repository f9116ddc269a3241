/*
 * Serves slices of Parquet columns from the file that DataFileService reports as loaded. A single
 * ParquetFileReader is opened lazily on the first read and reused until the file name changes, the
 * document is closed or saved, or the service is disposed. All use of that reader goes through a
 * one-slot semaphore. A save sets a pause that makes reads wait until the save completes. Each
 * read captures the document generation up front and cancels if it changes, so rows from a
 * different document are not handed back.
 */
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor.Services;
using ParquetSharp;
using Renbetra.Sasquatch;

namespace ZentaNex.DesktopBlazor.Services
{
    public class ParquetDataGetterService : IDataGetterService, IDisposable
    {
        readonly DataFileService DataFileService;
        // Clean up the reader when the service is disposed
        ParquetSharp.ParquetFileReader? reader;
        /// <summary>
        /// Path the open reader was created from. It is compared with ParquetFileName to detect
        /// that the loaded file changed while a reader stayed open.
        /// </summary>
        string? readerFileName;
        /// <summary>
        /// Set under the gate by Dispose and checked under the gate, so a read that was waiting
        /// cannot reopen a reader afterwards.
        /// </summary>
        bool disposed;
        /// <summary>
        /// Non-null between FileSaving and FileSaved. Reads await its task before taking the gate,
        /// and a read that finds it set after taking the gate loops back to wait.
        /// </summary>
        TaskCompletionSource? savePause;
        /// <summary>
        /// Serializes reader creation, reading and CleanUp. The event handlers take it
        /// synchronously, so they block until an in-flight column read finishes.
        /// </summary>
        readonly SemaphoreSlim gate = new(1, 1);

        public ParquetDataGetterService(DataFileService dataFileService)
        {
            DataFileService = dataFileService;
            DataFileService.FileClosed += OnFileClosed;
            DataFileService.FileSaving += OnFileSaving;
            DataFileService.FileSaved += OnFileSaved;
        }

        void OnFileClosed(object? sender, EventArgs e)
        {
            gate.Wait();
            try { CleanUp(); }
            finally { gate.Release(); }
        }

        void OnFileSaving(object? sender, EventArgs e)
        {
            // Created before taking the gate, so reads that arrive while this handler blocks on
            // the gate already see the pause. RunContinuationsAsynchronously keeps awaiting reads
            // from resuming inline on the thread that raises FileSaved.
            savePause = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Waits for any running read to finish, then closes the reader before the save goes
            // on.
            gate.Wait();
            try { CleanUp(); }
            finally { gate.Release(); }
        }

        void OnFileSaved(object? sender, EventArgs e)
        {
            // The field is cleared before the task is completed, so a resumed read finds savePause
            // null and goes on to reopen the reader.
            var paused = savePause;
            savePause = null;
            paused?.TrySetResult();
        }

        public async Task<T[]> GetColumnAsync<T>(int column, string columnName, long start, long length)
        {
            // Capture the document generation before awaiting the gate so a
            // column read that resumes after a concurrent close/import cannot
            // open the NEW document's Parquet file and hand back its rows.
            var generation = DataFileService.DocumentGeneration;
            // Checked before the loop so a call with no file fails at once instead of through the
            // cancellation path.
            if (DataFileService.ParquetFileName is null) throw new InvalidOperationException("No Parquet file is loaded.");
            while (true)
            {
                // Awaited outside the gate, so a read waiting on a save does not hold the gate.
                var paused = savePause?.Task;
                if (paused is not null) await paused.ConfigureAwait(false);
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A read that waited on the gate during Dispose stops here instead of opening
                    // a new reader.
                    ObjectDisposedException.ThrowIf(disposed, this);
                    if (generation != DataFileService.DocumentGeneration ||
                        DataFileService.ParquetFileName is null)
                        throw new OperationCanceledException("The document changed before the column read completed.");
                    // A save began after the earlier check. continue releases the gate through
                    // finally and loops back to await the new pause.
                    if (savePause is not null) continue;
                    // The loaded file name can change without a close event, so a reader for the
                    // old path is closed and reopened below.
                    if (reader is not null && readerFileName != DataFileService.ParquetFileName)
                        CleanUp();
                    if (reader is null)
                    {
                        var sourceFileName = DataFileService.ParquetFileName;
                        // If inspection throws, reader stays null and the next call tries again.
                        await ParquetInspector.InspectAsync(sourceFileName).ConfigureAwait(false);
                        // Inspection awaited, so the generation is checked again before the reader
                        // is created.
                        if (generation != DataFileService.DocumentGeneration)
                            throw new OperationCanceledException("The document changed during Parquet inspection.");
                        var defaultReader = ReaderProperties.GetDefaultReaderProperties();
                        var properties = defaultReader;
                        try
                        {
                            var limits = new ParquetMetadataOptions();
                            // Both Thrift limits use the same footer byte bound from
                            // ParquetMetadataOptions.
                            properties.SetThriftStringSizeLimit(limits.MaximumFooterBytes);
                            properties.SetThriftContainerSizeLimit(limits.MaximumFooterBytes);
                            // DateAsDateOnly makes date columns read as DateOnly, which matches
                            // the DateOnly branch in GetColumnObjectsAsync.
                            reader = new ParquetFileReader(sourceFileName, properties) { LogicalTypeFactory = new LogicalTypeFactory { DateAsDateOnly = true } };
                            readerFileName = sourceFileName;
                        }
                        finally { (properties ?? defaultReader)?.Dispose(); }
                    }
                    var values = ReadColumnRange<T>(reader!, column, start, length);
                    // Checked once more in case the generation moved while rows were being read.
                    if (generation != DataFileService.DocumentGeneration)
                        throw new OperationCanceledException("The document changed during the column read.");
                    return values;
                }
                finally { gate.Release(); }
            }
        }

        static T[] ReadColumnRange<T>(ParquetFileReader source, int column, long start, long length)
        {
            var metadata = source.FileMetaData;
            // Casting to uint turns a negative column into a large value, so one comparison
            // rejects indexes that are negative and indexes that are too large.
            if ((uint)column >= metadata.NumColumns) throw new ArgumentOutOfRangeException(nameof(column));
            // start may equal NumRows. That is valid only with length 0, and it yields an empty
            // array.
            if (start is < 0 || start > metadata.NumRows) throw new ArgumentOutOfRangeException(nameof(start));
            // length must fit an int because it sizes the result array, and start + length must
            // not pass the last row.
            if (length is < 0 or > int.MaxValue || length > metadata.NumRows - start)
                throw new ArgumentOutOfRangeException(nameof(length));
            // rowStart is the absolute index of the current row group's first row, and written
            // counts the values already copied.
            var values = new T[(int)length]; long rowStart = 0; int written = 0;
            // Example with groups of 100 rows, start 150 and length 80. Group 0 ends at 100 and is
            // passed over. Group 1 skips 50 rows and copies min(80, 100 - 50) = 50. Group 2 skips
            // 0 and copies min(30, 100) = 30. written then reaches 80 and the loop stops.
            for (int group = 0; group < metadata.NumRowGroups && written < values.Length; group++)
            {
                using var reader = source.RowGroup(group); var groupMetadata = reader.MetaData;
                // checked turns an overflowing row total into an OverflowException.
                long rowEnd = checked(rowStart + groupMetadata.NumRows);
                if (start < rowEnd)
                {
                    using var column2 = reader.Column(column);
                    using var logical = column2.LogicalReader<T>();
                    // Only the first overlapping group skips rows, because later groups begin
                    // after start and get a skip of 0.
                    long skip = Math.Max(0, start - rowStart);
                    if (skip > 0 && logical.Skip(skip) != skip) throw new InvalidDataException("Truncated Parquet column.");
                    // Bounded by the space left in the result and by the rows left in this group
                    // after the skip.
                    int count = (int)Math.Min(values.Length - written, groupMetadata.NumRows - skip);
                    int read = logical.ReadBatch(values.AsSpan(written, count));
                    if (read != count) throw new InvalidDataException("Truncated Parquet column.");
                    written += read;
                }
                rowStart = rowEnd;
            }
            // Catches row groups whose counts add up to fewer rows than the file-level NumRows.
            if (written != values.Length) throw new InvalidDataException("Parquet row groups do not cover the requested range.");
            return values;
        }

        /// <summary>
        /// Picks the generic read from a runtime Type. Value types use the Nullable form when
        /// nullable is true. string and byte[] are reference types and have a single form. Any
        /// other type throws NotSupportedException.
        /// </summary>
        public async Task<object[]> GetColumnObjectsAsync(int column, string columnName, long start, long length, System.Type valueType, bool nullable)
        {
            if (valueType == typeof(string)) return await GetTypedColumnObjectsAsync<string>(column, columnName, start, length);
            if (valueType == typeof(double)) return nullable ? await GetTypedColumnObjectsAsync<double?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<double>(column, columnName, start, length);
            if (valueType == typeof(long)) return nullable ? await GetTypedColumnObjectsAsync<long?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<long>(column, columnName, start, length);
            if (valueType == typeof(int)) return nullable ? await GetTypedColumnObjectsAsync<int?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<int>(column, columnName, start, length);
            if (valueType == typeof(short)) return nullable ? await GetTypedColumnObjectsAsync<short?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<short>(column, columnName, start, length);
            if (valueType == typeof(sbyte)) return nullable ? await GetTypedColumnObjectsAsync<sbyte?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<sbyte>(column, columnName, start, length);
            if (valueType == typeof(float)) return nullable ? await GetTypedColumnObjectsAsync<float?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<float>(column, columnName, start, length);
            if (valueType == typeof(TimeSpan)) return nullable ? await GetTypedColumnObjectsAsync<TimeSpan?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<TimeSpan>(column, columnName, start, length);
            if (valueType == typeof(DateTime)) return nullable ? await GetTypedColumnObjectsAsync<DateTime?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<DateTime>(column, columnName, start, length);
            if (valueType == typeof(Guid)) return nullable ? await GetTypedColumnObjectsAsync<Guid?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<Guid>(column, columnName, start, length);
            if (valueType == typeof(decimal)) return nullable ? await GetTypedColumnObjectsAsync<decimal?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<decimal>(column, columnName, start, length);
            if (valueType == typeof(DateOnly)) return nullable ? await GetTypedColumnObjectsAsync<DateOnly?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<DateOnly>(column, columnName, start, length);
            if (valueType == typeof(bool)) return nullable ? await GetTypedColumnObjectsAsync<bool?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<bool>(column, columnName, start, length);
            if (valueType == typeof(byte)) return nullable ? await GetTypedColumnObjectsAsync<byte?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<byte>(column, columnName, start, length);
            if (valueType == typeof(ushort)) return nullable ? await GetTypedColumnObjectsAsync<ushort?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<ushort>(column, columnName, start, length);
            if (valueType == typeof(uint)) return nullable ? await GetTypedColumnObjectsAsync<uint?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<uint>(column, columnName, start, length);
            if (valueType == typeof(ulong)) return nullable ? await GetTypedColumnObjectsAsync<ulong?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<ulong>(column, columnName, start, length);
            if (valueType == typeof(Half)) return nullable ? await GetTypedColumnObjectsAsync<Half?>(column, columnName, start, length) : await GetTypedColumnObjectsAsync<Half>(column, columnName, start, length);
            if (valueType == typeof(byte[])) return await GetTypedColumnObjectsAsync<byte[]>(column, columnName, start, length);
            throw new NotSupportedException($"Unsupported parquet column CLR type {valueType}.");
        }

        /// <summary>
        /// Boxes each element into an object array. A null Nullable boxes to null, so missing
        /// values stay null in the result.
        /// </summary>
        async Task<object[]> GetTypedColumnObjectsAsync<T>(int column, string columnName, long start, long length)
        {
            var values = await GetColumnAsync<T>(column, columnName, start, length);
            var result = new object[values.Length];
            for (int i = 0; i < values.Length; i++) result[i] = values[i]!;
            return result;
        }

        /// <summary>
        /// Completes at once without reading, since rows are read on demand in GetColumnAsync.
        /// </summary>
        public Task PrefetchAsync(IReadOnlyList<string> columnNames, long start, long length)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Unsubscribing first stops further close and save events from reaching this instance.
            DataFileService.FileClosed -= OnFileClosed;
            DataFileService.FileSaving -= OnFileSaving;
            DataFileService.FileSaved -= OnFileSaved;
            // Releases any read paused on a save. That read keeps looping and throws
            // ObjectDisposedException once disposed has been set under the gate.
            savePause?.TrySetResult();
            // Waits for an in-flight read to finish before the reader is closed.
            gate.Wait();
            try { disposed = true; CleanUp(); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Every caller holds the gate, so this never closes a reader while a read is using it.
        /// Clearing readerFileName makes the next read open the file afresh.
        /// </summary>
        void CleanUp()
        {
            if (reader is not null)
            {
                reader.Close();
                reader.Dispose();
                reader = null;
            }
            readerFileName = null;
        }
    }
}
