/*
 * Detects and decompresses gzip, bzip2, xz and Zstandard envelopes read from an ISasDataSource
 * into an output stream, enforcing the size, working-memory and metadata limits in RReaderOptions.
 * IdentifyAsync sniffs magic bytes, and DecompressAsync dispatches on the result, sharing one
 * pooled buffer across every copy path. Gzip members are parsed and inflated here, with CRC and
 * length checks. Xz streams are located by walking footers and indexes backward from the end of
 * the source, then decoded forward, and each block's check is verified by re-reading the output,
 * so the output must be seekable and readable. Zstandard frames are pre-scanned for length and
 * window before decoding, and concatenated members are accepted for every format.
 */
using SharpCompress.Compressors.ZStandard;
using SharpCompress.Compressors.ZStandard.Unsafe;
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.BZip2;
namespace Renbetra.Sasquatch.Internal;
using Stream = System.IO.Stream;
using CrcT = ICSharpCode.SharpZipLib.Checksum.Crc32;
using ZlibInflater = ICSharpCode.SharpZipLib.Zip.Compression.Inflater;
/// <summary>Decompresses complete R envelopes while enforcing stage-specific budgets and bounded working memory.</summary>
internal static class RCompressionSource {
  /// <summary>
  /// Size of each rented buffer and of every read or inflate chunk; pooled arrays may be larger, so
  /// the code always slices to this length.
  /// </summary>
  private const int BufferSize = 65_536;
  internal static async ValueTask<RCompression> IdentifyAsync(ISasDataSource source, CancellationToken token) {
    // Reads at most six bytes. A shorter source gives a shorter header, which fails the exact xz
    // comparison and skips the Zstandard test when it is under four bytes.
    var header = new byte[Math.Min(6L, source.Length)];
    await source.ReadExactlyAsync(0L, header, token).ConfigureAwait(false);
    // Gzip members begin with the ID bytes 0x1F 0x8B.
    if (header.AsSpan().StartsWith(new byte[] { 31, 139 })) return RCompression.Gzip;
    if (header.AsSpan().StartsWith("BZh"u8)) return RCompression.Bzip2;
    // Exact six-byte xz stream header magic; SequenceEqual also requires the header to be six
    // bytes long.
    if (header.AsSpan().SequenceEqual(new byte[] { 253, 55, 122, 88, 90, 0 })) return RCompression.Xz;
    if (header.Length >= 4) {
      var value = BinaryPrimitives.ReadUInt32LittleEndian(header);
      // The first value is the Zstandard frame magic read little-endian. The mask matches the
      // sixteen skippable-frame magics 0x184D2A50 through 0x184D2A5F, so a source that opens with
      // a skippable frame also counts as Zstandard.
      if (value == 0xFD2FB528 || (value & 0xFFFFFFF0) == 0x184D2A50) return RCompression.Zstandard;
    }
    return RCompression.None;
  }
  /// <summary>
  /// Writes the decoded bytes at the output's current position. SharpZipLib and SharpCompress
  /// exceptions become InvalidDataException, unless the exception is the one the progress reporter
  /// captured from the caller's callback.
  /// </summary>
  internal static async ValueTask DecompressAsync(ISasDataSource source, Stream output, RCompression compression,
      RReaderOptions options, IProgress<RProgress>? progress, CancellationToken token) {
    var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
    // Progress is measured in compressed source bytes, not in decoded bytes.
    var reporting = progress == null ? null : new RProgressReporter(progress, RProgressPhase.Decompressing, source.Length);
    try {
      reporting?.Report(0);
      if (compression == RCompression.Gzip) {
        await GzipAsync(source, output, options, buffer, reporting, token).ConfigureAwait(false);
      } else if (compression == RCompression.Xz) {
        // The whole index chain is validated first, so metadata and dictionary budgets are
        // enforced before any decoder runs.
        var members = await XzIndexAsync(source, options, token).ConfigureAwait(false);
        foreach (var member in members) {
          // Remembered so the member's decoded length can be measured and CheckXzOutputAsync can
          // re-read exactly this member's output.
          var memberOutputStart = output.Position;
          using var input = new RSourceStream(source, member.Start, member.Length);
          using var decoder = new SharpCompress.Compressors.Xz.XZStream(input);
          // Passing member.Start turns the member-relative position of input into an absolute
          // source offset for progress.
          await CopyAsync(decoder, output, options.MaximumDecompressedBytes, buffer, input, member.Start, reporting, token).ConfigureAwait(false);
          // The decoder must consume exactly the member's bytes and yield exactly the expanded
          // total summed from its index.
          if (input.Position != input.Length || output.Position - memberOutputStart != member.Expanded)
            throw new InvalidDataException("XZ index lengths disagree with decoded bytes.");
          await CheckXzOutputAsync(source, output, memberOutputStart, member, buffer, token).ConfigureAwait(false);
        }
      } else {
        // Bzip2 members and Zstandard frames share this loop, and each pass consumes one member
        // starting at input.Position.
        using var input = new RSourceStream(source, 0, source.Length);
        while (input.Position < input.Length) {
          token.ThrowIfCancellationRequested();
          if (compression == RCompression.Bzip2) {
            var magic = new byte[4];
            await source.ReadExactlyAsync(input.Position, magic, token).ConfigureAwait(false);
            // The fourth byte must be an ASCII digit from '1' to '9', so anything after the last
            // member, even a single stray byte, fails here.
            if (!magic.AsSpan(0, 3).SequenceEqual("BZh"u8) || magic[3] is < 49 or > 57)
              throw new InvalidDataException("Unused or invalid bytes after a bzip2 member.");
            // Estimates the working memory from the block-size digit. For 'BZh9' this is 9 *
            // 500_000 + 262_144 = 4_762_144 bytes, which is rejected if MaximumWorkingBytes is
            // smaller.
            if ((magic[3] - '0') * 500_000L + 262_144L > options.MaximumWorkingBytes)
              throw new InvalidDataException("Bzip2 block exceeds MaximumWorkingBytes.");
            // IsStreamOwner is false so that disposing the decoder leaves input open. The next
            // pass reads its magic at wherever the decoder left input.Position.
            using var decoder = new BZip2InputStream(input) { IsStreamOwner = false };
            // Offset 0 because input already spans the source from its start.
            await CopyAsync(decoder, output, options.MaximumDecompressedBytes, buffer, input, 0, reporting, token).ConfigureAwait(false);
          } else {
            var frameStart = input.Position;
            // Parses only the frame and block headers, to learn the frame's exact compressed
            // length without decoding it.
            var (length, expanded, skippable) = await ZstandardFrameAsync(source, frameStart, options, token).ConfigureAwait(false);
            // The outer stream always jumps past the frame. Skippable frames produce no output.
            input.Position += length;
            if (!skippable) {
              using var frame = new RSourceStream(source, frameStart, length);
              using var decoder = new DecompressionStream(frame, BufferSize, true, true);
              // The window limit is the floor of log2 of MaximumWorkingBytes. For example,
              // 67_108_864 and 100_000_000 both give 26.
              decoder.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, BitOperations.Log2((uint)options.MaximumWorkingBytes));
              var before = output.Position;
              await CopyAsync(decoder, output, options.MaximumDecompressedBytes, buffer, frame, frameStart, reporting, token).ConfigureAwait(false);
              // The decoder must consume the whole frame, and when the header declared a content
              // size, the output must match it exactly.
              if (frame.Position != length || (expanded.HasValue && output.Position - before != expanded.Value))
                throw new InvalidDataException("Zstandard frame size disagrees with decoded bytes.");
            }
          }
          reporting?.Update(input.Position);
        }
      }
      await output.FlushAsync(token).ConfigureAwait(false);
      // Cancellation is checked again after the flush and after the final report, so a cancel
      // during either is raised instead of the call returning normally.
      token.ThrowIfCancellationRequested();
      reporting?.Report(source.Length);
      token.ThrowIfCancellationRequested();
    } catch (Exception ex) when ((ex is SharpZipBaseException or SharpCompress.Common.SharpCompressException) && !ReferenceEquals(ex, reporting?.CallbackException))
      { throw new InvalidDataException("Invalid R compression envelope.", ex); }
    finally { ArrayPool<byte>.Shared.Return(buffer); }
  }
  /// <summary>
  /// Pumps the decoder until it returns zero. The budget is tested against the absolute output
  /// position, so MaximumDecompressedBytes caps the total of all members. With maximum 100,
  /// position 90 and a 20-byte read, it throws before anything is written.
  /// </summary>
  private static async ValueTask CopyAsync(Stream input, Stream output, long maximum, byte[] buffer,
      RSourceStream physical, long offset, RProgressReporter? progress, CancellationToken token) {
    while (true) {
      var read = await input.ReadAsync(buffer.AsMemory(0, BufferSize), token).ConfigureAwait(false);
      if (read == 0) return;
      if (read > maximum - output.Position) throw new InvalidDataException("R decompressed input exceeds MaximumDecompressedBytes.");
      await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
      // physical is the compressed stream feeding the decoder, and offset shifts its position to a
      // source offset.
      progress?.Update(offset + physical.Position);
    }
  }
  /// <summary>
  /// Parses each gzip member by hand: header fields, raw deflate body, then the CRC32 and length
  /// trailer. Members repeat until the source ends.
  /// </summary>
  private static async ValueTask GzipAsync(ISasDataSource source, Stream output, RReaderOptions options,
      byte[] buffer, RProgressReporter? progress, CancellationToken token) {
    // Gzip's multibyte fields are little-endian, which Little selects for the integer reads.
    using var input = new RInput(source) { Little = true };
    // A second buffer is needed because buffer receives the inflated output while this one holds
    // compressed input.
    var compressed = ArrayPool<byte>.Shared.Rent(BufferSize);
    try {
      while (input.Position < input.Length) {
        var headerStart = input.Position;
        var header = new byte[10];
        await input.BytesAsync(header, token).ConfigureAwait(false);
        // Method 8 is deflate, and the top three flag bits are reserved. Non-gzip bytes after a
        // member also fail here.
        if (header[0] != 31 || header[1] != 139 || header[2] != 8 || (header[3] & 0xE0) != 0)
          throw new InvalidDataException("Invalid gzip member header or unused trailing input.");
        // This CRC covers every header byte read before the optional header checksum.
        var headerCrc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
        headerCrc.Update(header);
        // FEXTRA flag: a little-endian two-byte length, then that many bytes, which are hashed but
        // otherwise ignored.
        if ((header[3] & 4) != 0) {
          var lo = await input.ByteAsync(token).ConfigureAwait(false);
          var hi = await input.ByteAsync(token).ConfigureAwait(false);
          headerCrc.Update(lo); headerCrc.Update(hi);
          var length = lo | (hi << 8);
          for (int index = 0; index < length; index++) headerCrc.Update(await input.ByteAsync(token).ConfigureAwait(false));
        }
        // Flags 8 and 16 mark the zero-terminated name and comment. Each byte is charged against
        // MaximumMetadataBytes, counted from this member's header start.
        foreach (var bit in new[] { 8, 16 }) if ((header[3] & bit) != 0) {
          byte value;
          do {
            value = await input.ByteAsync(token).ConfigureAwait(false);
            headerCrc.Update(value);
            if (input.Position - headerStart > options.MaximumMetadataBytes)
              throw new InvalidDataException("Gzip header exceeds the metadata budget.");
          } while (value != 0);
        }
        // FHCRC stores the low 16 bits of the header CRC32.
        if ((header[3] & 2) != 0) {
          var lo = await input.ByteAsync(token).ConfigureAwait(false);
          var hi = await input.ByteAsync(token).ConfigureAwait(false);
          if ((lo | (hi << 8)) != (ushort)headerCrc.Value) throw new InvalidDataException("Gzip header checksum mismatch.");
        }
        // noHeader selects raw deflate, because the gzip wrapper is parsed here.
        var inflater = new ZlibInflater(noHeader: true);
        var crc = new CrcT();
        long total = 0;
        while (!inflater.IsFinished) {
          token.ThrowIfCancellationRequested();
          if (inflater.IsNeedingInput) {
            // Feeds at most BufferSize bytes. Reaching the source end before the inflater finishes
            // means the deflate stream is truncated.
            var count = (int)Math.Min(BufferSize, input.Length - input.Position);
            if (count == 0) throw new InvalidDataException("Truncated gzip deflate stream.");
            await input.BytesAsync(compressed.AsMemory(0, count), token).ConfigureAwait(false);
            inflater.SetInput(compressed, 0, count);
          }
          var read = inflater.Inflate(buffer, 0, BufferSize);
          // Stops a loop in which the inflater neither outputs data, asks for input nor finishes.
          if (read == 0 && !inflater.IsNeedingInput && !inflater.IsFinished) throw new InvalidDataException("Gzip inflater made no progress.");
          if (read > options.MaximumDecompressedBytes - output.Position) throw new InvalidDataException("R decompressed input exceeds its budget.");
          crc.Update(new ArraySegment<byte>(buffer, 0, read));
          // The total is kept exactly with overflow checking, but the trailer comparison uses only
          // its low 32 bits, since ISIZE is stored modulo 2^32.
          total = checked(total + read);
          await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
          // Bytes handed to the inflater but not yet consumed are excluded from progress.
          progress?.Update(input.Position - inflater.RemainingInput);
        }
        // The last chunk may run past the end of the deflate data. If 20 of its bytes were unused,
        // the position moves back 20, so the next 8 bytes read are the trailer and the remaining
        // 12 begin the next member.
        input.Position -= inflater.RemainingInput;
        var expectedCrc = (uint)await input.IntAsync(token).ConfigureAwait(false);
        var expectedLength = (uint)await input.IntAsync(token).ConfigureAwait(false);
        if (expectedCrc != (uint)crc.Value || expectedLength != (uint)total) throw new InvalidDataException("Gzip checksum or expanded-size mismatch.");
      }
    } finally { ArrayPool<byte>.Shared.Return(compressed); }
  }
  /// <summary>
  /// CRC32 of a span, used for the xz header, footer and block-header checks.
  /// </summary>
  private static uint Crc(ReadOnlySpan<byte> bytes) {
    var crc = new CrcT();
    foreach (var value in bytes) crc.Update(value);
    return (uint)crc.Value;
  }
  /// <summary>
  /// Reads an xz multibyte integer: 7 bits per byte, least significant first, high bit set to
  /// continue, at most 9 bytes. For example, 0x80 0x01 is 128, and 0x80 0x00 is rejected as
  /// noncanonical.
  /// </summary>
  private static async ValueTask<long> VliAsync(RInput input, CancellationToken token) {
    long value = 0;
    for (int index = 0; index < 9; index++) {
      var b = await input.ByteAsync(token).ConfigureAwait(false);
      value |= (long)(b & 0x7F) << (index * 7);
      if ((b & 0x80) == 0) {
        if (index > 0 && b == 0) throw new InvalidDataException("Noncanonical XZ variable-length integer.");
        return value;
      }
    }
    throw new InvalidDataException("Overflowing XZ variable-length integer.");
  }
  /// <summary>
  /// Locates every xz stream by starting at the source end, validating footer, index, stream header
  /// and block headers, then stepping back to the previous stream. Returns the streams in file
  /// order.
  /// </summary>
  private static async ValueTask<List<XzMember>> XzIndexAsync(ISasDataSource source, RReaderOptions options,
      CancellationToken token) {
    var members = new List<XzMember>();
    using var input = new RInput(source) { Little = true };
    var end = source.Length;
    var allocated = 0L;
    var header = new byte[12];
    while (end > 0) {
    // Skips stream padding, which is zero groups of four bytes between or after streams.
    while (end >= 4) {
      input.Position = end - 4;
      if (await input.IntAsync(token).ConfigureAwait(false) != 0) break;
      end -= 4;
    }
    // 24 bytes is the smallest stream: a 12-byte header plus a 12-byte footer.
    if (end < 24) throw new InvalidDataException("Truncated XZ member.");
    await source.ReadExactlyAsync(end - 12, header, token).ConfigureAwait(false);
    // Footer layout: CRC32, 4-byte backward size, 2 flag bytes, then 'YZ'. The CRC covers the
    // backward size and the flags.
    if (header[10] != (byte)'Y' || header[11] != (byte)'Z' ||
        Crc(header.AsSpan(4, 6)) != BinaryPrimitives.ReadUInt32LittleEndian(header))
      throw new InvalidDataException("Invalid XZ footer or checksum.");
    var flag0 = header[8]; var check = header[9];
    // Check size in bytes for check types none, CRC32, CRC64 and SHA-256; any other type is
    // refused.
    var checkSize = check switch { 0 => 0, 1 => 4, 4 => 8, 10 => 32, _ => throw new NotSupportedException("Unsupported XZ check type.") };
    if (flag0 != 0) throw new InvalidDataException("Invalid XZ stream flags.");
    var backward = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
    // Backward size stores the index length in four-byte units minus one, so a stored 1 means an
    // 8-byte index.
    var indexSize = (backward + 1L) * 4;
    var indexStart = end - 12 - indexSize;
    if (indexStart < 12 || indexSize > options.MaximumMetadataBytes)
      throw new InvalidDataException("XZ index exceeds its bounded extent or budget.");
    input.Position = indexStart;
    if (await input.ByteAsync(token).ConfigureAwait(false) != 0) throw new InvalidDataException("Missing XZ index marker.");
    var count = await VliAsync(input, token).ConfigureAwait(false);
    // Block records are charged 64 bytes each, accumulated across all streams. Each record needs
    // at least two bytes, which bounds count by the index size.
    allocated = checked(allocated + count * 64);
    if (count > int.MaxValue || allocated > options.MaximumMetadataBytes || count > indexSize / 2)
      throw new InvalidDataException("XZ block index exceeds its resource budget.");
    var blocks = new XzBlock[(int)count];
    long physical = 0, expanded = 0;
    for (int index = 0; index < blocks.Length; index++) {
      var unpadded = await VliAsync(input, token).ConfigureAwait(false);
      var uncompressed = await VliAsync(input, token).ConfigureAwait(false);
      // Start is relative to the first block here and is made absolute after the stream start is
      // known.
      blocks[index] = new(physical, unpadded, uncompressed, 0);
      // Each block occupies its unpadded size rounded up to four bytes, so 13 becomes 16.
      physical = checked(physical + ((unpadded + 3) & ~3L));
      expanded = checked(expanded + uncompressed);
    }
    // The index ends with 0 to 3 zero padding bytes, then its 4-byte CRC32 at end - 16.
    var padding = end - 16 - input.Position;
    if (padding is < 0 or > 3) throw new InvalidDataException("Invalid XZ index padding length.");
    while (input.Position < end - 16) {
      if (await input.ByteAsync(token).ConfigureAwait(false) != 0) throw new InvalidDataException("Nonzero XZ index padding.");
    }
    if (input.Position != end - 16) throw new InvalidDataException("XZ index overruns its footer.");
    var indexCrc = (uint)await input.IntAsync(token).ConfigureAwait(false);
    var actual = new CrcT();
    var scratch = ArrayPool<byte>.Shared.Rent(BufferSize);
    try {
      // The index CRC covers the bytes from the index indicator through the padding, re-read in
      // bounded chunks.
      for (long position = indexStart; position < end - 16; ) {
        var count2 = (int)Math.Min(BufferSize, end - 16 - position);
        await source.ReadExactlyAsync(position, scratch.AsMemory(0, count2), token).ConfigureAwait(false);
        actual.Update(new ArraySegment<byte>(scratch, 0, count2));
        position += count2;
      }
    } finally { ArrayPool<byte>.Shared.Return(scratch); }
    if ((uint)actual.Value != indexCrc) throw new InvalidDataException("XZ index checksum mismatch.");
    // The blocks sit directly before the index, and a 12-byte stream header sits before them. With
    // indexStart 1000 and 900 block bytes, the stream starts at 88.
    var start = indexStart - physical - 12;
    if (start < 0) throw new InvalidDataException("XZ block sizes escape the member.");
    await source.ReadExactlyAsync(start, header, token).ConfigureAwait(false);
    // The stream header holds the magic, two flag bytes that must equal the footer's, and a CRC32
    // of those flags.
    if (!header.AsSpan(0, 6).SequenceEqual(new byte[] { 253, 55, 122, 88, 90, 0 }) || header[6] != flag0 || header[7] != check ||
        Crc(header.AsSpan(6, 2)) != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)))
      throw new InvalidDataException("XZ header/footer disagreement.");
    for (int index = 0; index < blocks.Length; index++) {
      var block = blocks[index] with { Start = start + 12 + blocks[index].Start };
      input.Position = block.Start;
      // The first header byte encodes the size as (b + 1) * 4, so 0x02 means 12 bytes. Values
      // below 8 are rejected just after.
      var headerSize = (await input.ByteAsync(token).ConfigureAwait(false) + 1) * 4;
      var bytes = new byte[headerSize];
      await source.ReadExactlyAsync(block.Start, bytes, token).ConfigureAwait(false);
      if (headerSize < 8 || block.Unpadded < headerSize + checkSize ||
          Crc(bytes.AsSpan(0, headerSize - 4)) != BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(headerSize - 4)))
        throw new InvalidDataException("Invalid XZ block header geometry or checksum.");
      var flags = await input.ByteAsync(token).ConfigureAwait(false);
      // Bits 2 to 5 of the block flags are reserved.
      if ((flags & 0x3C) != 0) throw new InvalidDataException("Reserved XZ block flags are set.");
      // Flag 0x40 means a compressed size is present, which must equal the unpadded size minus
      // header and check.
      if ((flags & 0x40) != 0 && await VliAsync(input, token).ConfigureAwait(false) != block.Unpadded - headerSize - checkSize)
        throw new InvalidDataException("XZ block compressed length mismatch.");
      if ((flags & 0x80) != 0 && await VliAsync(input, token).ConfigureAwait(false) != block.Expanded)
        throw new InvalidDataException("XZ block expanded length mismatch.");
      // The low two flag bits hold the filter count minus one.
      for (int filter = 0; filter <= (flags & 0x03); filter++) {
        var filterId = await VliAsync(input, token).ConfigureAwait(false);
        var properties = await VliAsync(input, token).ConfigureAwait(false);
        // A filter's properties may not extend into the header's trailing CRC32.
        if (properties > headerSize - 4 - (input.Position - block.Start))
          throw new InvalidDataException("XZ filter properties escape the block header.");
        if (filterId == 0x21) {
          if (properties != 1) throw new InvalidDataException("Invalid LZMA2 properties.");
          var dictionary = await input.ByteAsync(token).ConfigureAwait(false);
          // The LZMA2 dictionary byte encodes (2 | low bit) << (byte / 2 + 11). For example, 0
          // gives 4 KiB, 1 gives 6 KiB and 18 gives 2 MiB, while 40 means 4 GiB - 1 and higher
          // values are invalid.
          long dictionarySize = dictionary > 40 ? long.MaxValue : dictionary == 40 ? 0xFFFFFFFFL : ((long)(2 | (dictionary & 1)) << ((dictionary >> 1) + 11));
          // The dictionary must stay at least 1 MiB below MaximumWorkingBytes.
          if (dictionarySize > options.MaximumWorkingBytes - 1_048_576) throw new InvalidDataException("XZ dictionary exceeds MaximumWorkingBytes.");
        } else input.Skip(properties);
      }
      // Unused header bytes before the CRC32 must all be zero.
      while (input.Position < block.Start + headerSize - 4) {
        if (await input.ByteAsync(token).ConfigureAwait(false) != 0) throw new InvalidDataException("Nonzero XZ header padding.");
      }
      if (input.Position != block.Start + headerSize - 4) throw new InvalidDataException("XZ block header overrun.");
      var paddedBlock = (block.Unpadded + 3) & ~3L;
      // Block layout is header, compressed data, 0 to 3 padding bytes, then the check. This seeks
      // to the end of the compressed data to read the padding.
      input.Position = block.Start + block.Unpadded - checkSize;
      for (long position = block.Unpadded; position < paddedBlock; position += 1)
        if (await input.ByteAsync(token).ConfigureAwait(false) != 0) throw new InvalidDataException("Nonzero XZ block padding.");
      blocks[index] = block with { HeaderSize = headerSize };
    }
    members.Add(new(start, end - start, expanded, check, blocks));
    // Continues with any stream that precedes this one.
    end = start;
    }
    // Streams were found last-first; reversing them lets decoding append output in file order.
    members.Reverse();
    return members;
  }
  /// <summary>
  /// Lookup table for xz check type 4, built from the reflected polynomial of the CRC-64 that xz
  /// uses.
  /// </summary>
  private static readonly ulong[] Crc64Table = BuildCrc64Table();
  private static ulong[] BuildCrc64Table() {
    var table = new ulong[256];
    const ulong Polynomial = 0xC96C5795D7870F42;
    for (int index = 0; index < 256; index++) {
      var value = (ulong)index;
      for (int bit = 0; bit < 8; bit++) value = (value >> 1) ^ ((value & 1) == 0 ? 0 : Polynomial);
      table[index] = value;
    }
    return table;
  }
  /// <summary>
  /// Rewinds the output to the member start, re-reads each block's expanded bytes, computes that
  /// block's check and compares it with the stored one. It then restores the position so the next
  /// member appends.
  /// </summary>
  private static async ValueTask CheckXzOutputAsync(ISasDataSource source, Stream output, long start, XzMember member,
      byte[] buffer, CancellationToken token) {
    var end = output.Position;
    output.Position = start;
    foreach (var block in member.Blocks) {
      var crc32 = new CrcT();
      // CRC64 starts with all bits set and is inverted when compared.
      var crc64 = ulong.MaxValue;
      using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
      for (var remaining = block.Expanded; remaining > 0; ) {
        var count = (int)Math.Min(BufferSize, remaining);
        await output.ReadExactlyAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
        if (member.Check == 1) crc32.Update(new ArraySegment<byte>(buffer, 0, count));
        else if (member.Check == 4) for (int index = 0; index < count; index++)
            crc64 = Crc64Table[(byte)(crc64 ^ buffer[index])] ^ (crc64 >> 8);
        else if (member.Check == 10) hash.AppendData(buffer, 0, count);
        remaining -= count;
      }
      // Unknown check types never reach here, because XzIndexAsync already refused them.
      var checkSize = member.Check switch { 0 => 0, 1 => 4, 4 => 8, 10 => 32, _ => 0 };
      var expected = new byte[checkSize];
      // The stored check occupies the last checkSize bytes of the padded block.
      await source.ReadExactlyAsync(block.Start + ((block.Unpadded + 3) & ~3L) - checkSize, expected, token).ConfigureAwait(false);
      bool ok = member.Check switch {
        1 => BinaryPrimitives.ReadUInt32LittleEndian(expected) == (uint)crc32.Value,
        4 => BinaryPrimitives.ReadUInt64LittleEndian(expected) == ~crc64,
        10 => expected.AsSpan().SequenceEqual(hash.GetHashAndReset()),
        _ => true,
      };
      if (!ok) throw new InvalidDataException("XZ expanded-block checksum mismatch.");
    }
    output.Position = end;
  }
  /// <summary>
  /// Start is absolute once XzIndexAsync fixes it up. Unpadded and Expanded come from the index.
  /// </summary>
  private sealed record XzBlock(long Start, long Unpadded, long Expanded, int HeaderSize);
  private sealed record XzMember(long Start, long Length, long Expanded, int Check, XzBlock[] Blocks);
  /// <summary>
  /// Walks one Zstandard frame's headers and block headers without decoding. Returns its compressed
  /// length, its declared content size if any, and whether it is skippable.
  /// </summary>
  private static async ValueTask<(long Length, long? Expanded, bool Skippable)> ZstandardFrameAsync(
      ISasDataSource source, long start, RReaderOptions options, CancellationToken token) {
    using var input = new RInput(source) { Position = start, Little = true };
    var magic = (uint)await input.IntAsync(token).ConfigureAwait(false);
    // A skippable frame is its magic, a 4-byte payload length, then the payload.
    if ((magic & 0xFFFFFFF0) == 0x184D2A50) {
      var skip = (uint)await input.IntAsync(token).ConfigureAwait(false);
      input.Skip(skip);
      return (input.Position - start, null, true);
    }
    if (magic != 0xFD2FB528) throw new InvalidDataException("Invalid Zstandard frame or unused trailing input.");
    var descriptor = await input.ByteAsync(token).ConfigureAwait(false);
    // Descriptor bits 3 and 4 must be zero. Bit 5 marks a single-segment frame, bit 2 a content
    // checksum, and bits 0-1 and 6-7 size the dictionary ID and content-size fields.
    if ((descriptor & 0x18) != 0) throw new InvalidDataException("Reserved Zstandard frame descriptor bits are set.");
    bool single = (descriptor & 0x20) != 0;
    long window = 0;
    if (!single) {
      var exponent = await input.ByteAsync(token).ConfigureAwait(false);
      // The window byte has a 5-bit exponent and a 3-bit mantissa. 0x58 gives 2^21 = 2 MiB, and
      // 0x59 adds one eighth, giving 2.25 MiB.
      var baseValue = 1L << (10 + (exponent >> 3));
      window = baseValue + (baseValue >> 3) * (exponent & 7);
    }
    var dictionaryBytes = (descriptor & 3) switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
    for (int index = 0; index < dictionaryBytes; index++)
      if (await input.ByteAsync(token).ConfigureAwait(false) != 0) throw new NotSupportedException("R Zstandard frames requiring an external dictionary cannot be decoded without it.");
    // Content-size field width. Flag 0 means a 1-byte field only in single-segment frames and no
    // field otherwise.
    var sizeBytes = (descriptor >> 6) switch { 0 => single ? 1 : 0, 1 => 2, 2 => 4, _ => 8 };
    ulong size = 0;
    for (int index = 0; index < sizeBytes; index++) size |= ((ulong)await input.ByteAsync(token).ConfigureAwait(false)) << (8 * index);
    // The two-byte form stores the size minus 256.
    if (sizeBytes == 2) size += 256;
    if (size > (ulong)options.MaximumDecompressedBytes) throw new InvalidDataException("Zstandard content size exceeds its budget.");
    // A single-segment frame has no window byte, and its window equals the content size.
    if (single) window = (long)size;
    if (window > options.MaximumWorkingBytes - 262_144)
      throw new InvalidDataException("Zstandard window exceeds MaximumWorkingBytes.");
    bool last;
    do {
      // Each block header is 3 bytes little-endian: bit 0 marks the last block, bits 1-2 give the
      // type, and the rest give the size.
      var header = await input.ByteAsync(token).ConfigureAwait(false) | (await input.ByteAsync(token).ConfigureAwait(false) << 8) | ((await input.ByteAsync(token).ConfigureAwait(false)) << 16);
      last = (header & 1) != 0;
      var type = (header >> 1) & 3;
      var blockSize = header >> 3;
      // Type 3 is reserved, and no block may exceed 128 KiB.
      if (type == 3 || blockSize > 131_072) throw new InvalidDataException("Invalid Zstandard block geometry.");
      // An RLE block (type 1) stores a single byte whatever its size; other types store blockSize
      // bytes.
      input.Skip(type == 1 ? 1 : blockSize);
    } while (!last);
    // Skips the optional 4-byte content checksum.
    if ((descriptor & 4) != 0) input.Skip(4);
    // Expanded is null when the frame declares no content size, and the caller then skips the size
    // comparison.
    return (input.Position - start, sizeBytes == 0 ? null : (long)size, false);
  }
}
