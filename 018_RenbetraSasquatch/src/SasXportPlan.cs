using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Apache.Arrow;
using Arrow = Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;


namespace Renbetra.Sasquatch;


// Every non-data shape, representation, ordering and record count is fixed before the first byte is
// released. The transport then only encodes already-validated values and appends to a bounded
// in-memory member buffer. A failed validation therefore cannot have emitted any portion of the
// complete member/file, including for the secondary Version 5 stream.
sealed class SasXportWritePlan
{
    public required SasXportVersion Version { get; init; }

    public required Encoding Encoding { get; init; }

    public required byte[] LibraryName { get; init; }

    public required byte[] CreatorRelease { get; init; }

    public required byte[] CreatorOperatingSystem { get; init; }

    public required byte[] CreationTimestamp { get; init; }

    public required byte[] ModificationTimestamp { get; init; }

    public required SasXportMemberWritePlan[] Members { get; init; }

    public required long TotalRows { get; init; }

    public required long TotalRecords { get; init; }

    public required long TotalBytes { get; init; }

    public required IReadOnlyList<SasXportDiagnostic> Diagnostics { get; init; }
}


sealed class SasXportMemberWritePlan
{
    public required SasXportWriteMember Input { get; init; }

    public required string EffectiveName { get; init; }

    public required byte[] MemberName { get; init; }

    public required byte[] MemberLabel { get; init; }

    public required byte[] DataSetType { get; init; }

    public required SasXportColumnWritePlan[] Columns { get; init; }

    public required SasXportLabelSectionKind LabelSection { get; init; }

    public required int LongMetadataCount { get; init; }

    public required int RowWidth { get; init; }

    /// <summary>
    /// This is the only member that can be set after construction, so the row count may be filled
    /// in after the plan is built.
    /// </summary>
    public required long RowCount { get; set; }

    public required int MaximumUtf8ByteLength { get; init; }

    public required long BytesWritten { get; init; }

    public required SasXportRowCountCandidate[] V5RowCountCandidates { get; init; }

    public required long NumericValuesRounded { get; init; }

    public required long CharacterValuesTruncated { get; init; }

    public required int MetadataFieldsTruncated { get; init; }

    public required IReadOnlyList<SasXportDiagnostic> Diagnostics { get; init; }
}


sealed class SasXportColumnWritePlan
{
    // XPORT's SASDATE epoch expressed in microseconds from the Unix epoch.
    const long SasEpochOffsetMicroseconds = 315619200000000L;

    public required int ColumnIndex { get; init; }

    public required DataFrameColumnDescription Description { get; init; }

    public required IArrowArray Array { get; init; }

    public required StringArray? MissingFlags { get; init; }

    public required Encoding Encoding { get; init; }

    public required System.Text.Encoder TextEncoder { get; init; }

    public required SasXportTextOverflowPolicy OverflowPolicy { get; init; }

    public required int Offset { get; init; }

    public required int StorageWidth { get; init; }

    public required bool TimestampStoresDays { get; init; }

    public required byte[] Namestr { get; init; }

    /// <summary>
    /// LongMetadata can be set after construction, unlike the other fixed per-column fields.
    /// </summary>
    public required byte[]? LongMetadata { get; set; }

    // `destination` is the exact StorageWidth slot allocated for this value.  A failure after
    // a character slot has been partly modified is intentional: the complete contiguous data image remains
    // in memory until every row/member invariant has been proved, so no complete member is emitted.
    public void Write(int rowIndex, System.Span<byte> destination, char[] characterScratch)
    {
        if (Description.StorageKind == SasColumnStorageKind.Character)
        {
            WriteCharacter(rowIndex, destination, characterScratch);
            return;
        }

        byte missingTag = GetMissingTag(rowIndex);
        if (Array.IsNull(rowIndex))
        {
            // A null value with no usable flag is written as the ordinary '.' missing value. A
            // flag of ".A" to ".Z" or "._" writes that special missing code instead.
            XportNumericCodec.EncodeMissing(missingTag == 0 ? (byte)'.' : missingTag, destination);
            return;
        }

        // A flag on a non-null value contradicts the plan's validation, so the write stops instead
        // of picking either meaning.
        if (missingTag != 0)
        {
            throw new InvalidOperationException(
                $"A validated missing flag for column '{Description.Name}' accompanied a non-null value.");
        }

        double value = GetNumericValue(rowIndex);
        XportNumericEncodingStatus status;
        // Underflow, overflow and non-finite statuses count as failures even when TryEncode
        // returns true. Values that reach this point were expected to encode exactly.
        if (!XportNumericCodec.TryEncode(value, destination, out status) ||
            status == XportNumericEncodingStatus.Underflow ||
            status == XportNumericEncodingStatus.Overflow ||
            status == XportNumericEncodingStatus.NonFinite)
        {
            throw new InvalidOperationException(
                $"A validated value in column '{Description.Name}' was not XPORT representable.");
        }
    }

