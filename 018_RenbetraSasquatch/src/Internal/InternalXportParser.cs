/*
 * Reads the structure of a SAS XPORT transport library from an ISasDataSource without decoding
 * observation values. ParseAsync checks the library header at byte 0 and the two real-header
 * records after it, which fixes the dialect (V5 or V8) for every member. FindMemberPrefixesAsync
 * then walks members from byte 240. ParseMemberPrefixAsync reads each member's headers, NAMESTR
 * descriptors and optional long metadata up to its observation data, and the next member is found
 * either from the V8 declared row count or by scanning aligned records for a header whose
 * preceding bytes divide into whole rows plus space padding. Once every start is known,
 * FinalizeMemberAsync bounds each member by the next one's start and derives row width, row-count
 * candidates and diagnostics. Structural errors throw InvalidDataException, while tolerable
 * irregularities become diagnostics kept per member and for the library.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Parses the structure of one SAS Version-5 or Version-8 transport library
/// while retaining the logical descriptor metadata.
/// </summary>
internal static class InternalXportParser
{
// XPORT files are written as 80-byte physical records.
private const int PhysicalRecordLength = 80;

// Upper bounds that keep hostile header values from forcing large
// allocations.
private const int MaximumDescriptorSize = 4096;
/// <summary>
/// Caps the NAMESTR variable count a member may declare; it also bounds the LABELV8/LABELV9
/// definition count.
/// </summary>
private const int MaximumVariableCount = 1_000_000;
/// <summary>
/// Caps how many member prefixes FindMemberPrefixesAsync collects before it throws.
/// </summary>
private const int MaximumMemberCount = 100_000;

/// <summary>
/// A 64 MiB cap on a member's NAMESTR array (declared size times variable count), checked before
/// any buffer is rented for it.
/// </summary>
private const int MaximumDescriptorBlockBytes = 67_108_864;
/// <summary>
/// A 64 MiB cap on the running total of long-metadata definition headers plus their text bytes.
/// </summary>
private const int MaximumLongMetadataBytes = 67_108_864;

// Physical records read per chunk while scanning for the next member header.
private const int ScanRecordCount = 1024;

/// <summary>
/// These are bytes 0 through 19 of every header record. HasHeaderEnvelope also requires
/// HeaderMarker at bytes 28 through 47, with the eight-byte name between them at 20 through 27.
/// </summary>
private static ReadOnlySpan<byte> HeaderPrefix
    => "HEADER RECORD*******"u8;

private static ReadOnlySpan<byte> HeaderMarker
    => "HEADER RECORD!!!!!!!"u8;

private static ReadOnlySpan<byte> V5LibraryName
    => "LIBRARY "u8;

private static ReadOnlySpan<byte> V8LibraryName
    => "LIBV8   "u8;

/// <summary>
/// Compared byte for byte with a record's name field during the raw scan for the next member
/// header, before any parsing.
/// </summary>
private static ReadOnlySpan<byte> V5MemberName
    => "MEMBER  "u8;

private static ReadOnlySpan<byte> V8MemberName
    => "MEMBV8  "u8;

/// <summary>
/// Validates the arguments and the overall size, identifies the dialect from the first header and
/// reads the library real headers. It then locates the member prefixes and finalizes the members in
/// order, each bounded by the start of the next. Progress is reported as (records, bytes) pairs,
/// and cancellation is checked between members.
/// </summary>
public static async ValueTask<InternalXportLibrary> ParseAsync(
    ISasDataSource source,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    Action<long, long>? metadataProgress,
    CancellationToken cancellationToken)
{
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(textEncoding);

    // Mapped years fall in [windowStart, windowStart + 99], so 9900 is the largest start that
    // keeps every year within DateTime's limit of 9999.
    if (twoDigitYearWindowStart < 1
        || twoDigitYearWindowStart > 9900)
    {
        throw new ArgumentOutOfRangeException(
            nameof(twoDigitYearWindowStart),
            "The two-digit-year window must be a complete 100-year " +
            "DateTime range.");
    }

    cancellationToken.ThrowIfCancellationRequested();

    // The 240 bytes are the library header at 0 plus the two real-header records at 80 and 160;
    // the first member begins right after them.
    if (source.Length < 240)
    {
        throw new InvalidDataException(
            "An XPORT library must contain its header and two real-header records.");
    }

    // Every structure is located by whole-record arithmetic, so a length such as 1,000 bytes (12.5
    // records) is rejected up front.
    if (source.Length % PhysicalRecordLength != 0)
    {
        throw new InvalidDataException(
            $"The {source.Length}-byte XPORT input is not divisible by its " +
            $"{PhysicalRecordLength}-byte physical record length.");
    }

    InternalXportHeaderRecord libraryHeader = await ReadHeaderAsync(
        source,
        0,
        cancellationToken).ConfigureAwait(false);
    // The dialect chosen here binds the whole library. A fully parsed member of the other dialect
    // later makes FindMemberPrefixesAsync throw.
    XportDialect dialect = libraryHeader.Name switch
    {
        "LIBRARY" => XportDialect.Version5,
        "LIBV8" => XportDialect.Version8,
        _ => throw new InvalidDataException(
            "The first XPORT record is " + libraryHeader.Name +
            ", not LIBRARY or LIBV8.")
    };

    // Library-level diagnostics come first. Each finalized member's diagnostics are appended
    // below, so the returned list holds both.
    var libraryDiagnostics = new List<InternalXportDiagnostic>(8);
    AddSuffixDiagnostic(libraryHeader, libraryDiagnostics, memberIndex: null);

    LibraryRealHeaders realHeaders = await ReadLibraryRealHeadersAsync(
        source,
        textEncoding,
        twoDigitYearWindowStart,
        cancellationToken).ConfigureAwait(false);

    // Reports the three records already consumed, that is 3 records and 240 bytes.
    metadataProgress?.Invoke(3, 3L * PhysicalRecordLength);

    List<MemberPrefix> prefixes = await FindMemberPrefixesAsync(
        source,
        dialect,
        textEncoding,
        twoDigitYearWindowStart,
        metadataProgress,
        cancellationToken).ConfigureAwait(false);

    if (prefixes.Count == 0)
    {
        throw new InvalidDataException(
            "The XPORT library contains no data members.");
    }

    var members = new InternalXportMember[prefixes.Count];

    for (int index = 0; index < prefixes.Count; index++)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A member ends where the next member's header begins, and the last member runs to the end
        // of the input. Example: prefixes at 240 and 4,000 in a 9,600-byte file give the ranges
        // [240, 4000) and [4000, 9600).
        long endOffset = index + 1 < prefixes.Count
            ? prefixes[index + 1].StartOffset
            : source.Length;

        members[index] = await FinalizeMemberAsync(
            source,
            prefixes[index],
            index,
            endOffset,
            cancellationToken).ConfigureAwait(false);

        // These diagnostics already carry their member index, set by FinalizeMemberAsync.
        libraryDiagnostics.AddRange(members[index].Diagnostics);
    }

    // The final progress report counts the whole input as consumed.
    metadataProgress?.Invoke(source.Length / PhysicalRecordLength, source.Length);

    return new InternalXportLibrary(
        source,
        dialect,
        textEncoding,
        source.Length,
        libraryHeader,
        realHeaders.FirstProductIdentifier,
        realHeaders.SecondProductIdentifier,
        realHeaders.LibraryIdentifier,
        realHeaders.CreatorRelease,
        realHeaders.CreatorOperatingSystem,
        realHeaders.Created,
        realHeaders.Modified,
        members,
        Array.AsReadOnly(libraryDiagnostics.ToArray()));
}

/// <summary>
/// Collects member prefixes in file order, starting at byte 240. For each member it first tries the
/// V8 declared-row-count shortcut. If that does not land exactly on the end of the input or on a
/// parsable member header, it scans forward for a header whose preceding observation bytes divide
/// into whole rows. The scan buffer is rented lazily, reused across members and returned in the
/// finally block.
/// </summary>
private static async ValueTask<List<MemberPrefix>> FindMemberPrefixesAsync(
    ISasDataSource source,
    XportDialect dialect,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    Action<long, long>? metadataProgress,
    CancellationToken cancellationToken)
{
    const long firstMemberOffset = 240;

    // A full record is needed at byte 240. ParseAsync's checks still allow a file of exactly 240
    // bytes, which has no member header.
    if (firstMemberOffset > source.Length - PhysicalRecordLength)
    {
        throw new InvalidDataException(
            "The XPORT library has no member header at byte 240.");
    }

    MemberPrefix first = await ParseMemberPrefixAsync(
        source,
        firstMemberOffset,
        dialect,
        textEncoding,
        twoDigitYearWindowStart,
        cancellationToken).ConfigureAwait(false);

    var prefixes = new List<MemberPrefix>(4)
    {
        first
    };

    const int scanBufferLength = PhysicalRecordLength * ScanRecordCount;
    byte[]? scanBuffer = null;
    var candidates = new List<CandidateOffset>(8);

    try
    {
        MemberPrefix current = first;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Row width is the furthest byte any variable reaches, not the sum of the widths, so
            // columns with gaps or overlaps still yield one stride. Example: variables ending at 8
            // and 24 give 24.
            long rowWidth = 0;

            foreach (InternalXportVariable variable in current.Variables)
            {
                rowWidth = Math.Max(rowWidth, variable.EndPosition);
            }

            bool counted;
            MemberPrefix? nextByCount;
            (counted, nextByCount) =
                await TryCountedBoundaryAsync(
                    source,
                    current,
                    rowWidth,
                    textEncoding,
                    twoDigitYearWindowStart,
                    cancellationToken).ConfigureAwait(false);

            // A counted boundary is accepted without scanning, and the next iteration starts from
            // the member it found.
            if (counted)
            {
                if (nextByCount is null)
                {
                    // The OBSV8 row count ended the final member exactly at
                    // the end of the input.
                    break;
                }

                // A member of the other dialect that parsed completely is treated as structural
                // corruption rather than skipped.
                if (nextByCount.Dialect != dialect)
                {
                    throw new InvalidDataException(
                        $"An XPORT {dialect} library contains a fully " +
                        $"corroborated {nextByCount.Dialect} member at byte " +
                        $"{nextByCount.StartOffset}.");
                }

                if (prefixes.Count >= MaximumMemberCount)
                {
                    throw new InvalidDataException(
                        $"The XPORT library exceeds the {MaximumMemberCount:N0}-member " +
                        "safety limit.");
                }

                prefixes.Add(nextByCount);
                current = nextByCount;
                metadataProgress?.Invoke(
                    current.ObservationDataOffset / PhysicalRecordLength,
                    current.ObservationDataOffset);
                continue;
            }

            // The buffer is rented only when the first scan is needed, so a library resolved
            // entirely by V8 counts never touches the pool.
            scanBuffer ??= ArrayPool<byte>.Shared.Rent(scanBufferLength);

            MemberPrefix? next = await FindNextMemberPrefixAsync(
                source,
                current,
                rowWidth,
                textEncoding,
                twoDigitYearWindowStart,
                scanBuffer,
                scanBufferLength,
                candidates,
                metadataProgress,
                cancellationToken).ConfigureAwait(false);

            // No later member header matched, so the current member is the last one and extends to
            // the end of the input.
            if (next is null)
            {
                break;
            }

            if (next.Dialect != dialect)
            {
                throw new InvalidDataException(
                    $"An XPORT {dialect} library contains a fully corroborated " +
                    $"{next.Dialect} member at byte {next.StartOffset}.");
            }

            if (prefixes.Count >= MaximumMemberCount)
            {
                throw new InvalidDataException(
                    $"The XPORT library exceeds the {MaximumMemberCount:N0}-member " +
                    "safety limit.");
            }

            prefixes.Add(next);
            current = next;
            metadataProgress?.Invoke(
                current.ObservationDataOffset / PhysicalRecordLength,
                current.ObservationDataOffset);
        }
    }
    finally
    {
        if (scanBuffer is not null)
        {
            ArrayPool<byte>.Shared.Return(scanBuffer);
        }
    }

    return prefixes;
}

/// <summary>
/// Uses the OBSV8 row count to jump straight to the next member. It returns (true, null) when the
/// rows plus space padding end exactly at the end of the input, and (true, next) when a member
/// prefix parses at the aligned boundary. Any failure gives (false, null) so the caller falls back
/// to scanning. Example: data at 800 with 3 rows of 30 bytes ends at 890, and the boundary at 960
/// requires 70 spaces in between.
/// </summary>
private static async ValueTask<(bool Counted, MemberPrefix? Next)> TryCountedBoundaryAsync(
    ISasDataSource source,
    MemberPrefix current,
    long rowWidth,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    CancellationToken cancellationToken)
{
    // Only V8 members carry a usable count. A zero row width with a nonzero count cannot be
    // placed, but a zero width with zero rows still proceeds.
    if (current.Dialect != XportDialect.Version8
        || ReadOptionalV8ObservationCount(current.ObservationHeader) is not
            { } rowCount
        || rowWidth == 0
        && rowCount != 0)
    {
        return (false, null);
    }

    long observationEnd;
    long boundary;

    try
    {
        // The checked multiplication turns a huge declared count into a fallback rather than a
        // wrapped offset.
        observationEnd = checked(
            current.ObservationDataOffset + rowCount * rowWidth);
        boundary = AlignRecord(observationEnd);
    }
    catch (OverflowException)
    {
        return (false, null);
    }

    if (boundary > source.Length)
    {
        return (false, null);
    }

    try
    {
        // Padding that is not all spaces means the count does not describe this file's layout. The
        // InvalidDataException is swallowed and the scan decides instead.
        await RequireSpacePaddingAsync(
            source,
            observationEnd,
            checked((int)(boundary - observationEnd)),
            "counted observation",
            cancellationToken).ConfigureAwait(false);
    }
    catch (InvalidDataException)
    {
        return (false, null);
    }

    if (boundary == source.Length)
    {
        return (true, null);
    }

    MemberPrefix? next = await TryMemberAtBoundaryAsync(
        source,
        boundary,
        textEncoding,
        twoDigitYearWindowStart,
        cancellationToken).ConfigureAwait(false);

    return (next is not null, next);
}

/// <summary>
/// Scans forward from the current member's observation data in chunks of up to 1,024 records,
/// looking for aligned records that carry a member header envelope. A candidate is accepted only if
/// two things hold: the bytes from the data start to the candidate divide into whole rows plus 0 to
/// 79 trailing spaces, and a full member prefix parses there. The first accepted candidate wins,
/// and null means the end of the input was reached without one.
/// </summary>
private static async ValueTask<MemberPrefix?> FindNextMemberPrefixAsync(
    ISasDataSource source,
    MemberPrefix current,
    long rowWidth,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    byte[] scanBuffer,
    int scanBufferLength,
    List<CandidateOffset> candidates,
    Action<long, long>? metadataProgress,
    CancellationToken cancellationToken)
{
    // Offsets stay record-aligned because the data offset is aligned, each chunk is a whole number
    // of records and the input length is a multiple of 80. As a result, no header straddles two
    // chunks.
    long cursor = current.ObservationDataOffset;

    while (cursor < source.Length)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The last chunk shrinks to the remaining bytes, which are still a whole number of
        // records.
        int length = checked((int)Math.Min(
            (long)scanBufferLength,
            source.Length - cursor));

        await source.ReadExactlyAsync(
            cursor,
            scanBuffer.AsMemory(0, length),
            cancellationToken).ConfigureAwait(false);

        // The candidates list is shared across chunks and members and is cleared before each chunk
        // is searched.
        candidates.Clear();
        FindCandidateOffsets(
            scanBuffer.AsSpan(0, length),
            cursor,
            candidates);

        foreach (CandidateOffset candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The geometry check runs first. It reads at most 79 tail bytes, so it cheaply
                // rejects header-like records sitting mid-row in observation data before a full
                // prefix parse.
                InternalXportRowCountCandidate[] rowCounts =
                    await DetermineRowCountCandidatesAsync(
                        source,
                        current.ObservationDataOffset,
                        candidate.Offset - current.ObservationDataOffset,
                        rowWidth,
                        cancellationToken).ConfigureAwait(false);

                if (rowCounts.Length == 0)
                {
                    continue;
                }
            }
            catch (InvalidDataException)
            {
                continue;
            }

            // Parse the member prefix at the candidate before accepting it.
            // This avoids false positives from data values that only resemble
            // a header record.
            MemberPrefix? parsed = await TryMemberAtBoundaryAsync(
                source,
                candidate.Offset,
                textEncoding,
                twoDigitYearWindowStart,
                cancellationToken).ConfigureAwait(false);

            if (parsed is not null)
            {
                return parsed;
            }
        }

        // Nothing acceptable was found in this chunk, so the cursor advances past the bytes just
        // examined and progress is reported.
        cursor = checked(cursor + length);
        metadataProgress?.Invoke(cursor / PhysicalRecordLength, cursor);
    }

    return null;
}

/// <summary>
/// Parses a member prefix at offset when the record is a MEMBER or MEMBV8 header. It returns null
/// for any other header name, or when reading or parsing raises InvalidDataException, so callers
/// can probe freely. The dialect comes from the header found, not from the library, which lets
/// FindMemberPrefixesAsync report a mismatch.
/// </summary>
private static async ValueTask<MemberPrefix?> TryMemberAtBoundaryAsync(
    ISasDataSource source,
    long offset,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    CancellationToken cancellationToken)
{
    try
    {
        InternalXportHeaderRecord header = await ReadHeaderAsync(
            source,
            offset,
            cancellationToken).ConfigureAwait(false);

        XportDialect? dialect = header.Name switch
        {
            "MEMBER" => XportDialect.Version5,
            "MEMBV8" => XportDialect.Version8,
            _ => (XportDialect?)null
        };

        if (dialect is null)
        {
            return null;
        }

        return await ParseMemberPrefixAsync(
            source,
            offset,
            dialect.Value,
            textEncoding,
            twoDigitYearWindowStart,
            cancellationToken).ConfigureAwait(false);
    }
    catch (InvalidDataException)
    {
        return null;
    }
}

/// <summary>
/// Appends the absolute offset of each 80-byte record that has the header envelope and a MEMBER or
/// MEMBV8 name. Only record-aligned slices are checked, and a trailing partial record is never
/// examined. Example: absoluteOffset 8,000 with a match at relative offset 160 yields 8,160.
/// </summary>
private static void FindCandidateOffsets(
    ReadOnlySpan<byte> bytes,
    long absoluteOffset,
    List<CandidateOffset> destination)
{
    for (int relative = 0;
        relative <= bytes.Length - PhysicalRecordLength;
        relative += PhysicalRecordLength)
    {
        ReadOnlySpan<byte> candidateRecord = bytes.Slice(
            relative,
            PhysicalRecordLength);

        if (!HasHeaderEnvelope(candidateRecord))
        {
            continue;
        }

        if (candidateRecord.Slice(20, 8).SequenceEqual(V5MemberName))
        {
            destination.Add(new CandidateOffset(
                checked(absoluteOffset + relative),
                XportDialect.Version5));
        }
        else if (candidateRecord.Slice(20, 8).SequenceEqual(V8MemberName))
        {
            destination.Add(new CandidateOffset(
                checked(absoluteOffset + relative),
                XportDialect.Version8));
        }
    }
}

/// <summary>
/// Reads one member's structure from startOffset up to its observation data, in this order: member
/// header, descriptor header, two member real-header records, NAMESTR header, the descriptor array
/// and its space padding to the next record. For V8 an optional LABELV8/LABELV9 block may follow,
/// and the OBS or OBSV8 header comes last. Header names are checked against the requested dialect.
/// Diagnostics collected here have no member index yet; FinalizeMemberAsync assigns it.
/// </summary>
private static async ValueTask<MemberPrefix> ParseMemberPrefixAsync(
    ISasDataSource source,
    long startOffset,
    XportDialect dialect,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    CancellationToken cancellationToken)
{
    var diagnostics = new List<InternalXportDiagnostic>(8);

    InternalXportHeaderRecord memberHeader = await ReadHeaderAsync(
        source,
        startOffset,
        cancellationToken).ConfigureAwait(false);

    RequireHeaderName(
        memberHeader,
        dialect == XportDialect.Version5 ? "MEMBER" : "MEMBV8");

    AddSuffixDiagnostic(memberHeader, diagnostics, memberIndex: null);

    InternalXportHeaderRecord descriptorHeader = await ReadHeaderAsync(
        source,
        checked(startOffset + PhysicalRecordLength),
        cancellationToken).ConfigureAwait(false);

    RequireHeaderName(
        descriptorHeader,
        dialect == XportDialect.Version5 ? "DSCRPTR" : "DSCPTV8");

    AddSuffixDiagnostic(descriptorHeader, diagnostics, memberIndex: null);

    // The two real-header records occupy bytes 160 through 319 relative to the member start,
    // between the descriptor header at +80 and the NAMESTR header at +320.
    MemberRealHeaders memberReal = await ReadMemberRealHeadersAsync(
        source,
        checked(startOffset + 160),
        dialect,
        textEncoding,
        twoDigitYearWindowStart,
        cancellationToken).ConfigureAwait(false);

    InternalXportHeaderRecord namestrHeader = await ReadHeaderAsync(
        source,
        checked(startOffset + 320),
        cancellationToken).ConfigureAwait(false);

    RequireHeaderName(
        namestrHeader,
        dialect == XportDialect.Version5 ? "NAMESTR" : "NAMSTV8");

    AddSuffixDiagnostic(namestrHeader, diagnostics, memberIndex: null);

    // The member header's sixth numeric field declares the NAMESTR size.
    long? declaredDescriptorSize = memberHeader.NumericFields[5];

    // That field sits at bytes 73 through 77 of the member header. The pattern rejects a blank
    // field (null), values under 88 and values over 4,096. A size of 88 is the smallest that
    // ParseDescriptors can slice, and V8 fields beyond it are read only when the size allows.
    if (declaredDescriptorSize is not >= 88
        or > MaximumDescriptorSize)
    {
        throw new InvalidDataException(
            $"Member at byte {startOffset} declares invalid NAMESTR size " +
            $"{declaredDescriptorSize?.ToString(CultureInfo.InvariantCulture) ?? "blank"}.");
    }

    // The NAMESTR header's second numeric field declares the variable count.
    long? declaredVariableCount = namestrHeader.NumericFields[1];

    // Field index 1 lies at bytes 53 through 57 of the NAMESTR header. A blank field is rejected,
    // while zero variables is allowed.
    if (declaredVariableCount is not (>= 0 and <= MaximumVariableCount))
    {
        throw new InvalidDataException(
            $"Member at byte {startOffset} declares invalid variable count " +
            $"{declaredVariableCount?.ToString(CultureInfo.InvariantCulture) ?? "blank"}.");
    }

    int descriptorSize = checked((int)declaredDescriptorSize.Value);
    int variableCount = checked((int)declaredVariableCount.Value);

    // The product is computed in long before the cap, so an extreme value such as 4,096 ×
    // 1,000,000 is compared instead of overflowing. Example: a size of 140 with 10 variables gives
    // 1,400 bytes.
    long descriptorByteLength = checked(
        (long)descriptorSize * variableCount);

    if (descriptorByteLength > MaximumDescriptorBlockBytes)
    {
        throw new InvalidDataException(
            $"Member at byte {startOffset} declares a {descriptorByteLength:N0}-byte " +
            $"NAMESTR array, exceeding the {MaximumDescriptorBlockBytes:N0}-byte safety limit.");
    }

    // Descriptors start right after the NAMESTR header, 400 bytes into the member.
    long descriptorsOffset = checked(startOffset + 400);

    // Checked before reading, so a truncated file reports the NAMESTR range instead of failing
    // inside the read.
    EnsureSourceRange(
        source,
        descriptorsOffset,
        descriptorByteLength,
        "NAMESTR array");

    InternalXportVariable[] variables = await ReadDescriptorsAsync(
        source,
        descriptorsOffset,
        descriptorSize,
        variableCount,
        dialect,
        textEncoding,
        diagnostics,
        cancellationToken).ConfigureAwait(false);

    long descriptorEnd = checked(descriptorsOffset + descriptorByteLength);
    // Example: 10 descriptors of 140 bytes starting at 640 end at 2,040. Aligning to 2,080 leaves
    // 40 bytes, and all of them must be spaces.
    long cursor = AlignRecord(descriptorEnd);

    int descriptorPadding = checked((int)(cursor - descriptorEnd));

    await RequireSpacePaddingAsync(
        source,
        descriptorEnd,
        descriptorPadding,
        "NAMESTR",
        cancellationToken).ConfigureAwait(false);

    // The record after the padding is either the OBS header or, for V8, a long-metadata header
    // that precedes it.
    InternalXportHeaderRecord observationHeader = await ReadHeaderAsync(
        source,
        cursor,
        cancellationToken).ConfigureAwait(false);

    var longMetadataKind = XportLongMetadataKind.None;
    InternalXportLabelDefinition[] labelDefinitions = [];
    int labelPadding = 0;

    // V5 members never take this branch, so a LABELV8 header in a V5 member fails the OBS name
    // check below.
    if (dialect == XportDialect.Version8
        && observationHeader.Name is "LABELV8" or "LABELV9")
    {
        LongMetadataResult longMetadata = await ReadLongMetadataAsync(
            source,
            cursor,
            observationHeader,
            variables,
            textEncoding,
            diagnostics,
            cancellationToken).ConfigureAwait(false);

        longMetadataKind = longMetadata.Kind;
        labelDefinitions = longMetadata.Definitions;
        labelPadding = longMetadata.PaddingBytes;
        // After the long-metadata block the cursor sits at the block's record-aligned end, where
        // the OBSV8 header must follow.
        cursor = longMetadata.NextHeaderOffset;

        observationHeader = await ReadHeaderAsync(
            source,
            cursor,
            cancellationToken).ConfigureAwait(false);
    }

    RequireHeaderName(
        observationHeader,
        dialect == XportDialect.Version5 ? "OBS" : "OBSV8");

    AddSuffixDiagnostic(observationHeader, diagnostics, memberIndex: null);

    // Observation data starts at the record after the OBS header. Equality with the input length
    // is allowed and means an empty data region.
    long dataOffset = checked(cursor + PhysicalRecordLength);

    if (dataOffset > source.Length)
    {
        throw new InvalidDataException(
            $"The observation header at byte {cursor} escapes the XPORT input.");
    }

    return new MemberPrefix(
        startOffset,
        dialect,
        memberHeader,
        descriptorHeader,
        namestrHeader,
        observationHeader,
        memberReal,
        descriptorSize,
        descriptorPadding,
        variables,
        longMetadataKind,
        labelDefinitions,
        labelPadding,
        dataOffset,
        diagnostics);
}

/// <summary>
/// Turns a prefix into a member once its end offset is known. It stamps the member index on the
/// prefix diagnostics, validates format declarations, checks declaration-order packing and sorted
/// column coverage, and takes the row width from the furthest variable end. The observation region
/// is then split into row-count candidates. An OBSV8 count is preferred when it matches a
/// candidate, and otherwise a single candidate is used. An ambiguous result leaves ExactRowCount
/// null and adds a diagnostic.
/// </summary>
private static async ValueTask<InternalXportMember> FinalizeMemberAsync(
    ISasDataSource source,
    MemberPrefix prefix,
    int sourceIndex,
    long endOffset,
    CancellationToken cancellationToken)
{
    // Prevents a negative observation region length in the subtraction below.
    if (endOffset < prefix.ObservationDataOffset)
    {
        throw new InvalidDataException(
            $"XPORT member {sourceIndex + 1} ends before its observation data begins.");
    }

    var diagnostics = new List<InternalXportDiagnostic>(
        prefix.Diagnostics.Count + 8);

    foreach (InternalXportDiagnostic diagnostic in prefix.Diagnostics)
    {
        // Prefix diagnostics carry a null member index; the with expression copies each one with
        // this member's index set.
        diagnostics.Add(diagnostic with
        {
            MemberIndex = sourceIndex
        });
    }

    // sequentialWidth sums the stored widths in declaration order, while geometryRowWidth is the
    // furthest end position; the two differ when columns leave gaps or overlap. Example: A at 0
    // with width 8 and B at 16 with width 8 give 16 and 24, plus a NonSequentialColumnPosition
    // diagnostic for B.
    long sequentialWidth = 0;
    long geometryRowWidth = 0;

    // Sort by position to check that the variables cover the row without
    // gaps or overlaps.
    InternalXportVariable[] coverage = new InternalXportVariable[prefix.Variables.Length];
    prefix.Variables.CopyTo(coverage, 0);
    // Array.Sort is not stable, so ties on position are broken by source index to keep the
    // coverage diagnostics in a fixed order.
    Array.Sort(
        coverage,
        static (left, right) =>
        {
            int byPosition = left.Position.CompareTo(right.Position);
            return byPosition != 0 ? byPosition : left.SourceIndex.CompareTo(right.SourceIndex);
        });

    foreach (InternalXportVariable variable in prefix.Variables)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A long-metadata format description, when present, is validated in place of the
        // eight-byte short name. Width and decimals always come from the NAMESTR record.
        ValidateAssociatedFormatDeclaration(
            variable.LongFormatDescription ?? variable.ShortFormat,
            variable.FormatWidth,
            variable.FormatDecimals,
            "display format");

        ValidateAssociatedFormatDeclaration(
            variable.LongInformatDescription ?? variable.ShortInformat,
            variable.InformatWidth,
            variable.InformatDecimals,
            "informat");

        if (variable.Position != sequentialWidth)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "NonSequentialColumnPosition",
                $"Variable {variable.SourceIndex + 1} begins at {variable.Position}, " +
                $"while declaration-order packing would place it at {sequentialWidth}.",
                variable.DescriptorOffset,
                sourceIndex,
                variable.SourceIndex));
        }

        sequentialWidth = checked(sequentialWidth + variable.StoredWidth);
        geometryRowWidth = Math.Max(geometryRowWidth, variable.EndPosition);

        // This local function captures variable, sourceIndex and diagnostics. A rejected
        // declaration is recorded as a diagnostic instead of thrown, and the stored fields are
        // left unchanged.
        void ValidateAssociatedFormatDeclaration(
            string name,
            int width,
            int decimals,
            string description)
        {
            if (!SasFormatDeclaration.TryNormalize(
                name,
                width,
                decimals,
                out _,
                out string error,
                true))
            {
                diagnostics.Add(new InternalXportDiagnostic(
                    "InvalidFormatDeclaration",
                    $"Variable {variable.SourceIndex + 1} {description}: {error} " +
                    $"The original fields are retained.",
                    variable.DescriptorOffset,
                    sourceIndex,
                    variable.SourceIndex));
            }
        }
    }

    // Walks the columns by position while keeping a running high-water mark. A start below the
    // mark is an overlap, and a start above it is a gap. Example: spans [0,8), [4,12) and [16,24)
    // report an overlap for the second and a gap [12,16) for the third.
    long expectedCoveragePosition = 0;

    foreach (InternalXportVariable coverageVariable in coverage)
    {
        if (coverageVariable.Position < expectedCoveragePosition)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "OverlappingColumnGeometry",
                $"Variable {coverageVariable.SourceIndex + 1} overlaps a preceding variable.",
                coverageVariable.DescriptorOffset,
                sourceIndex,
                coverageVariable.SourceIndex));
        }
        else if (coverageVariable.Position > expectedCoveragePosition)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "ColumnGeometryGap",
                $"There is an uncovered row range [{expectedCoveragePosition}, {coverageVariable.Position}).",
                coverageVariable.DescriptorOffset,
                sourceIndex,
                coverageVariable.SourceIndex));
        }

        // Taking the maximum keeps a short column nested inside a longer one from pulling the mark
        // back.
        expectedCoveragePosition = Math.Max(
            expectedCoveragePosition,
            coverageVariable.EndPosition);
    }

    // The checked subtraction cannot go negative here, because the guard at the top of this method
    // has already rejected that case.
    long observationRegion = checked(endOffset - prefix.ObservationDataOffset);

    // Uses the geometry width, so a member with gaps still divides its region by the full stride.
    InternalXportRowCountCandidate[] candidates =
        await DetermineRowCountCandidatesAsync(
            source,
            prefix.ObservationDataOffset,
            observationRegion,
            geometryRowWidth,
            cancellationToken).ConfigureAwait(false);

    // No candidates means the region is neither whole rows nor whole rows plus 1 to 79 trailing
    // spaces, which leaves no usable row count.
    if (candidates.Length == 0)
    {
        throw new InvalidDataException(
            $"XPORT member {sourceIndex + 1}'s {observationRegion:N0} observation bytes " +
            $"cannot be divided into {geometryRowWidth:N0}-byte rows plus 0 through " +
            $"79 spaces.");
    }

    long? declaredRowCount = null;
    long? exactRowCount = null;
    // The source stays not_stored unless a declared count matches or the geometry leaves only one
    // candidate.
    string rowCountSource = "not_stored";

    if (prefix.Dialect == XportDialect.Version8)
    {
        declaredRowCount = ReadOptionalV8ObservationCount(
            prefix.ObservationHeader);

        // The optional 15-digit OBSV8 count can itself be non-numeric in
        // malformed files. Retain the header bytes, report the mismatch, and
        // let the geometry decide rather than requiring the field to parse.
        if (declaredRowCount is null
            && prefix.ObservationHeader.TailDecimal is null
            && !InternalXportParser.Trim(prefix.ObservationHeader.TailBytes.AsSpan(0, 15)).IsEmpty)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "InvalidObservationCount",
                "The optional OBSV8 count is not a representable unsigned decimal; " +
                "its raw bytes were retained and bounded geometry is used.",
                prefix.ObservationHeader.Offset,
                sourceIndex,
                null));
        }

        // A declared count is used only when the geometry agrees. Candidates are ordered by
        // ascending padding, so candidates[0] holds the largest row count and candidates[^1] the
        // smallest; that is why the message prints [^1] through [0].
        if (declaredRowCount is { } declared)
        {
            foreach (InternalXportRowCountCandidate candidate in candidates)
            {
                if (candidate.RowCount == declared)
                {
                    exactRowCount = declared;
                    rowCountSource = "OBSV8 header";
                    break;
                }
            }

            if (exactRowCount is null)
            {
                diagnostics.Add(new InternalXportDiagnostic(
                    "ObservationCountConflict",
                    $"OBSV8 declares {declared:N0} rows, but bounded geometry permits " +
                    $"{candidates[^1].RowCount:N0} through {candidates[0].RowCount:N0}.",
                    prefix.ObservationHeader.Offset,
                    sourceIndex,
                    null));
            }
        }
    }

    // Without an agreeing declared count, a single candidate is unambiguous. Example: 240 bytes at
    // width 16 with no trailing spaces allow only 15 rows.
    if (exactRowCount is null && candidates.Length == 1)
    {
        exactRowCount = candidates[0].RowCount;
        rowCountSource = "unique geometry";
    }

    // Several candidates remain. Example: width 8 over 80 bytes whose last 16 are spaces yields
    // 10, 9 and 8 rows. ExactRowCount stays null, and RowCountCandidates keeps every option.
    if (exactRowCount is null)
    {
        diagnostics.Add(new InternalXportDiagnostic(
            "AmbiguousRowCount",
            $"Observation geometry permits {candidates[^1].RowCount:N0} through " +
            $"{candidates[0].RowCount:N0} rows; the default preserves the maximum.",
            prefix.ObservationDataOffset,
            sourceIndex,
            null));
    }

    return new InternalXportMember
    {
        SourceIndex = sourceIndex,
        StartOffset = prefix.StartOffset,
        EndOffset = endOffset,
        MemberHeader = prefix.MemberHeader,
        DescriptorHeader = prefix.DescriptorHeader,
        NamestrHeader = prefix.NamestrHeader,
        ObservationHeader = prefix.ObservationHeader,
        ProductIdentifier = prefix.RealHeaders.ProductIdentifier,
        ShortName = prefix.RealHeaders.ShortName,
        LongName = prefix.RealHeaders.LongName,
        Name = prefix.RealHeaders.Name,
        MemberType = prefix.RealHeaders.MemberType,
        CreatorRelease = prefix.RealHeaders.CreatorRelease,
        CreatorOperatingSystem = prefix.RealHeaders.CreatorOperatingSystem,
        Created = prefix.RealHeaders.Created,
        Modified = prefix.RealHeaders.Modified,
        Label = prefix.RealHeaders.Label,
        DatasetType = prefix.RealHeaders.DatasetType,
        DescriptorSize = prefix.DescriptorSize,
        DescriptorPaddingBytes = prefix.DescriptorPaddingBytes,
        Variables = prefix.Variables,
        LongMetadataKind = prefix.LongMetadataKind,
        LongMetadataDefinitions = prefix.LongMetadataDefinitions,
        LongMetadataPaddingBytes = prefix.LongMetadataPaddingBytes,
        ObservationDataOffset = prefix.ObservationDataOffset,
        ObservationRegionByteLength = observationRegion,
        RowWidth = geometryRowWidth,
        SequentialRowWidth = sequentialWidth,
        RowCountCandidates = candidates,
        DeclaredObservationCount = declaredRowCount,
        ExactRowCount = exactRowCount,
        RowCountSource = rowCountSource,
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray())
    };
}

/// <summary>
/// Reads the whole NAMESTR array into one rented buffer and parses it. The caller has already
/// capped the size and checked the range, so the rent is at most 64 MiB. A zero-variable member
/// returns an empty array without reading.
/// </summary>
private static async ValueTask<InternalXportVariable[]> ReadDescriptorsAsync(
    ISasDataSource source,
    long blockOffset,
    int descriptorSize,
    int variableCount,
    XportDialect dialect,
    Encoding textEncoding,
    List<InternalXportDiagnostic> diagnostics,
    CancellationToken cancellationToken)
{
    int byteLength = checked(descriptorSize * variableCount);

    if (byteLength == 0)
    {
        return [];
    }

    byte[] buffer = ArrayPool<byte>.Shared.Rent(byteLength);

    try
    {
        await source.ReadExactlyAsync(
            blockOffset,
            buffer.AsMemory(0, byteLength),
            cancellationToken).ConfigureAwait(false);

        return ParseDescriptors(
            buffer.AsSpan(0, byteLength),
            blockOffset,
            descriptorSize,
            variableCount,
            dialect,
            textEncoding,
            diagnostics,
            cancellationToken);
    }
    finally
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>
/// Decodes each fixed-size NAMESTR record from fixed big-endian offsets: type at 0, flags at 2,
/// width at 4, number at 6, name at 8 and label at 16. The format name is at 56, with width,
/// decimals and justification at 64 through 69. The informat is at 72, with width and decimals at
/// 80 and 82, and the position is at 84. Bytes from 88 on are kept raw and, in large enough
/// records, also yield the V8 long name and declared long-metadata lengths.
/// </summary>
private static InternalXportVariable[] ParseDescriptors(
    ReadOnlySpan<byte> block,
    long blockOffset,
    int descriptorSize,
    int variableCount,
    XportDialect dialect,
    Encoding textEncoding,
    List<InternalXportDiagnostic> diagnostics,
    CancellationToken cancellationToken)
{
    var variables = new InternalXportVariable[variableCount];

    for (int index = 0; index < variableCount; index++)
    {
        // Cancellation is polled once every 1,024 descriptors, at indexes 0, 1024, 2048 and so on.
        if ((index & 1023) == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        ReadOnlySpan<byte> descriptor = block.Slice(
            index * descriptorSize,
            descriptorSize);

        long descriptorOffset = checked(
            blockOffset + (long)index * descriptorSize);

        ushort storageTypeRaw = BinaryPrimitives.ReadUInt16BigEndian(descriptor);

        // Unknown storage types are kept with a diagnostic instead of rejected; for them only a
        // zero width is fatal.
        XportVariableStorageKind storageKind = storageTypeRaw switch
        {
            1 => XportVariableStorageKind.Numeric,
            2 => XportVariableStorageKind.Character,
            _ => XportVariableStorageKind.Unknown
        };

        int storedWidth = BinaryPrimitives.ReadUInt16BigEndian(
            descriptor.Slice(4));

        // A zero width cannot advance a row, so it is fatal for every storage type.
        if (storedWidth == 0)
        {
            throw new InvalidDataException(
                $"NAMESTR {index + 1} at byte {descriptorOffset} has zero storage width.");
        }

        // A numeric width outside 2 through 8 is fatal; character widths only need to be nonzero.
        if (storageKind == XportVariableStorageKind.Numeric
            && (storedWidth < 2 || storedWidth > 8))
        {
            throw new InvalidDataException(
                $"Numeric NAMESTR {index + 1} at byte {descriptorOffset} has width " +
                $"{storedWidth}; XPORT permits widths 2 through 8.");
        }

        if (storageKind == XportVariableStorageKind.Unknown)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "UnknownVariableStorageType",
                $"NAMESTR {index + 1} has unsupported storage type {storageTypeRaw}.",
                descriptorOffset,
                null,
                index));
        }

        string shortName = DecodeFixedText(
            descriptor.Slice(8, 8),
            textEncoding,
            descriptorOffset + 8);

        string shortLabel = DecodeFixedText(
            descriptor.Slice(16, 40),
            textEncoding,
            descriptorOffset + 16);

        string shortFormat = DecodeFixedText(
            descriptor.Slice(56, 8),
            textEncoding,
            descriptorOffset + 56);

        string shortInformat = DecodeFixedText(
            descriptor.Slice(72, 8),
            textEncoding,
            descriptorOffset + 72);

        string? longName = null;

        // The 32-byte long name at 88 exists only in V8 records of at least 120 bytes. A blank
        // field leaves LongName null, so the short name becomes the effective name.
        if (dialect == XportDialect.Version8 && descriptorSize >= 120)
        {
            string extendedName = DecodeFixedText(
                descriptor.Slice(88, 32),
                textEncoding,
                descriptorOffset + 88);

            longName = extendedName.Length == 0
                ? null
                : extendedName;
        }

        // The effective name and label start from the NAMESTR values, and ReadLongMetadataAsync
        // may overwrite them later.
        string effectiveName = longName ?? shortName;

        if (effectiveName.Length == 0)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "BlankVariableName",
                $"NAMESTR {index + 1} has no decoded variable name.",
                descriptorOffset,
                null,
                index));
        }

        variables[index] = new InternalXportVariable
        {
            SourceIndex = index,
            DescriptorOffset = descriptorOffset,
            VariableNumberRaw = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(6)),
            StorageTypeRaw = storageTypeRaw,
            StorageKind = storageKind,
            HashOrFlagsRaw = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(2)),
            StoredWidth = storedWidth,
            Position = BinaryPrimitives.ReadUInt32BigEndian(
                descriptor.Slice(84)),
            ShortName = shortName,
            LongName = longName,
            EffectiveName = effectiveName,
            ShortLabel = shortLabel,
            EffectiveLabel = shortLabel,
            ShortFormat = shortFormat,
            FormatWidth = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(64)),
            FormatDecimals = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(66)),
            JustificationRaw = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(68)),
            UnknownWord70Raw = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(70)),
            ShortInformat = shortInformat,
            InformatWidth = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(80)),
            InformatDecimals = BinaryPrimitives.ReadUInt16BigEndian(
                descriptor.Slice(82)),
            DeclaredLabelByteLength = descriptorSize >= 122
                ? BinaryPrimitives.ReadUInt16BigEndian(
                    descriptor.Slice(120))
                : null,
            DeclaredLongFormatByteLength = descriptorSize >= 124
                ? BinaryPrimitives.ReadUInt16BigEndian(
                    descriptor.Slice(122))
                : null,
            DeclaredLongInformatByteLength = descriptorSize >= 126
                ? BinaryPrimitives.ReadUInt16BigEndian(
                    descriptor.Slice(124))
                : null,
            DescriptorExtensionByteLength = Math.Max(0, descriptorSize - 88),
            DescriptorSuffixBytes = descriptor.Slice(88).ToArray()
        };
    }

    return variables;
}

/// <summary>
/// Reads a LABELV8 or LABELV9 block starting at headerOffset. Definitions are packed back to back
/// with no per-definition alignment. Each one is a header of 16-bit big-endian words (variable
/// number, name length and label length, plus format and informat lengths for LABELV9) followed by
/// its texts. A definition overrides the referenced variable's effective name and label, and for
/// LABELV9 its long format descriptions. The block ends with space padding to a record boundary,
/// whose offset is returned as the next header offset.
/// </summary>
private static async ValueTask<LongMetadataResult> ReadLongMetadataAsync(
    ISasDataSource source,
    long headerOffset,
    InternalXportHeaderRecord header,
    InternalXportVariable[] variables,
    Encoding textEncoding,
    List<InternalXportDiagnostic> diagnostics,
    CancellationToken cancellationToken)
{
    XportLongMetadataKind kind = header.Name switch
    {
        "LABELV8" => XportLongMetadataKind.LabelV8,
        "LABELV9" => XportLongMetadataKind.LabelV9,
        _ => throw new InvalidDataException(
            "Unexpected long-metadata header " + header.Name + ".")
    };

    // The count may not exceed the number of variables, which also bounds the size of the
    // definitions array allocated below.
    long? declaredDefinitionCount = header.TailDecimal;

    if (declaredDefinitionCount is null
        || declaredDefinitionCount.Value < 0
        || declaredDefinitionCount.Value > variables.Length
        || declaredDefinitionCount.Value > MaximumVariableCount)
    {
        throw new InvalidDataException(
            $"{header.Name} at byte {headerOffset} declares invalid definition count " +
            $"{declaredDefinitionCount?.ToString(CultureInfo.InvariantCulture) ?? "blank"}.");
    }

    int count = checked((int)declaredDefinitionCount.Value);
    var definitions = new InternalXportLabelDefinition[count];

    long cursor = checked(headerOffset + PhysicalRecordLength);
    long payloadBytes = 0;

    // LABELV8 definition headers are three words (6 bytes) and LABELV9 headers five words (10
    // bytes). One small array is reused for every definition.
    int wordByteLength = kind == XportLongMetadataKind.LabelV8 ? 6 : 10;
    byte[] words = new byte[wordByteLength];

    for (int index = 0; index < count; index++)
    {
        cancellationToken.ThrowIfCancellationRequested();

        long definitionOffset = cursor;

        EnsureSourceRange(
            source,
            cursor,
            wordByteLength,
            header.Name + " definition header");

        await source.ReadExactlyAsync(
            cursor,
            words,
            cancellationToken).ConfigureAwait(false);

        cursor = checked(cursor + wordByteLength);

        int variableNumber = BinaryPrimitives.ReadUInt16BigEndian(words);
        int nameLength = BinaryPrimitives.ReadUInt16BigEndian(words.AsSpan(2));
        int labelLength = BinaryPrimitives.ReadUInt16BigEndian(words.AsSpan(4));
        int formatLength = kind == XportLongMetadataKind.LabelV9
            ? BinaryPrimitives.ReadUInt16BigEndian(words.AsSpan(6))
            : 0;
        int informatLength = kind == XportLongMetadataKind.LabelV9
            ? BinaryPrimitives.ReadUInt16BigEndian(words.AsSpan(8))
            : 0;

        // Variable numbers are 1-based, so 1 selects variables[0].
        if (variableNumber < 1 || variableNumber > variables.Length)
        {
            throw new InvalidDataException(
                $"{header.Name} definition {index + 1} at byte {definitionOffset} " +
                $"references variable {variableNumber}, outside 1..{variables.Length}.");
        }

        long textLength = checked(
            (long)nameLength
            + labelLength
            + formatLength
            + informatLength);

        // Each definition adds its header plus its text to the total. Example: a LABELV8
        // definition with a 5-byte name and a 12-byte label adds 6 + 17 = 23 bytes, and the next
        // definition starts 23 bytes later.
        payloadBytes = checked(payloadBytes + wordByteLength + textLength);

        if (payloadBytes > MaximumLongMetadataBytes)
        {
            throw new InvalidDataException(
                $"{header.Name} exceeds the {MaximumLongMetadataBytes:N0}-byte " +
                "safety limit.");
        }

        // Each text is range-checked against the input before its buffer is rented, and the cursor
        // advances by the declared length, not by the decoded string length.
        string name = await ReadDecodedTextAsync(
            source,
            cursor,
            nameLength,
            textEncoding,
            cancellationToken).ConfigureAwait(false);

        cursor = checked(cursor + nameLength);

        string label = await ReadDecodedTextAsync(
            source,
            cursor,
            labelLength,
            textEncoding,
            cancellationToken).ConfigureAwait(false);

        cursor = checked(cursor + labelLength);

        string? format = null;
        string? informat = null;

        if (kind == XportLongMetadataKind.LabelV9)
        {
            format = await ReadDecodedTextAsync(
                source,
                cursor,
                formatLength,
                textEncoding,
                cancellationToken).ConfigureAwait(false);

            cursor = checked(cursor + formatLength);

            informat = await ReadDecodedTextAsync(
                source,
                cursor,
                informatLength,
                textEncoding,
                cancellationToken).ConfigureAwait(false);

            cursor = checked(cursor + informatLength);
        }

        var definition = new InternalXportLabelDefinition
        {
            SourceIndex = index,
            AbsoluteOffset = definitionOffset,
            VariableNumber = variableNumber,
            NameByteLength = nameLength,
            LabelByteLength = labelLength,
            FormatDescriptionByteLength = formatLength,
            InformatDescriptionByteLength = informatLength,
            Name = name,
            Label = label,
            FormatDescription = format,
            InformatDescription = informat
        };

        definitions[index] = definition;

        InternalXportVariable variable = variables[variableNumber - 1];

        // Duplicates are allowed: the later definition replaces the earlier one, and a diagnostic
        // records the repeat.
        if (variable.LongMetadataDefinition is not null)
        {
            diagnostics.Add(new InternalXportDiagnostic(
                "DuplicateLongMetadataDefinition",
                $"{header.Name} defines variable {variableNumber} more than once; " +
                "the last source-order definition is effective.",
                definitionOffset,
                null,
                variableNumber - 1));
        }

        variable.LongMetadataDefinition = definition;

        // An empty long name or label keeps the value taken from NAMESTR.
        if (name.Length != 0)
        {
            variable.EffectiveName = name;
        }

        if (label.Length != 0)
        {
            variable.EffectiveLabel = label;
        }

        // LABELV9 descriptions are stored even when their text is empty, while LABELV8 leaves them
        // untouched.
        if (kind == XportLongMetadataKind.LabelV9)
        {
            variable.LongFormatDescription = format;
            variable.LongInformatDescription = informat;
        }
    }

    // Example: a block ending at 2,103 aligns to 2,160, so 57 spaces must follow before the OBSV8
    // header.
    long unpadded = cursor;
    long aligned = AlignRecord(unpadded);
    int padding = checked((int)(aligned - unpadded));

    await RequireSpacePaddingAsync(
        source,
        unpadded,
        padding,
        header.Name,
        cancellationToken).ConfigureAwait(false);

    return new LongMetadataResult(
        kind,
        definitions,
        padding,
        aligned);
}

/// <summary>
/// Lists every row count that fits byteLength at the given width, allowing 0 to 79 trailing space
/// bytes as final-record padding. Only the last 79 bytes are read, to count the trailing spaces.
/// Each padding amount up to that count that leaves a multiple of rowWidth yields a candidate.
/// Candidates come out in ascending padding order, so their row counts descend.
/// </summary>
private static async ValueTask<InternalXportRowCountCandidate[]> DetermineRowCountCandidatesAsync(
    ISasDataSource source,
    long dataOffset,
    long byteLength,
    long rowWidth,
    CancellationToken cancellationToken)
{
    // A zero-width row occupies no bytes, so the region may hold only space padding shorter than
    // one record. It yields exactly one candidate: zero rows.
    if (rowWidth == 0)
    {
        if (byteLength > 79)
        {
            throw new InvalidDataException(
                "A zero-variable XPORT member has more than one record of " +
                "observation padding.");
        }

        await RequireSpacePaddingAsync(
            source,
            dataOffset,
            checked((int)byteLength),
            "zero-variable observation",
            cancellationToken).ConfigureAwait(false);

        return [
            new InternalXportRowCountCandidate(
                0,
                checked((int)byteLength))
        ];
    }

    // Padding never fills a whole record, so at most 79 trailing bytes matter. A region shorter
    // than 79 bytes is read in full.
    int tailLength = checked((int)Math.Min(79, byteLength));
    int trailingSpaces = 0;

    if (tailLength != 0)
    {
        byte[] tail = ArrayPool<byte>.Shared.Rent(tailLength);

        try
        {
            await source.ReadExactlyAsync(
                checked(dataOffset + byteLength - tailLength),
                tail.AsMemory(0, tailLength),
                cancellationToken).ConfigureAwait(false);

            // Counts consecutive spaces back from the end and stops at the first non-space byte.
            for (int i = tailLength - 1;
                i >= 0 && tail[i] == (byte)' ';
                i--)
            {
                trailingSpaces++;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(tail);
        }
    }

    var candidates = new List<InternalXportRowCountCandidate>(4);
    int maximumPadding = Math.Min(79, trailingSpaces);

    for (int padding = 0; padding <= maximumPadding; padding++)
    {
        long dataLength = byteLength - padding;

        // Example: 250 bytes at width 16 with 10 trailing spaces. Padding 0 leaves 250, which is
        // not divisible by 16. Padding 10 leaves 240, giving 15 rows with 10 bytes of padding.
        if (dataLength % rowWidth == 0)
        {
            candidates.Add(
                new InternalXportRowCountCandidate(
                    dataLength / rowWidth,
                    padding));
        }
    }

    return candidates.ToArray();
}

/// <summary>
/// Reads the two library real-header records at bytes 80 through 239 in one read. The first holds
/// five eight-byte text fields at 80, 88, 96, 104 and 112 and the created timestamp at 144. The
/// second begins with the modified timestamp at 160. The absolute offsets passed along are used
/// only in error messages.
/// </summary>
private static async ValueTask<LibraryRealHeaders> ReadLibraryRealHeadersAsync(
    ISasDataSource source,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    CancellationToken cancellationToken)
{
    byte[] buffer = ArrayPool<byte>.Shared.Rent(160);

    try
    {
        await source.ReadExactlyAsync(
            PhysicalRecordLength,
            buffer.AsMemory(0, 160),
            cancellationToken).ConfigureAwait(false);

        ReadOnlySpan<byte> first = buffer.AsSpan(0, PhysicalRecordLength);
        ReadOnlySpan<byte> second = buffer.AsSpan(PhysicalRecordLength, PhysicalRecordLength);

        return new LibraryRealHeaders(
            DecodeFixedText(first.Slice(0, 8), textEncoding, 80),
            DecodeFixedText(first.Slice(8, 8), textEncoding, 88),
            DecodeFixedText(first.Slice(16, 8), textEncoding, 96),
            DecodeFixedText(first.Slice(24, 8), textEncoding, 104),
            DecodeFixedText(first.Slice(32, 8), textEncoding, 112),
            ParseTimestamp(
                first.Slice(64, 16),
                textEncoding,
                twoDigitYearWindowStart,
                144),
            ParseTimestamp(
                second.Slice(0, 16),
                textEncoding,
                twoDigitYearWindowStart,
                160));
    }
    finally
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>
/// Reads a member's two real-header records starting at offset. V5 has an 8-byte name at 8, with
/// type, release and system at 16, 24 and 32. V8 widens the name to 32 bytes and shifts those three
/// fields to 40, 48 and 56. Timestamps, label and dataset type sit at the same places in both
/// dialects.
/// </summary>
private static async ValueTask<MemberRealHeaders> ReadMemberRealHeadersAsync(
    ISasDataSource source,
    long offset,
    XportDialect dialect,
    Encoding textEncoding,
    int twoDigitYearWindowStart,
    CancellationToken cancellationToken)
{
    byte[] buffer = ArrayPool<byte>.Shared.Rent(160);

    try
    {
        await source.ReadExactlyAsync(
            offset,
            buffer.AsMemory(0, 160),
            cancellationToken).ConfigureAwait(false);

        ReadOnlySpan<byte> first = buffer.AsSpan(0, PhysicalRecordLength);
        ReadOnlySpan<byte> second = buffer.AsSpan(PhysicalRecordLength, PhysicalRecordLength);

        bool isVersion5 = dialect == XportDialect.Version5;
        ReadOnlySpan<byte> nameField = isVersion5
            ? first.Slice(8, 8)
            : first.Slice(8, 32);
        ReadOnlySpan<byte> memberTypeField = isVersion5
            ? first.Slice(16, 8)
            : first.Slice(40, 8);
        ReadOnlySpan<byte> releaseField = isVersion5
            ? first.Slice(24, 8)
            : first.Slice(48, 8);
        ReadOnlySpan<byte> operatingSystemField = isVersion5
            ? first.Slice(32, 8)
            : first.Slice(56, 8);

        // ShortName is always the first eight name bytes. For V8, LongName is set only when the
        // full name differs from them: a ten-character name gets a distinct LongName, while a
        // six-character one leaves it null.
        string shortName = DecodeFixedText(
            first.Slice(8, 8),
            textEncoding,
            offset + 8);
        string name = DecodeFixedText(
            nameField,
            textEncoding,
            offset + 8);
        string? longName = dialect == XportDialect.Version8 &&
            !string.Equals(
                name,
                shortName,
                StringComparison.Ordinal)
                ? name
                : null;

        return new MemberRealHeaders(
            DecodeFixedText(first.Slice(0, 8), textEncoding, offset),
            shortName,
            longName,
            name,
            DecodeFixedText(
                memberTypeField,
                textEncoding,
                offset + (isVersion5 ? 16 : 40)),
            DecodeFixedText(
                releaseField,
                textEncoding,
                offset + (isVersion5 ? 24 : 48)),
            DecodeFixedText(
                operatingSystemField,
                textEncoding,
                offset + (isVersion5 ? 32 : 56)),
            ParseTimestamp(
                first.Slice(64, 16),
                textEncoding,
                twoDigitYearWindowStart,
                offset + 64),
            ParseTimestamp(
                second.Slice(0, 16),
                textEncoding,
                twoDigitYearWindowStart,
                offset + 80),
            DecodeFixedText(
                second.Slice(32, 40),
                textEncoding,
                offset + 112),
            DecodeFixedText(
                second.Slice(72, 8),
                textEncoding,
                offset + 152));
    }
    finally
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>
/// Range-checks and reads one 80-byte record at offset and parses it as a header. A truncated
/// input, a bad envelope and an unknown name all raise InvalidDataException.
/// </summary>
private static async ValueTask<InternalXportHeaderRecord> ReadHeaderAsync(
    ISasDataSource source,
    long offset,
    CancellationToken cancellationToken)
{
    EnsureSourceRange(
        source,
        offset,
        PhysicalRecordLength,
        "header record");

    byte[] buffer = ArrayPool<byte>.Shared.Rent(PhysicalRecordLength);

    try
    {
        await source.ReadExactlyAsync(
            offset,
            buffer.AsMemory(0, PhysicalRecordLength),
            cancellationToken).ConfigureAwait(false);

        return ParseHeader(
            buffer.AsSpan(0, PhysicalRecordLength),
            offset);
    }
    finally
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>
/// Validates the envelope and the name, then extracts the numeric fields and the tail. Bytes 48
/// through 77 are six 5-byte decimal fields, which are also kept raw as a 30-byte tail. Bytes 78
/// and 79 are the suffix checked for spaces.
/// </summary>
private static InternalXportHeaderRecord ParseHeader(
    ReadOnlySpan<byte> record,
    long offset)
{
    if (!HasHeaderEnvelope(record))
    {
        throw new InvalidDataException(
            $"Invalid XPORT header envelope at byte {offset}.");
    }

    // The ASCII text is only compared with fixed names, so any non-ASCII byte simply fails the
    // match and leads to the exception below.
    string rawName = Encoding.ASCII.GetString(record.Slice(20, 8));

    // Header names are space padded to eight bytes.
    string name = rawName switch
    {
        "LIBRARY " => "LIBRARY",
        "MEMBER  " => "MEMBER",
        "DSCRPTR " => "DSCRPTR",
        "NAMESTR " => "NAMESTR",
        "OBS     " => "OBS",
        "LIBV8   " => "LIBV8",
        "MEMBV8  " => "MEMBV8",
        "DSCPTV8 " => "DSCPTV8",
        "NAMSTV8 " => "NAMSTV8",
        "OBSV8   " => "OBSV8",
        "LABELV8 " => "LABELV8",
        "LABELV9 " => "LABELV9",
        _ => throw new InvalidDataException(
            $"Invalid eight-byte XPORT header name at byte {offset + 20}.")
    };

    var numeric = new long?[6];

    for (int index = 0; index < numeric.Length; index++)
    {
        // OBSV8 carries free-form digits here, so its fields are parsed
        // leniently; all other headers require decimal or blank fields.
        numeric[index] = name == "OBSV8"
            ? ParseTailDecimal(record.Slice(48 + index * 5, 5))
            : ParseUnsignedDecimal(
                record.Slice(48 + index * 5, 5),
                allowBlank: true,
                offset + 48 + index * 5);
    }

    ReadOnlySpan<byte> tail = record.Slice(48, 30);
    byte[] tailBytes = tail.ToArray();

    // TailDecimal reads the tail as one number. It is strict over all 30 bytes for
    // LABELV8/LABELV9, lenient over the first 15 bytes for OBSV8 and lenient over all 30 bytes for
    // other headers, where anything other than a number gives null.
    long? tailDecimal = name switch
    {
        // LABELV8/LABELV9 headers must state their definition count.
        "LABELV8" or "LABELV9" => ParseUnsignedDecimal(
            tailBytes,
            allowBlank: false,
            offset + 48),
        "OBSV8" => ParseTailDecimal(tailBytes.AsSpan(0, 15)),
        _ => ParseTailDecimal(tailBytes)
    };

    return new InternalXportHeaderRecord
    {
        Offset = offset,
        Name = name,
        NumericFields = numeric,
        TailDecimal = tailDecimal,
        TailBytes = tailBytes,
        HasCanonicalSuffix = record[78] == (byte)' '
            && record[79] == (byte)' '
    };
}

/// <summary>
/// True only for a full 80-byte record whose first 20 bytes and bytes 28 through 47 match the fixed
/// prefix and marker. The name bytes are not checked here.
/// </summary>
private static bool HasHeaderEnvelope(ReadOnlySpan<byte> record)
{
    return record.Length == PhysicalRecordLength
        && record.Slice(0, 20).SequenceEqual(HeaderPrefix)
        && record.Slice(28, 20).SequenceEqual(HeaderMarker);
}

private static void RequireHeaderName(
    InternalXportHeaderRecord header,
    string expected)
{
    if (!string.Equals(header.Name, expected, StringComparison.Ordinal))
    {
        throw new InvalidDataException(
            $"Expected XPORT {expected} header at byte {header.Offset}; " +
            $"found {header.Name}.");
    }
}

/// <summary>
/// Parses space-trimmed ASCII digits into a long. Any other byte, including a space between digits,
/// throws, and so does overflow. A blank field returns null only when allowBlank is set. Example: "
/// 140" gives 140, while "1 4" throws.
/// </summary>
private static long? ParseUnsignedDecimal(
    ReadOnlySpan<byte> source,
    bool allowBlank,
    long absoluteOffset)
{
    ReadOnlySpan<byte> trimmed = Trim(source);

    if (trimmed.Length == 0)
    {
        return allowBlank
            ? null
            : throw new InvalidDataException(
                $"Blank XPORT decimal field at byte {absoluteOffset}.");
    }

    long value = 0;

    foreach (byte digit in trimmed)
    {
        if (digit < (byte)'0' || digit > (byte)'9')
        {
            throw new InvalidDataException(
                $"Invalid XPORT decimal byte 0x{digit:x2} at byte {absoluteOffset}.");
        }

        try
        {
            value = checked(value * 10 + (digit - '0'));
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException(
                $"XPORT decimal field at byte {absoluteOffset} exceeds Int64.",
                exception);
        }
    }

    return value;
}

/// <summary>
/// Follows the same digit rule as ParseUnsignedDecimal, but blank, non-digit or overflowing input
/// returns null instead of throwing. Example: a run of twenty nines overflows a long and gives
/// null.
/// </summary>
private static long? ParseTailDecimal(ReadOnlySpan<byte> source)
{
    ReadOnlySpan<byte> trimmed = Trim(source);

    if (trimmed.Length == 0)
    {
        return null;
    }

    long value = 0;

    foreach (byte digit in trimmed)
    {
        if (digit < (byte)'0' || digit > (byte)'9')
        {
            return null;
        }

        try
        {
            value = checked(value * 10 + (digit - '0'));
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    return value;
}

/// <summary>
/// Returns null when every tail byte is ASCII '0'. Otherwise it parses the first 15 bytes
/// leniently, which also gives null when they are blank or not all digits.
/// </summary>
private static long? ReadOptionalV8ObservationCount(
    InternalXportHeaderRecord header)
{
    ReadOnlySpan<byte> tail = header.TailBytes;
    bool blank = true;

    foreach (byte value in tail)
    {
        blank &= value == (byte)'0';
    }

    return blank
        ? null
        : ParseTailDecimal(tail.Slice(0, 15));
}

/// <summary>
/// Parses a 16-character text laid out as two-digit day, three-letter month, two-digit year, then
/// hour, minute and second separated by colons. Text that fails the shape check, or whose numbers
/// do not parse, keeps its raw string with no DateTime, and an empty field keeps no raw string
/// either. Two-digit years map into the 100-year window that starts at windowStart.
/// </summary>
private static InternalXportTimestamp ParseTimestamp(
    ReadOnlySpan<byte> source,
    Encoding textEncoding,
    int windowStart,
    long absoluteOffset)
{
    string raw = DecodeFixedText(
        source,
        textEncoding,
        absoluteOffset);

    // The shape check requires length 16, a byte from 'A' through 'z' at 2 where the month starts,
    // and colons at 7, 10 and 13.
    if (raw.Length != 16
        || raw[2] < 'A'
        || raw[2] > 'z'
        || raw[7] != ':'
        || raw[10] != ':'
        || raw[13] != ':')
    {
        return new InternalXportTimestamp(
            raw.Length == 0 ? null : raw,
            null);
    }

    // NumberStyles.None rejects signs and whitespace, so each pair must be exactly two digits.
    if (!int.TryParse(
            raw.AsSpan(0, 2),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int day)
        || !int.TryParse(
            raw.AsSpan(5, 2),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int shortYear)
        || !int.TryParse(
            raw.AsSpan(8, 2),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int hour)
        || !int.TryParse(
            raw.AsSpan(11, 2),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int minute)
        || !int.TryParse(
            raw.AsSpan(14, 2),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int second))
    {
        return new InternalXportTimestamp(raw, null);
    }

    string monthText = raw.Substring(2, 3).ToUpperInvariant();

    // An unknown month maps to 0, which DateTime rejects below, leaving the parsed value null.
    int month = monthText switch
    {
        "JAN" => 1,
        "FEB" => 2,
        "MAR" => 3,
        "APR" => 4,
        "MAY" => 5,
        "JUN" => 6,
        "JUL" => 7,
        "AUG" => 8,
        "SEP" => 9,
        "OCT" => 10,
        "NOV" => 11,
        "DEC" => 12,
        _ => 0
    };

    // Example with windowStart 1960: the century is 1900. A two-digit year of 45 gives 1945, which
    // is below 1960 and so becomes 2045, while 72 stays 1972.
    int century = windowStart - (windowStart % 100);
    int year = century + shortYear;

    if (year < windowStart)
    {
        year += 100;
    }

    // DateTime raises ArgumentOutOfRangeException for an out-of-range day, hour, minute or second,
    // or for month 0. The exception is caught so the raw text survives.
    try
    {
        return new InternalXportTimestamp(
            raw,
            new DateTime(
                year,
                month,
                day,
                hour,
                minute,
                second,
                DateTimeKind.Unspecified));
    }
    catch (ArgumentOutOfRangeException)
    {
        return new InternalXportTimestamp(raw, null);
    }
}

/// <summary>
/// Drops trailing NUL and space bytes, keeps leading spaces, and decodes with the configured
/// encoding. A DecoderFallbackException, which arises when the encoding's fallback throws, is
/// rewrapped with the absolute offset.
/// </summary>
private static string DecodeFixedText(
    ReadOnlySpan<byte> source,
    Encoding textEncoding,
    long absoluteOffset)
{
    try
    {
        return textEncoding.GetString(TrimEnd(source));
    }
    catch (DecoderFallbackException exception)
    {
        throw new InvalidDataException(
            $"XPORT text at byte {absoluteOffset} cannot be decoded as " +
            $"{textEncoding.WebName}.",
            exception);
    }
}

/// <summary>
/// Reads and decodes one variable-length long-metadata text. A zero length returns an empty string
/// without a range check or a read.
/// </summary>
private static async ValueTask<string> ReadDecodedTextAsync(
    ISasDataSource source,
    long offset,
    int length,
    Encoding textEncoding,
    CancellationToken cancellationToken)
{
    if (length == 0)
    {
        return string.Empty;
    }

    EnsureSourceRange(
        source,
        offset,
        length,
        "long metadata text");

    byte[] buffer = ArrayPool<byte>.Shared.Rent(length);

    try
    {
        await source.ReadExactlyAsync(
            offset,
            buffer.AsMemory(0, length),
            cancellationToken).ConfigureAwait(false);

        return DecodeFixedText(
            buffer.AsSpan(0, length),
            textEncoding,
            offset);
    }
    finally
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>
/// Confirms that length bytes at offset are all ASCII spaces and throws InvalidDataException at the
/// first other byte. Probing callers such as TryCountedBoundaryAsync catch that exception to reject
/// a layout.
/// </summary>
private static async ValueTask RequireSpacePaddingAsync(
    ISasDataSource source,
    long offset,
    int length,
    string region,
    CancellationToken cancellationToken)
{
    if (length == 0)
    {
        return;
    }

    EnsureSourceRange(
        source,
        offset,
        length,
        region + " padding");

    byte[] buffer = ArrayPool<byte>.Shared.Rent(length);

    try
    {
        await source.ReadExactlyAsync(
            offset,
            buffer.AsMemory(0, length),
            cancellationToken).ConfigureAwait(false);

        for (int index = 0; index < length; index++)
        {
            if (buffer[index] != (byte)' ')
            {
                throw new InvalidDataException(
                    $"{region} padding contains 0x{buffer[index]:x2} at byte " +
                    $"{offset + index}; XPORT structural padding must be ASCII spaces.");
            }
        }
    }
    finally
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }
}

/// <summary>
/// Adds a NoncanonicalHeaderSuffix diagnostic, pointing at byte 78 of the header, when the header's
/// last two bytes are not both spaces.
/// </summary>
private static void AddSuffixDiagnostic(
    InternalXportHeaderRecord header,
    List<InternalXportDiagnostic> diagnostics,
    int? memberIndex)
{
    if (!header.HasCanonicalSuffix)
    {
        diagnostics.Add(new InternalXportDiagnostic(
            "NoncanonicalHeaderSuffix",
            $"The {header.Name} header's final two bytes are not ASCII spaces.",
            header.Offset + 78,
            memberIndex,
            null));
    }
}

/// <summary>
/// Rounds up to the next multiple of 80 and returns aligned offsets unchanged. Example: 890 becomes
/// 960, while 960 stays 960.
/// </summary>
private static long AlignRecord(long offset)
{
    long remainder = offset % PhysicalRecordLength;

    return remainder == 0
        ? offset
        : checked(offset + PhysicalRecordLength - remainder);
}

private static void EnsureSourceRange(
    ISasDataSource source,
    long offset,
    long length,
    string region)
{
    // Written as length > Length - offset instead of offset + length > Length, so a huge length
    // cannot overflow the comparison.
    if (offset < 0
        || length < 0
        || offset > source.Length
        || length > source.Length - offset)
    {
        throw new InvalidDataException(
            $"The XPORT {region} range [{offset}, {offset + length}) " +
            $"escapes the {source.Length}-byte input.");
    }
}

/// <summary>
/// Strips ASCII spaces from both ends; unlike TrimEnd, it does not strip NUL bytes.
/// </summary>
private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> source)
{
    int start = 0;
    int end = source.Length;

    while (start < end && source[start] == (byte)' ')
    {
        start++;
    }

    while (end > start && source[end - 1] == (byte)' ')
    {
        end--;
    }

    return source[start..end];
}

/// <summary>
/// Strips only trailing NUL and space bytes; leading bytes are kept.
/// </summary>
private static ReadOnlySpan<byte> TrimEnd(ReadOnlySpan<byte> source)
{
    int length = source.Length;

    while (length > 0
        && (source[length - 1] == 0
            || source[length - 1] == (byte)' '))
    {
        length--;
    }

    return source[..length];
}

/// <summary>
/// The absolute offset of a record whose envelope and name match a member header, together with the
/// dialect that name implies.
/// </summary>
private readonly record struct CandidateOffset(
    long Offset,
    XportDialect Dialect);

/// <summary>
/// Decoded fields of the two library real-header records.
/// </summary>
private sealed record LibraryRealHeaders(
    string FirstProductIdentifier,
    string SecondProductIdentifier,
    string LibraryIdentifier,
    string CreatorRelease,
    string CreatorOperatingSystem,
    InternalXportTimestamp Created,
    InternalXportTimestamp Modified);

/// <summary>
/// Decoded fields of a member's two real-header records. Name is the full decoded name for the
/// dialect, and LongName is non-null only for V8 names that differ from their first eight bytes.
/// </summary>
private sealed record MemberRealHeaders(
    string ProductIdentifier,
    string ShortName,
    string? LongName,
    string Name,
    string MemberType,
    string CreatorRelease,
    string CreatorOperatingSystem,
    InternalXportTimestamp Created,
    InternalXportTimestamp Modified,
    string Label,
    string DatasetType);

/// <summary>
/// The result of ReadLongMetadataAsync: the parsed definitions, the padding after them and the
/// record-aligned offset where the OBSV8 header is expected.
/// </summary>
private sealed record LongMetadataResult(
    XportLongMetadataKind Kind,
    InternalXportLabelDefinition[] Definitions,
    int PaddingBytes,
    long NextHeaderOffset);

/// <summary>
/// Everything known about a member before its end offset is found: headers, descriptors, long
/// metadata and where observation data starts. FindMemberPrefixesAsync builds these in file order,
/// and FinalizeMemberAsync turns each one into an InternalXportMember.
/// </summary>
private sealed record MemberPrefix(
    long StartOffset,
    XportDialect Dialect,
    InternalXportHeaderRecord MemberHeader,
    InternalXportHeaderRecord DescriptorHeader,
    InternalXportHeaderRecord NamestrHeader,
    InternalXportHeaderRecord ObservationHeader,
    MemberRealHeaders RealHeaders,
    int DescriptorSize,
    int DescriptorPaddingBytes,
    InternalXportVariable[] Variables,
    XportLongMetadataKind LongMetadataKind,
    InternalXportLabelDefinition[] LongMetadataDefinitions,
    int LongMetadataPaddingBytes,
    long ObservationDataOffset,
    List<InternalXportDiagnostic> Diagnostics);
}
