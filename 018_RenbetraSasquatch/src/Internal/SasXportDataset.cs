/*
 * Wraps an opened XPORT library and its reader options, and keeps a description of its members.
 * The constructor builds the description with declared types only. InferNumericTypesAsync scans
 * every selected row of every member. It collects statistics for numeric columns still typed as
 * Float64, resolves a smallest exact integral type for each, and rebuilds the description.
 * Progress is reported at the start, periodically during the scan, and on completion. Disposal is
 * delegated to the library.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SasXportDataset : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Stopwatch ticks in a tenth of a second, clamped to at least one tick.
    /// </summary>
    private static readonly long ProgressTimestampInterval = Math.Max(1L, Stopwatch.Frequency / 10L);
    public SasXportDataset(InternalXportLibrary library, SasXportReaderOptions options) { Library = library ?? throw new ArgumentNullException(nameof(library)); Options = options ?? throw new ArgumentNullException(nameof(options)); Description = SasXportDescriptionBuilder.Create(library, options, null, null); }
    public InternalXportLibrary Library { get; }
    public SasXportReaderOptions Options { get; }
    public SasXportDescription Description { get; private set; }
    /// <summary>
    /// Sum of logical row counts over all members; checked, so overflow throws.
    /// </summary>
    public long TotalSelectedRows { get { long result = 0; foreach (var member in Description.Members) result = checked(result + member.DataFrame.LogicalRowCount); return result; } }

    public async ValueTask InferNumericTypesAsync(IProgress<SasXportProgress>? progress, CancellationToken cancellationToken)
    {
        long total = TotalSelectedRows;
        // Initial report: member index -1 and all processed counters at zero.
        progress?.Report(new(SasXportProgressPhase.InferringNumericTypes, 2, 2, -1, Library.Members.Length, 0, Library.PhysicalRecordCount, 0, total, 0, Library.FileLength));
        var types = new Apache.Arrow.Types.IArrowType[Library.Members.Length][];
        var evidence = new SasNumericTypeEvidence[Library.Members.Length][];
        var states = new SasDescriptionBuilder.NumericInferenceState[Library.Members.Length][];
        var observed = new bool[Library.Members.Length][];
        for (int index = 0; index < Library.Members.Length; index++)
        {
            var columns = Description.Members[index].DataFrame.Columns;
            types[index] = new Apache.Arrow.Types.IArrowType[columns.Count]; evidence[index] = new SasNumericTypeEvidence[columns.Count]; states[index] = new SasDescriptionBuilder.NumericInferenceState[columns.Count]; observed[index] = new bool[columns.Count];
            for (int column = 0; column < columns.Count; column++)
            {
                // Only numeric columns whose determination is Float64 are observed; all others
                // keep their declared type and evidence. AllIntegralAndInRange starts true, and
                // the scan can clear it.
                var declared = columns[column]; types[index][column] = declared.ArrowType; evidence[index][column] = declared.TypeDetermination; bool numeric = declared.StorageKind == SasColumnStorageKind.Numeric && declared.TypeDetermination?.Method == SasNumericTypeDeterminationMethod.Float64; observed[index][column] = numeric; states[index][column].AllIntegralAndInRange = true;
            }
        }
        long rows = 0, reported = 0, timestamp = Stopwatch.GetTimestamp();
        for (int index = 0; index < Library.Members.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cursor is limited to the member's selected row count; failure defers any
            // exception until the cursor is disposed.
            var member = Library.Members[index]; long selected = Description.Members[index].DataFrame.LogicalRowCount; var cursor = new SasXportRowCursor(Library, member, selected); Exception? failure = null;
            try
            {
                while (await cursor.MoveNextAsync(cancellationToken).ConfigureAwait(false))
                {
                    var row = cursor.Current.Span;
                    for (int column = 0; column < member.Variables.Length; column++) if (observed[index][column])
                        {
                            var variable = member.Variables[column]; int position = checked((int)variable.Position);
                            // Guards the column slice against rows shorter than the variable's
                            // position plus stored width.
                            if (position > row.Length || variable.StoredWidth > row.Length - position) throw new InvalidDataException($"XPORT member {index + 1} row {cursor.RowsProcessed - 1} is too short for column {column + 1}.");
                            // Missing values are skipped. A bit pattern of long.MinValue is
                            // negative zero, whose sign an integer type cannot keep, so it clears
                            // the flag.
                            var value = XportNumericCodec.Decode(row.Slice(position, variable.StoredWidth)); if (!value.IsMissing) { states[index][column].Observe(value.Value); if (BitConverter.DoubleToInt64Bits(value.Value) == long.MinValue) states[index][column].AllIntegralAndInRange = false; }
                        }
                    rows++;
                    // The clock is read only every 1024 rows, and a report is sent at most once
                    // per interval.
                    if (progress is not null && (rows & 1023) == 0)
                    {
                        long now = Stopwatch.GetTimestamp(); if (now - timestamp >= ProgressTimestampInterval)
                        {
                            // Bytes of finished members plus the current cursor's bytes. Records
                            // are estimated in 80-byte units, rounded up and capped: 81 bytes
                            // gives 2.
                            timestamp = now; long processed = checked(reported + cursor.BytesProcessed);
                            progress.Report(new(SasXportProgressPhase.InferringNumericTypes, 2, 2, index, Library.Members.Length, Math.Min(Library.PhysicalRecordCount, (processed + 79) / 80), Library.PhysicalRecordCount, rows, total, Math.Min(processed, Library.FileLength), Library.FileLength));
                        }
                    }
                }
                // Added only after a member finishes, so a failed member never counts toward later
                // totals.
                reported = checked(reported + cursor.BytesProcessed);
            }
            catch (Exception exception) { failure = exception; }
            if (cursor is not null) await cursor.DisposeAsync().ConfigureAwait(false);
            // Rethrows after disposal while keeping the original stack trace.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        for (int index = 0; index < Library.Members.Length; index++) for (int column = 0; column < types[index].Length; column++) if (observed[index][column])
                {
                    var state = states[index][column]; types[index][column] = SasDescriptionBuilder.ResolveInferredType(state);
                    // Minimum and maximum stay null when no comparable value was seen.
                    evidence[index][column] = new(SasNumericTypeDeterminationMethod.SmallestExactIntegralType, state.NonMissingCount, state.HasComparableValue ? state.Minimum : null, state.HasComparableValue ? state.Maximum : null, state.AllIntegralAndInRange);
                }
        // Rebuilds the description with the inferred types and evidence, replacing the
        // declared-only one.
        Description = SasXportDescriptionBuilder.Create(Library, Options, types, evidence);
        // The final report sets every counter to its total.
        cancellationToken.ThrowIfCancellationRequested(); progress?.Report(new(SasXportProgressPhase.InferringNumericTypes, 2, 2, -1, Library.Members.Length, Library.PhysicalRecordCount, Library.PhysicalRecordCount, total, total, Library.FileLength, Library.FileLength));
    }
    public void Dispose() => Library.Dispose();
    public ValueTask DisposeAsync() => Library.DisposeAsync();
}
