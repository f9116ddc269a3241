/*
 * Builds the public description of a SAS dataset: per-column Arrow types, storage and format
 * metadata, and file-level metadata. Create resolves each column's type from its declared metadata
 * and stores the result on the column. InferNumericTypesAsync depends on that stored description.
 * It scans the readable rows once, only for numeric columns whose determination was Float64,
 * tracking count, range and integrality. It then narrows each such column to the smallest integer
 * type holding all observed values, or keeps double. Both methods write the new descriptions back
 * onto the columns and the dataset.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow.Types;
using Renbetra.Sasquatch;

namespace Renbetra.Sasquatch.Internal;

internal static class SasDescriptionBuilder
{
    /// <summary>
    /// These are the bounds of the signed 64-bit range as doubles. 2^63 is exact in double and is
    /// the first value a long cannot hold, so it is exclusive.
    /// </summary>
    private const double Int64UpperExclusive = 9_223_372_036_854_775_808.0;
    private const double Int64LowerInclusive = -9_223_372_036_854_775_808.0;

    public static DataFrameDescription Create(
        InternalSasDataset dataset, string label, bool convertTemporalValues)
    {
        var descriptions = new DataFrameColumnDescription[dataset.Columns.Length];
        for (var i = 0; i < descriptions.Length; i++)
        {
            var source = dataset.Columns[i];
            var resolved = SasSemanticTypeResolver.Resolve(source, convertTemporalValues);
            // Numeric columns record only the resolution method here, with a zero count and no
            // range. A later inference pass can replace this evidence.
            var numericEvidence = source.StorageKind == SasColumnStorageKind.Numeric
                ? new SasNumericTypeEvidence(resolved.Method, 0, null, null, false)
                : null;
            descriptions[i] = CreateColumnDescription(source, resolved.Type, numericEvidence);
            // Stored on the column so that InferNumericTypesAsync can read the method chosen here.
            source.Description = descriptions[i];
        }

        return new DataFrameDescription(
            dataset.Header.TableName, label, dataset.LogicalRowCount, dataset.PhysicalRowCount,
            dataset.DeletedRowCount, dataset.RecoverableDeletedRowCount, descriptions,
            CreateFileMetadata(dataset), dataset.Diagnostics);
    }

    public static async ValueTask InferNumericTypesAsync(
        InternalSasDataset dataset, string label, IProgress<Sas7bdatProgress>? progress,
        int passCount, CancellationToken cancellationToken)
    {
        progress?.Report(new Sas7bdatProgress(
            Sas7bdatProgressPhase.InferringNumericTypes, 2, passCount, 0,
            dataset.Pages.Length, 0, dataset.ReadableRowCount, 0, dataset.Header.FileLength));

        var states = new NumericInferenceState[dataset.Columns.Length];
        var numeric = new bool[dataset.Columns.Length];
        for (var i = 0; i < dataset.Columns.Length; i++)
        {
            var column = dataset.Columns[i];
            // Only numeric columns already marked Float64 are scanned; every other column keeps
            // its current description.
            numeric[i] = column.StorageKind == SasColumnStorageKind.Numeric &&
                column.Description.TypeDetermination?.Method == SasNumericTypeDeterminationMethod.Float64;
            // The flag starts true and only Observe can clear it, so a column with no values stays
            // integral.
            states[i].AllIntegralAndInRange = true;
        }

        var throttle = progress is null ? null : new SasProgressThrottle();
        SasRowCursor? cursor = await dataset.OpenRowCursorAsync(true, cancellationToken)
            .ConfigureAwait(false);
        Exception? failure = null;
        try
        {
            while (await cursor.MoveNextAsync(cancellationToken).ConfigureAwait(false))
            {
                var page = cursor.Current.Span;
                for (var column = 0; column < dataset.Columns.Length; column++)
                {
                    if (!numeric[column])
                    {
                        continue;
                    }

                    var source = dataset.Columns[column];
                    // The value is decoded from Current at the column's offset and length. Missing
                    // values are skipped, so they change neither the count nor the range.
                    var value = SasNumericDecoder.Decode(page.Slice(source.Offset, source.Length), dataset.Header.ByteOrder);
                    if (!value.IsMissing)
                    {
                        states[column].Observe(value.Value);
                    }
                }

                // The throttle decides when an intermediate report is due, based on the pages and
                // rows processed so far.
                if (throttle?.ShouldReport(cursor.PagesProcessed, cursor.RowsProcessed) == true)
                {
                    progress!.Report(new Sas7bdatProgress(Sas7bdatProgressPhase.InferringNumericTypes,
                        2, passCount, cursor.PagesProcessed, dataset.Pages.Length,
                        cursor.RowsProcessed, dataset.ReadableRowCount, cursor.BytesProcessed,
                        dataset.Header.FileLength));
                }
            }
        }
        catch (Exception exception)
        {
            // The failure is held rather than thrown so that the cursor is disposed first. The
            // rethrow through ExceptionDispatchInfo keeps the original stack trace.
            failure = exception;
        }
        if (cursor is not null)
        {
            await cursor.DisposeAsync();
        }
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        var descriptions = new DataFrameColumnDescription[dataset.Columns.Length];
        for (var i = 0; i < descriptions.Length; i++)
        {
            var source = dataset.Columns[i];
            if (!numeric[i])
            {
                descriptions[i] = source.Description;
                continue;
            }

            var state = states[i];
            var resolvedType = ResolveInferredType(state);
            // Minimum and maximum go into the evidence only when at least one non-NaN value was
            // seen.
            var evidence = new SasNumericTypeEvidence(
                SasNumericTypeDeterminationMethod.Float64,
                state.NonMissingCount,
                state.HasComparableValue ? state.Minimum : null,
                state.HasComparableValue ? state.Maximum : null,
                state.AllIntegralAndInRange);
            descriptions[i] = CreateColumnDescription(source, resolvedType, evidence);
            source.Description = descriptions[i];
        }

        // The dataset description is rebuilt with the same counts and file metadata that Create
        // uses, but with the refined column descriptions.
        dataset.Description = new DataFrameDescription(
            dataset.Header.TableName, label, dataset.LogicalRowCount, dataset.PhysicalRowCount,
            dataset.DeletedRowCount, dataset.RecoverableDeletedRowCount, descriptions,
            CreateFileMetadata(dataset), dataset.Diagnostics);

        // The final report marks the pass complete by setting every processed count to its total.
        progress?.Report(new Sas7bdatProgress(Sas7bdatProgressPhase.InferringNumericTypes,
            2, passCount, dataset.Pages.Length, dataset.Pages.Length, dataset.ReadableRowCount,
            dataset.ReadableRowCount, dataset.Header.FileLength, dataset.Header.FileLength));
    }

    private static DataFrameColumnDescription CreateColumnDescription(
        InternalSasColumn source, IArrowType arrowType, SasNumericTypeEvidence? evidence)
    {
        var publicKind = source.StorageKind switch
        {
            SasColumnStorageKind.Numeric => Renbetra.Sasquatch.SasColumnStorageKind.Numeric,
            SasColumnStorageKind.Character => Renbetra.Sasquatch.SasColumnStorageKind.Character,
            _ => throw new NotSupportedException($"Unsupported SAS storage kind {source.StorageKind}."),
        };
        // A zero format width or digits becomes null, while informat width and digits pass through
        // unchanged; the last metadata argument is null.
        return new DataFrameColumnDescription(
            source.SourceIndex, source.Name, source.Label, arrowType,
            new Sas7bdatColumnMetadata(publicKind, source.Offset, source.Length, source.FormatName,
                source.FormatWidth != 0 ? source.FormatWidth : null,
                source.FormatDigits != 0 ? source.FormatDigits : null,
                source.InformatName, source.InformatWidth, source.InformatDigits, null),
            evidence);
    }

    private static Sas7bdatFileMetadata CreateFileMetadata(InternalSasDataset dataset)
    {
        var header = dataset.Header;
        var compression = dataset.Compression switch
        {
            SasCompressionKind.None => Renbetra.Sasquatch.SasCompressionKind.None,
            SasCompressionKind.Rle => Renbetra.Sasquatch.SasCompressionKind.Rle,
            SasCompressionKind.Rdc => Renbetra.Sasquatch.SasCompressionKind.Rdc,
            _ => throw new NotSupportedException($"Unsupported SAS compression {dataset.Compression}."),
        };
        var byteOrder = header.ByteOrder == SasByteOrder.LittleEndian
            ? Renbetra.Sasquatch.SasByteOrder.LittleEndian
            : Renbetra.Sasquatch.SasByteOrder.BigEndian;
        var layout = header.IsWide ? Sas7bdatLayout.Wide : Sas7bdatLayout.Narrow;
        // Markers other than the two known ASCII digits keep their byte as two hex digits, so 0x0a
        // becomes "Unknown (0x0a)".
        var platform = header.PlatformMarker switch
        {
            (byte)'1' => "Unix",
            (byte)'2' => "Windows",
            var marker => $"Unknown (0x{marker:x2})",
        };

        return new Sas7bdatFileMetadata(
            header.EncodingName, compression, byteOrder, layout, header.PageSize,
            header.PageCount, header.HeaderSize, header.Release, platform,
            ConvertSasTimestamp(header.CreationSeconds), ConvertSasTimestamp(header.ModificationSeconds),
            header.RawBytes, header.FileLength, null, header.EncodingCode, header.TextEncoding.WebName);
    }

    private static DateTime? ConvertSasTimestamp(double seconds)
    {
        // Timestamps count seconds from 1960-01-01, so 86400 gives 1960-01-02. NaN and infinities
        // give null without attempting the addition.
        if (!double.IsFinite(seconds))
        {
            return null;
        }

        try
        {
            return new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A 64-bit header field can contain values that .NET's DateTime
            // cannot represent. Preserve the raw timestamp and omit its
            // unusable DateTime projection rather than invalidating the file.
            return null;
        }
    }

    /// <summary>
    /// Chooses the narrowest signed type whose range holds both observed extremes. For example,
    /// minimum -5 and maximum 200 fail the sbyte test at 200 &gt; 127 and give Int16. Any
    /// fractional, non-finite or out-of-range value forces double.
    /// </summary>
    internal static IArrowType ResolveInferredType(NumericInferenceState state)
    {
        if (!state.AllIntegralAndInRange)
        {
            return DoubleType.Default;
        }

        // With no non-missing values the extremes were never set, so the column defaults to Int8.
        if (state.NonMissingCount == 0 || (state.Minimum >= sbyte.MinValue && state.Maximum <= sbyte.MaxValue))
        {
            return Int8Type.Default;
        }

        if (state.Minimum >= short.MinValue && state.Maximum <= short.MaxValue)
        {
            return Int16Type.Default;
        }

        if (state.Minimum >= int.MinValue && state.Maximum <= int.MaxValue)
        {
            return Int32Type.Default;
        }

        return Int64Type.Default;
    }

    /// <summary>
    /// A mutable accumulator kept by value in an array and updated in place through the array
    /// element, so a copied instance would not see later observations.
    /// </summary>
    internal struct NumericInferenceState
    {
        public long NonMissingCount;
        public double Minimum;
        public double Maximum;
        public bool HasComparableValue;
        public bool AllIntegralAndInRange;

        /// <summary>
        /// Called once per non-missing value. NaN counts toward NonMissingCount but never enters
        /// the range, and it clears AllIntegralAndInRange because it is not finite. A column
        /// holding only NaN therefore has no range and resolves to double.
        /// </summary>
        public void Observe(double value)
        {
            NonMissingCount++;
            if (!double.IsNaN(value))
            {
                if (!HasComparableValue)
                {
                    Minimum = Maximum = value;
                    HasComparableValue = true;
                }
                else
                {
                    Minimum = Math.Min(Minimum, value);
                    Maximum = Math.Max(Maximum, value);
                }
            }

            // Two's-complement boundaries are exclusive at the positive end
            // (2^63) and inclusive at the negative end.
            if (!double.IsFinite(value) || value != Math.Truncate(value) ||
                value < Int64LowerInclusive || value >= Int64UpperExclusive)
            {
                AllIntegralAndInRange = false;
            }
        }
    }
}
