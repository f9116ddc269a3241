/*
 * Builds the metadata pages of a dataset file from a SasWritePlan. The constructor turns the plan
 * into an ordered list of signed binary blocks, interning every string into shared text blocks
 * that other blocks point to by (block, offset, length). Pack then lays the blocks onto fixed-size
 * pages, and the row-size and counts blocks are patched with locations and totals. Complete must
 * run afterwards to fill in row counts and data locations. Render then copies one page's blocks
 * and pointer directory into a caller buffer. Every block is charged against the configured
 * metadata byte limit.
 */
using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SasWriteMetadata
{
    /// <summary>
    /// A page's pointer directory starts PageHeaderSize bytes in, and each entry is PointerSize
    /// bytes, laid out by WritePointer.
    /// </summary>
    internal const int PageHeaderSize = 40, PointerSize = 24;
    /// <summary>
    /// Largest block size used here: 4089 names × 8 + 28 = 32740, and the first list block also
    /// comes to 32740 bytes.
    /// </summary>
    private const int MaximumVariableSubheaderSize = 32740;
    private const ulong RowSignature = 0xF7F7F7F7, ColumnSignature = 0xF6F6F6F6;
    private const ulong CountsSignature = 0xFFFFFFFFFFFFFC00, FormatSignature = 0xFFFFFFFFFFFFFBFE;
    private const ulong AttributeSignature = 0xFFFFFFFFFFFFFFFC, TextSignature = 0xFFFFFFFFFFFFFFFD;
    private const ulong ListSignature = 0xFFFFFFFFFFFFFFFE, NameSignature = 0xFFFFFFFFFFFFFFFF;
    private readonly SasWritePlan _plan;
    /// <summary>
    /// Running charge from ReserveMetadata: each block costs its length plus 64, and AddLists
    /// briefly adds its hash table size.
    /// </summary>
    private long _metadataBytes;
    private readonly List<Block> _blocks = [];
    private readonly List<Page> _pages = [];
    /// <summary>
    /// Interning table, so identical strings share one reference. The constructor later reads
    /// _texts[...] for strings it has already passed to Text, so those lookups cannot miss.
    /// </summary>
    private readonly Dictionary<string, TextReference> _texts = new(StringComparer.Ordinal);
    private readonly List<byte[]> _textBlocks = [];
    private byte[] _text = new byte[MaximumVariableSubheaderSize];
    /// <summary>
    /// Text data starts after the 8-byte signature and 8-byte length, and references store offsets
    /// relative to byte 8.
    /// </summary>
    private int _textUsed = 16;
    private readonly Block _row, _counts;
    internal int PageCount => _pages.Count;
    internal long MetadataBytes => _metadataBytes;
    internal int FirstPageSubheaderCount => _pages[0].Count;
    /// <summary>
    /// Plus one for the trailing pointer that Render appends after the page's blocks.
    /// </summary>
    internal int LastPointerCount => _pages[^1].Count + 1;
    internal int MixedCapacity { get; }
    /// <summary>
    /// File offset of the row block: one PageSize ahead of the first metadata page, plus whole
    /// pages, plus the in-page offset. With PageSize 4096 on page 0 at offset 3288, this is 7384.
    /// </summary>
    internal long RowSizeOffset => checked(_plan.PageSize + (long)_row.PageIndex * _plan.PageSize + _row.Offset);
    internal ReadOnlyMemory<byte> RowSizeBytes => _row.Bytes;

    internal SasWriteMetadata(SasWritePlan plan, CancellationToken token)
    {
        _plan = plan;
        // The row block is added first, so Pack puts it at pointer index 0 of page 0.
        _row = Add(RowSignature, new byte[808]);
        byte[] columns = new byte[PointerSize];
        W8(columns, 8, plan.Columns.Length);
        Add(ColumnSignature, columns);
        _counts = Add(CountsSignature, new byte[600]);
        TextReference dataset = Text("    "), separator = Text("        "), version = Text("DATASTEP");
        // Interned so the _texts[string.Empty] lookup below always succeeds.
        Text(string.Empty);
        TextReference label = Text(plan.Label);
        TextReference compression = Text(plan.Options.Compression switch
        {
            SasCompressionKind.Rle => "SASYZCRL",
            SasCompressionKind.Rdc => "SASYZCR2",
            _ => string.Empty
        });
        foreach (SasWriteColumn column in plan.Columns)
        {
            Text(column.Name); Text(column.Label); Text(column.Format); Text(column.Informat);
        }
        // Flushes the last, partly filled text buffer. Text blocks are added only after all Text
        // calls, because Text can start new buffers.
        FinishText();
        foreach (byte[] block in _textBlocks)
        {
            Add(TextSignature, block);
        }
        AddNames();
        AddAttributes();
        AddLists(token);
        foreach (SasWriteColumn column in plan.Columns)
        {
            // One 64-byte format block per column, each pointing at that column's interned
            // informat, format and label text.
            byte[] format = new byte[64]; W2(format, 24, column.FormatWidth); W2(format, 26, column.FormatDecimals);
            W2(format, 28, column.InformatWidth); W2(format, 30, column.InformatDecimals);
            Reference(format, 40, _texts[column.Informat]); Reference(format, 46, _texts[column.Format]); Reference(format, 52, _texts[column.Label]);
            Add(FormatSignature, format);
        }
        // Pack must run before anything reads PageIndex, PointerIndex or Offset: MixedCapacity,
        // FillCounts and the Location patches below.
        Pack();
        Page index = _pages[^1];
        // Free bytes on the last page between its pointer directory (including the trailing
        // pointer) and its lowest block. With PayloadStart 3000 and 5 blocks: 3000 − 40 − 6 × 24 =
        // 2816.
        int directoryBytes = index.PayloadStart - PageHeaderSize - (index.Count + 1) * PointerSize;
        // Each row costs RowLength bytes plus one bit. With 2816 bytes and RowLength 16: 22528 /
        // 129 = 174 rows. The cap keeps the page's pointer count below 0xFFFF.
        MixedCapacity = Math.Min(0xFFFF - index.Count - 1, (int)((long)directoryBytes * 8 / (plan.RowLength * 8L + 1)));
        FillCounts();
        Span<byte> m = _row.Bytes.AsSpan();
        bool c = plan.Options.Compression != SasCompressionKind.None;
        W8(m, 8, c ? 305 : 240);
        W8(m, 16, _blocks.Count + PageCount + 2);
        W8(m, 32, c ? 2240570 : 2240529);
        W8(m, 40, plan.RowLength);
        W8(m, 64, c ? 2 : 0);
        // First throws when there are no format blocks, which happens when the plan has no
        // columns. The Max calls below also throw on an empty column list.
        Block format1 = _blocks.First(block => block.Signature == FormatSignature);
        int format1Page = format1.PageIndex; int? format2Page = null;
        // Offset 72 counts format blocks on the first format block's page, and offset 80 counts
        // those on the next page that holds any. Format blocks on later pages are not counted.
        // Each step reads back the running value and adds one.
        foreach (Block format in _blocks)
        {
            if (format.Signature != FormatSignature)
            {
                continue;
            }
            if (format.PageIndex == format1Page)
            {
                W8(m, 72, checked((long)BinaryPrimitives.ReadUInt64LittleEndian(m[72..]) + 1));
            }
            else if (format2Page is null || format.PageIndex == format2Page)
            {
                format2Page = format.PageIndex;
                W8(m, 80, checked((long)BinaryPrimitives.ReadUInt64LittleEndian(m[80..]) + 1));
            }
        }
        // Variable adds 28 bytes of overhead, so length − 28 is each list block's payload,
        // including the first block's 22-byte prefix.
        W8(m, 88, _blocks.Where(block => block.Signature == ListSignature).Sum(block => block.Bytes.Length - 28));
        W8(m, 96, plan.Columns.Sum(column => plan.Encoding.GetByteCount(column.Name)));
        W8(m, 104, plan.PageSize);
        W8(m, 120, c ? 1 : MixedCapacity);
        m.Slice(128, 16).Fill(0xFF);
        W8(m, 440, 1);
        // Fixed page 1, pointer 2, which is the column block's position when the first two blocks
        // share the first page.
        Location(m, 512, 1, 2);
        Block last = _blocks[^1];
        Location(m, 528, last.PageIndex + 1, last.PointerIndex + 1);
        Location(m, 576, format1.PageIndex + 1, format1.PointerIndex + 1);
        Reference(m, 672, dataset); Reference(m, 678, label); Reference(m, 684, _texts[string.Empty]);
        Reference(m, 690, compression); Reference(m, 696, separator); Reference(m, 702, version);
        W2(m, 744, 4); W2(m, 746, 1); W2(m, 748, _textBlocks.Count);
        W2(m, 750, plan.Columns.Max(column => plan.Encoding.GetByteCount(column.Name)));
        W8(m, 752, plan.Columns.Max(column => plan.Encoding.GetByteCount(column.Label)));
        // Rows per uncompressed data page, using the same one-bit-per-row formula over the whole
        // page minus its header. With PageSize 4096 and RowLength 16: 4056 × 8 / 129 = 251.
        W2(m, 766, c ? 0 : (int)Math.Min(0xFFFF, ((long)(plan.PageSize - PageHeaderSize) * 8) / (plan.RowLength * 8L + 1)));
        W4(m, 792, 0x01000000);
    }

    /// <summary>
    /// Render copies block bytes at call time, so these values appear only in pages rendered after
    /// this call, or in RowSizeBytes written at RowSizeOffset.
    /// </summary>
    internal void Complete(long rows, long firstDataPage, int firstDataBlock, long lastDataPage, int lastDataBlock)
    {
        Span<byte> m = _row.Bytes.AsSpan();
        W8(m, 48, rows); W8(m, 776, rows);
        // With no rows, a fixed page 0, pointer 3 is written instead of caller locations.
        Location(m, 544, rows == 0 ? 0 : firstDataPage, rows == 0 ? 3 : firstDataBlock);
        Location(m, 560, rows == 0 ? 0 : lastDataPage, rows == 0 ? 3 : lastDataBlock);
    }

    /// <summary>
    /// destination must be at least PageSize long, since blocks are copied at their Pack offsets.
    /// The return value is the end of the pointer directory, and the page number is written
    /// 1-based.
    /// </summary>
    internal int Render(int pageIndex, Span<byte> destination, bool mixed = false)
    {
        destination.Clear();
        Page page = _pages[pageIndex];
        W8(destination, 0, pageIndex + 1);
        int pointer = PageHeaderSize;
        for (int i = page.First; i < page.First + page.Count; i++)
        {
            Block block = _blocks[i];
            // The type byte is 1 for attribute, text, name and list blocks, and for every block
            // when compression is on.
            WritePointer(destination, pointer, block.Offset, block.Bytes.Length, 0, block.Signature is AttributeSignature or TextSignature or NameSignature or ListSignature || _plan.Options.Compression != SasCompressionKind.None ? (byte)1 : (byte)0);
            block.Bytes.AsSpan().CopyTo(destination[block.Offset..]);
            pointer += PointerSize;
        }
        // The trailing pointer has zero length at PayloadStart and is flagged with 1 in the
        // compression field.
        WritePointer(destination, pointer, page.PayloadStart, 0, 1, (byte)(_plan.Options.Compression != SasCompressionKind.None ? 1 : 0));
        pointer += PointerSize;
        // Records the gap between the directory end and the first block.
        W8(destination, PointerSize, page.PayloadStart - pointer);
        W2(destination, 32, mixed ? 512 : 0);
        W2(destination, 34, page.Count + 1);
        W2(destination, 36, page.Count + 1);
        return pointer;
    }

    internal int LastPayloadStart => _pages[^1].PayloadStart;

    /// <summary>
    /// Overwrites the first 8 bytes with the signature. Insertion order fixes page layout and every
    /// 1-based location.
    /// </summary>
    private Block Add(ulong signature, byte[] bytes)
    {
        ReserveMetadata(bytes.Length + 64L);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, signature);
        Block block = new(signature, bytes);
        _blocks.Add(block);
        return block;
    }
    private TextReference Text(string text)
    {
        if (_texts.TryGetValue(text, out TextReference existing))
        {
            return existing;
        }
        // Lengths are padded to a multiple of 4, so 5 bytes takes 8. The extra 12 bytes keep room
        // for the tail that FinishText appends.
        int length = _plan.Encoding.GetByteCount(text), padded = checked(length + 3) & ~3;
        if (_textUsed + padded + 12 > _text.Length)
        {
            FinishText();
            _text = new byte[MaximumVariableSubheaderSize];
            _textUsed = 16;
        }
        // The first string in a buffer sits at _textUsed 16, so its stored offset is 8.
        TextReference reference = new(checked((ushort)_textBlocks.Count), checked((ushort)(_textUsed - 8)), checked((ushort)length));
        _plan.Encoding.GetBytes(text.AsSpan(), _text.AsSpan(_textUsed, length));
        _textUsed += padded;
        _texts.Add(text, reference);
        return reference;
    }
    private void FinishText()
    {
        // The block is the used bytes plus 12 zero tail bytes, with the used length minus 8 stored
        // at byte 8.
        byte[] block = new byte[_textUsed + 12];
        _text.AsSpan(0, _textUsed).CopyTo(block);
        W8(block, 8, _textUsed - 8);
        _textBlocks.Add(block);
    }
    private void AddNames()
    {
        // Each name takes an 8-byte slot: a 6-byte reference followed by two zero bytes.
        for (int start = 0; start < _plan.Columns.Length; start += 4089)
        {
            int count = Math.Min(4089, _plan.Columns.Length - start);
            byte[] bytes = Variable(count * 8);
            for (int i = 0; i < count; i++)
            {
                Reference(bytes, 16 + i * 8, _texts[_plan.Columns[start + i].Name]);
            }
            Add(NameSignature, bytes);
        }
    }
    private void AddAttributes()
    {
        // 2044 × 16 + 28 = 32732, which stays within the 32740 block size.
        for (int start = 0; start < _plan.Columns.Length; start += 2044)
        {
            int count = Math.Min(2044, _plan.Columns.Length - start);
            byte[] bytes = Variable(count * 16);
            for (int i = 0; i < count; i++)
            {
                SasWriteColumn column = _plan.Columns[start + i];
                int pointer = 16 + i * 16;
                W8(bytes, pointer, column.Offset);
                W4(bytes, pointer + 8, column.Width);
                // 0x400 marks names of ASCII letters, digits and underscores that start with a
                // letter or underscore and are at most 8 chars. Such names over 8 chars get 0x800,
                // and any other name gets 0xC00.
                W2(bytes, pointer + 12, column.Name.All(value => char.IsAsciiLetterOrDigit(value) || value is '_') && (char.IsAsciiLetter(column.Name[0]) || column.Name[0] is '_') ? column.Name.Length > 8 ? 0x800 : 0x400 : 0xC00);
                W2(bytes, pointer + 14, column.IsCharacter ? 2 : 1);
            }
            Add(AttributeSignature, bytes);
        }
    }
    /// <summary>
    /// The checked add throws OverflowException, and going past the limit throws
    /// InvalidDataException.
    /// </summary>
    private void ReserveMetadata(long bytes)
    {
        _metadataBytes = checked(_metadataBytes + bytes);
        if (_metadataBytes > _plan.Options.Limits.MaximumMetadataBytes)
        {
            throw new InvalidDataException("SAS metadata exceeds MaximumMetadataBytes.");
        }
    }
    private void AddLists(CancellationToken token)
    {
        int columns = _plan.Columns.Length;
        if (columns < 2)
        {
            return;
        }
        // The table is about 1.3 × columns, raised to a prime: 10 columns gives 13, and 20 columns
        // gives 26, which becomes 29.
        int hashLength = columns * 13 / 10;
        while (!IsPrime(hashLength))
        {
            hashLength++;
        }
        // A temporary charge for the table, released at the end, since the resulting blocks are
        // charged again by Add.
        long requested = hashLength * 2L;
        ReserveMetadata(requested);
        short[] list = new short[hashLength];
        // GetBytes throws if a name encodes to more than 32 bytes.
        Span<byte> bytes = stackalloc byte[32];
        for (int column = 0; column < columns; column++)
        {
            if ((column & 255) == 0)
            {
                token.ThrowIfCancellationRequested();
            }
            int length = _plan.Encoding.GetBytes(_plan.Columns[column].Name.AsSpan(), bytes);
            // Lowercase ASCII is folded to uppercase and each byte XORed into one of four byte
            // lanes. "ab" hashes to 65 ^ (66 << 8) = 16961.
            uint hash = 0; for (int i = 0; i < length; i++)
            {
                byte value = bytes[i];
                if (value is >= 97 and <= 122)
                {
                    value -= 32;
                }
                hash ^= (uint)value << ((i & 3) * 8);
            }
            // Double hashing. With 16961 and length 13, the start slot is 9 and the step is 1304 %
            // 13 = 4. Because the length is prime and exceeds the column count, probing always
            // reaches a free slot.
            int index = (int)(hash % (uint)hashLength), increment = Math.Max(1, (int)((hash / (uint)hashLength) % (uint)hashLength));
            int probe = 1;
            // Slots hold 1-based column numbers, so 0 means empty. Occupied slots passed over are
            // negated.
            while (list[index] is not 0)
            {
                if ((probe & 1023) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }
                list[index] = (short)-Math.Abs(list[index]);
                index = (index + increment) % hashLength;
                probe++;
            }
            // More than 32767 columns throws OverflowException.
            list[index] = checked((short)(column + 1));
        }
        for (int start = 0; start < hashLength;)
        {
            int prefix = start == 0 ? 22 : 0;
            // The first block has a 22-byte header, so it holds (32712 − 22) / 2 = 16345 entries,
            // and later blocks hold 16356.
            int count = Math.Min((0x7FC8 - prefix) / 2, hashLength - start);
            byte[] block = Variable(prefix + count * 2);
            if (start == 0)
            {
                W2(block, 10, 0x7FC8); W8(block, 16, prefix + count * 2); W2(block, 24, columns); W2(block, 26, hashLength); W2(block, 28, 1); W2(block, 30, columns);
            }
            for (int i = 0; i < count; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(block.AsSpan(16 + prefix + i * 2), list[start + i]);
            }
            Add(ListSignature, block);
            start += count;
        }
        _metadataBytes -= requested;
    }
    /// <summary>
    /// Trial division. It would report 0 and 1 as prime, but hashLength is at least 2 here.
    /// </summary>
    private static bool IsPrime(int value)
    {
        for (int divisor = 2; divisor * divisor <= value; divisor++)
        {
            if (value % divisor == 0)
            {
                return false;
            }
        }
        return true;
    }
    private static byte[] Variable(int payload)
    {
        // The 28 bytes of overhead are an 8-byte signature, an 8-byte length equal to 8 + payload,
        // and a 12-byte zero tail.
        byte[] bytes = new byte[checked(28 + payload)];
        W8(bytes, 8, 8 + payload);
        return bytes;
    }
    private void Pack()
    {
        // Greedy packing: blocks fill each page downward from its end while pointers grow upward
        // from the header.
        int pageStart = 0, count = 0, payload = _plan.PageSize;
        for (int i = 0; i < _blocks.Count; i++)
        {
            Block block = _blocks[i];
            // A new page starts when placing this block would leave no room for the header plus
            // pointers for the existing blocks, this block and the trailing one. A first 808-byte
            // block on a 4096-byte page lands at 3288.
            if (payload - block.Bytes.Length < PageHeaderSize + (count + 2) * PointerSize)
            {
                _pages.Add(new Page(pageStart, count, payload)); pageStart = i; count = 0; payload = _plan.PageSize;
            }
            payload -= block.Bytes.Length;
            block.PageIndex = _pages.Count; block.PointerIndex = count++;
            block.Offset = payload;
        }
        _pages.Add(new Page(pageStart, count, payload));
    }
    private void FillCounts()
    {
        // Seven 40-byte slots from offset 120, each holding a signature and its first and last
        // block locations.
        ulong[] signatures = [AttributeSignature, TextSignature, NameSignature, ListSignature, 0xFFFFFFFFFFFFFFFB, 0xFFFFFFFFFFFFFFFA, 0xFFFFFFFFFFFFFFF9];
        int rows = 0, maximum = 0;
        for (int i = 0; i < signatures.Length; i++)
        {
            Block? first = null, last = null;
            foreach (Block block in _blocks)
            {
                if (block.Signature != signatures[i])
                {
                    continue;
                }
                // maximum tracks the largest length minus 20 among blocks of these signatures.
                first ??= block; last = block; maximum = Math.Max(maximum, block.Bytes.Length - 20);
            }
            int pointer = 120 + i * PageHeaderSize;
            BinaryPrimitives.WriteUInt64LittleEndian(_counts.Bytes.AsSpan(pointer), signatures[i]);
            // Signatures with no blocks keep zero locations and are left out of rows.
            if (first is not null)
            {
                rows++;
                Location(_counts.Bytes, pointer + 8, first.PageIndex + 1, first.PointerIndex + 1);
                Location(_counts.Bytes, pointer + PointerSize, last!.PageIndex + 1, last.PointerIndex + 1);
            }
        }
        W8(_counts.Bytes, 8, maximum);
        W8(_counts.Bytes, 16, rows);
        W8(_counts.Bytes, 24, signatures.Length);
        W8(_counts.Bytes, 112, 0x70c);
    }
    /// <summary>
    /// Writes one 24-byte directory entry: offset, length, compression byte and type byte, leaving
    /// the rest as is.
    /// </summary>
    internal static void WritePointer(Span<byte> page, int pointer, int offset, int length, byte compression, byte type)
    {
        W8(page, pointer, offset);
        W8(page, pointer + 8, length);
        page[pointer + 16] = compression;
        page[pointer + 17] = type;
    }
    private static void Reference(Span<byte> bytes, int offset, TextReference reference)
    {
        W2(bytes, offset, reference.Block);
        W2(bytes, offset + 2, reference.Offset);
        W2(bytes, offset + 4, reference.Length);
    }
    private static void Location(Span<byte> bytes, int offset, long page, long pointer)
    {
        W8(bytes, offset, page);
        W8(bytes, offset + 8, pointer);
    }
    /// <summary>
    /// W2's checked cast throws for values outside 0–65535.
    /// </summary>
    internal static void W2(Span<byte> bytes, int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(bytes[offset..], checked((ushort)value));
    internal static void W4(Span<byte> bytes, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(bytes[offset..], value);
    internal static void W8(Span<byte> bytes, int offset, long value) => BinaryPrimitives.WriteInt64LittleEndian(bytes[offset..], value);

    /// <summary>
    /// PageIndex, PointerIndex and Offset stay zero until Pack assigns them.
    /// </summary>
    private sealed class Block(ulong signature, byte[] bytes)
    {
        internal ulong Signature { get; } = signature;
        internal byte[] Bytes { get; } = bytes;
        internal int PageIndex { get; set; }
        internal int PointerIndex { get; set; }
        internal int Offset { get; set; }
    }
    private readonly record struct TextReference(ushort Block, ushort Offset, ushort Length);
    /// <summary>
    /// First indexes into _blocks, and PayloadStart is the lowest byte used by the page's blocks.
    /// </summary>
    private sealed record Page(int First, int Count, int PayloadStart);
}
