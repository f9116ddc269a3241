/*
 * Turns fixed-width rows of 8-byte cells into the compressed data section of an SPSS-style file.
 * SpssWriteData maps each cell to a one-byte command and groups eight commands with their literal
 * cells, staging the groups in a pooled buffer. When Zlib compression is chosen, SpssZsavWriter
 * receives each filled buffer, compresses it into blocks of fixed uncompressed size and then
 * writes the trailer and block descriptors. Callers run StartAsync, then WriteRowsAsync any number
 * of times, then CompleteAsync, and dispose the writer at the end.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Command-based writing. Each group of eight cells needs eight command codes
/// before the first cell can be known, while compression needs those codes first.
/// A group is therefore assembled in private memory and then copied to the output buffer.
/// A numeric system-missing value is written as opcode 255.
/// </summary>
internal sealed class SpssWriteData : IDisposable
{
    private readonly Stream _output;
    private readonly SpssWritePlan _plan;
    private readonly SpssZsavWriter? _zlib;
    /// <summary>
    /// Rented only when compression is on, so it stays null for uncompressed output. Holds finished
    /// groups until FlushAsync sends them on.
    /// </summary>
    private byte[]? _buffer;
    /// <summary>
    /// Commands and literal cells of the group being built; a partial group carries over between
    /// WriteRowsAsync calls.
    /// </summary>
    private readonly byte[] _commands = new byte[8];
    private readonly byte[] _literals = new byte[8 * 8];
    private int _commandCount, _literalBytes, _buffered;

    internal SpssWriteData(Stream output, SpssWritePlan plan, SpssWriteBudget budget)
    {
        _output = output; _plan = plan;
        try
        {
            // If the zlib writer's constructor throws, the catch below returns this rented buffer
            // to the pool.
            if (plan.Compression != SpssCompression.None)
                _buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            if (plan.Compression == SpssCompression.Zlib)
                _zlib = new SpssZsavWriter(output, plan.Options, budget);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal async ValueTask StartAsync(CancellationToken token)
    { if (_zlib is not null) await _zlib.StartAsync(token).ConfigureAwait(false); }

    internal async ValueTask WriteRowsAsync(ReadOnlyMemory<byte> rows, CancellationToken token)
    {
        if (_plan.Compression == SpssCompression.None)
        { await _output.WriteAsync(rows, token).ConfigureAwait(false); return; }
        // Slot starts at zero on each call, so every call must begin at the start of a row.
        int offset = 0, slot = 0;
        while (offset < rows.Length)
        {
            token.ThrowIfCancellationRequested();
            offset += Encode(rows.Span[offset..], ref slot);
            // Encode stops once the buffer may lack room for a full group, so the loop flushes and
            // goes on with the bytes that remain.
            if (_buffered > _buffer!.Length - 8 * 9) await FlushAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Encodes whole cells until the input ends or the buffer is close to full, and returns the
    /// number of bytes used. The row length must be a multiple of eight, or Slice throws on the
    /// last cell.
    /// </summary>
    private int Encode(ReadOnlySpan<byte> rows, ref int slot)
    {
        int offset = 0;
        // A full group takes at most 8 + 64 = 72 bytes, so this limit leaves room to emit one more
        // group without overrun.
        while (offset < rows.Length && _buffered <= _buffer!.Length - 8 * 9)
        {
            var cell = rows.Slice(offset, 8);
            ulong bits = BinaryPrimitives.ReadUInt64LittleEndian(cell);
            // 253 means the cell's eight bytes follow as a literal. Numeric integers from -99 to
            // 151 become value + 100, apart from one excluded bit pattern, so -99 gives 1, 5 gives
            // 105 and 151 gives 251. A string cell matching the one pattern tested below gets 254.
            byte code = 253;
            if (_plan.NumericSlots[slot])
            {
                double value = BitConverter.UInt64BitsToDouble(bits);
                if (bits == 0xFFEFFFFFFFFFFFFFUL) code = 255;
                else if (value >= -99 && value <= 151 && value == Math.Truncate(value) &&
                         bits != 0x8000000000000000UL) code = (byte)(value + 100);
            }
            else if (bits == 0x2020202020202020UL)
                code = 254;
            _commands[_commandCount++] = code;
            if (code == 253)
            {
                cell.CopyTo(_literals.AsSpan(_literalBytes));
                _literalBytes += 8;
            }
            if (_commandCount == 8) EmitGroup();
            offset += 8;
            // Slot wraps at the number of cells per row, so each cell is checked against its own
            // column's numeric flag.
            if (++slot == _plan.NumericSlots.Length) slot = 0;
        }
        return offset;
    }

    private void EmitGroup()
    {
        // A group is laid out as its eight command bytes followed by literal cells only for
        // commands that were 253, in cell order.
        _commands.CopyTo(_buffer!, _buffered);
        _literals.AsSpan(0, _literalBytes).CopyTo(_buffer.AsSpan(_buffered + 8));
        _buffered += 8 + _literalBytes;
        _commandCount = 0; _literalBytes = 0;
    }

    private async ValueTask FlushAsync(CancellationToken token)
    {
        if (_zlib is null)
            await _output.WriteAsync(_buffer.AsMemory(0, _buffered), token).ConfigureAwait(false);
        else
            await _zlib.WriteAsync(_buffer.AsMemory(0, _buffered), token).ConfigureAwait(false);
        _buffered = 0;
    }

    internal async ValueTask CompleteAsync(CancellationToken token)
    {
        if (_plan.Compression != SpssCompression.None)
        {
            if (_buffered > _buffer!.Length - 8 * 9) await FlushAsync(token).ConfigureAwait(false);
            // Before this line the command count is below eight, since EmitGroup resets it at
            // eight. The end command 252 therefore always fits, and zero bytes fill the slots
            // after it.
            _commands[_commandCount++] = 252;
            _commands.AsSpan(_commandCount).Clear();      // The final group is padded to eight commands.
            EmitGroup();
            await FlushAsync(token).ConfigureAwait(false);
        }
        if (_zlib is not null) await _zlib.CompleteAsync(token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        try { _zlib?.Dispose(); }
        finally
        {
            var b = _buffer;
            // Clearing the field before Return means a second Dispose does not return the array
            // twice. The finally returns it even if the zlib writer throws.
            if (b is not null) { _buffer = null; ArrayPool<byte>.Shared.Return(b); }
        }
    }
}

/// <summary>Writes the zlib-compressed data blocks and their 24-byte block descriptors.</summary>
internal sealed class SpssZsavWriter : IDisposable
{
    /// <summary>
    /// Each block holds 1023 × 4096 = 4,190,208 uncompressed bytes; only the last block can be
    /// shorter.
    /// </summary>
    internal const int ExpandedBlockSize = 1023 * 4096;
    private readonly Stream _output;
    private readonly SpssWriterOptions _options;
    private readonly SpssWriteTemporary _descriptors;
    private readonly long _headerOffset;
    private ZLibStream? _compressor;
    private long _physicalStart, _expandedOffset;
    private int _blockBytes, _blockCount;
    private readonly byte[] _record = new byte[24];

    internal SpssZsavWriter(Stream output, SpssWriterOptions options, SpssWriteBudget budget)
    {
        // The stream position at construction is where the 24-byte header goes. CompleteAsync
        // later seeks back to it, so the output must be seekable.
        _output = output; _options = options; _headerOffset = output.Position; _expandedOffset = _headerOffset;
        _descriptors = new SpssWriteTemporary(options.Limits.TemporaryDirectory, budget);
    }

    /// <summary>
    /// _record is still all zero here, so this writes a placeholder header that CompleteAsync
    /// overwrites.
    /// </summary>
    internal async ValueTask StartAsync(CancellationToken token) => await _output.WriteAsync(_record, token).ConfigureAwait(false);

    internal async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken token)
    {
        while (!bytes.IsEmpty)
        {
            token.ThrowIfCancellationRequested();
            if (_compressor is null)
            { _physicalStart = _output.Position; _compressor = new ZLibStream(_output, _options.CompressionLevel, leaveOpen: true); }
            int n = Math.Min(ExpandedBlockSize - _blockBytes, bytes.Length);
            await _compressor.WriteAsync(bytes[..n], token).ConfigureAwait(false);
            _blockBytes += n; bytes = bytes[n..];
            if (_blockBytes == ExpandedBlockSize) await FinishBlockAsync(token).ConfigureAwait(false);
        }
    }

    private async ValueTask FinishBlockAsync(CancellationToken token)
    {
        var codec = _compressor!; _compressor = null;
        // Disposing the compressor flushes its last bytes, so the output position after this marks
        // the block's compressed end.
        await codec.DisposeAsync().ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        BinaryPrimitives.WriteInt64LittleEndian(_record, _expandedOffset);
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(8), _physicalStart);
        BinaryPrimitives.WriteInt32LittleEndian(_record.AsSpan(16), _blockBytes);
        BinaryPrimitives.WriteInt32LittleEndian(_record.AsSpan(20), checked((int)(_output.Position - _physicalStart)));
        // Each descriptor holds expanded offset, compressed offset, uncompressed size and
        // compressed size. The descriptors are held in temporary storage because they are written
        // after all the data.
        await _descriptors.Stream.WriteAsync(_record, token).ConfigureAwait(false);
        _expandedOffset = checked(_expandedOffset + _blockBytes);
        _blockCount = checked(_blockCount + 1); _blockBytes = 0;
    }

    internal async ValueTask CompleteAsync(CancellationToken token)
    {
        if (_compressor is not null) await FinishBlockAsync(token).ConfigureAwait(false);
        long trailer = _output.Position;
        // The trailer opens with its own record holding -100, zero, the block size and the block
        // count, followed by one descriptor per block.
        BinaryPrimitives.WriteInt64LittleEndian(_record, -100L);
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(8), 0);
        BinaryPrimitives.WriteInt32LittleEndian(_record.AsSpan(16), ExpandedBlockSize);
        BinaryPrimitives.WriteInt32LittleEndian(_record.AsSpan(20), _blockCount);
        await _output.WriteAsync(_record, token).ConfigureAwait(false);
        _descriptors.Stream.Position = 0;
        await _descriptors.Stream.CopyToAsync(_output, token).ConfigureAwait(false);
        long end = _output.Position;
        BinaryPrimitives.WriteInt64LittleEndian(_record, _headerOffset);
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(8), trailer);
        // The trailer length is 24 bytes per record; three blocks give 24 + 72 = 96.
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(16), checked(24L + 24L * _blockCount));
        _output.Position = _headerOffset;
        await _output.WriteAsync(_record, token).ConfigureAwait(false);
        _output.Position = end;
    }

    public void Dispose()
    {
        try { _compressor?.Dispose(); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { _compressor = null; _descriptors.Dispose(); }
    }
}