    /// <summary>
    /// Null values are filtered out before this is called, which is why each GetValue result is
    /// dereferenced with '!'.
    /// </summary>
    public double GetNumericValue(int rowIndex) => Description.ArrowType.TypeId switch
    {
        Arrow.ArrowTypeId.Double => ((DoubleArray)Array).GetValue(rowIndex)!.Value,
        Arrow.ArrowTypeId.Int8 => ((Int8Array)Array).GetValue(rowIndex)!.Value,
        Arrow.ArrowTypeId.Int16 => ((Int16Array)Array).GetValue(rowIndex)!.Value,
        Arrow.ArrowTypeId.Int32 => ((Int32Array)Array).GetValue(rowIndex)!.Value,
        Arrow.ArrowTypeId.Int64 => ((Int64Array)Array).GetValue(rowIndex)!.Value,
        Arrow.ArrowTypeId.Timestamp => GetTimestampValue(((TimestampArray)Array).GetValue(rowIndex)!.Value),
        Arrow.ArrowTypeId.Duration => ((DurationArray)Array).GetValue(rowIndex)!.Value / 1000000.0,
        _ => throw new InvalidOperationException(
            $"Column '{Description.Name}' does not have a supported numeric type."),
    };

    /// <summary>
    /// Returns 0 when there is no flag, '.' or the letter or underscore of a special missing code,
    /// and 0xff for anything else.
    /// </summary>
    public byte GetMissingTag(int rowIndex)
    {
        if (MissingFlags is null || MissingFlags.IsNull(rowIndex))
            return 0;

        var flag = MissingFlags.GetBytes(rowIndex);
        if (flag.Length == 1 && flag[0] == (byte)'.')
            return (byte)'.';
        if (flag.Length == 2 && flag[0] == (byte)'.' &&
            (flag[1] == (byte)'_' || (flag[1] >= (byte)'A' && flag[1] <= (byte)'Z')))
        {
            return flag[1];
        }
        // Any other non-null flag yields 0xff. A null value then gets 0xff as its missing code,
        // and a non-null value fails the check below.
        return 0xff;
    }

    double GetTimestampValue(long unixMicroseconds)
    {
        // The SAS epoch offset is in microseconds, so both terms share one divisor. Days divide by
        // 86,400,000,000 and seconds by 1,000,000; the offset alone gives 3653 days or 315,619,200
        // seconds.
        double unitDivisor = TimestampStoresDays ? 86400.0 * 1000.0 * 1000.0 : 1000.0 * 1000.0;
        return unixMicroseconds / unitDivisor + SasEpochOffsetMicroseconds / unitDivisor;
    }

    void WriteCharacter(int rowIndex, System.Span<byte> destination, char[]? characterScratch)
    {
        // The slot is left as it came in, so the caller must pass a blank-filled destination.
        if (Array.IsNull(rowIndex))
            return;  // XPORT blanks null character values.

        // The Arrow primitive binary array is a verbatim byte transport. No encoding is ever applied to
        // source bytes, so non-UTF-8 and already-SAS-encoded BINARY channels cannot be reinterpreted.
        if (Array is BinaryArray bytes && Array is not StringArray)
        {
            var value = bytes.GetBytes(rowIndex);
            // Binary values longer than the slot are cut to StorageWidth bytes, and shorter ones
            // leave the rest of the slot unchanged.
            value.Slice(0, Math.Min(value.Length, destination.Length)).CopyTo(destination);
            return;
        }

        var text = ((StringArray)Array).GetBytes(rowIndex);
        // Empty text leaves the slot as supplied, the same as a null value.
        if (text.IsEmpty)
            return;
        if (characterScratch is null)
            throw new InvalidOperationException("The validated text-transcoding scratch buffer is missing.");

        // STRING is a Unicode text contract, not a byte-transport contract. A valid UTF-8 payload is
        // decoded exactly and emitted as the requested legacy byte representation; invalid UTF-8 was
        // rejected before any byte was released.
        int chars = XportWriterBytes.StrictUtf8.GetChars(text, characterScratch);
        // Only the characters whose encoded bytes fit in the slot are written, so the output is
        // never longer than StorageWidth.
        XportWriterBytes.EncodeFittingPrefix(characterScratch.AsSpan(0, chars), destination, Encoding, TextEncoder);
    }
}
