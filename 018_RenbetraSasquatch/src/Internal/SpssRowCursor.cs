/*
 * Reads the data section of an SpssDataset one row at a time, exposing decoded numbers through
 * Numbers and selected string bytes through Character. The constructor picks an input (portable
 * text, raw rows, zlib-backed or plain bytecode) and works out where each selected column lives.
 * MoveNextAsync then sends each call to the portable parser, the uncompressed row decoder or the
 * bytecode state machine. When enough bytes are already buffered, the fast paths return completed
 * ValueTasks; otherwise they fall back to async refills. Pooled buffers are held until Dispose
 * returns them.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Reading state carries over between MoveNextAsync calls: _command and _slot let a compressed case
/// be built across several buffer refills, and _ended makes every call after the end return false.
/// </summary>
internal sealed class SpssRowCursor : IDisposable
{
    private readonly SpssDataset _data;
    private readonly SpssDiagnosticLog _diagnostics;
    private readonly SpssProgressReporter? _progress;
    private readonly Action? _checkDisposed;
    private readonly byte[] _commands = new byte[8];
    /// <summary>
    /// _numericSlots marks every numeric storage slot, selected or not, so compression commands can
    /// be expanded by slot type; _selected is indexed by column.
    /// </summary>
    private readonly bool[] _selected, _numericSlots;
    /// <summary>
    /// Maps a storage slot to the column index that receives its number, or -1 when the slot holds
    /// a string or its column is not selected.
    /// </summary>
    private readonly int[] _numericDestinations;
    private readonly NumericColumn[] _numericColumns;
    private readonly CharacterColumn[] _characterColumns;
    private readonly SpssFloatingPointFormat _floating;
    /// <summary>
    /// Holds the number each compression command stands for, indexed by command byte; when present,
    /// numeric slots skip the row buffer entirely.
    /// </summary>
    private readonly SpssNumber[]? _numericCommands;
    /// <summary>
    /// Start and current length of each selected string column inside the packed _characters
    /// buffer; unselected columns keep offset 0 and length 0.
    /// </summary>
    private readonly int[] _characterOffsets, _characterLengths;
    private readonly SpssBufferedInput? _input;
    private readonly SpssPorFields? _por;
    private byte[]? _row, _characters;
    /// <summary>
    /// _command starts at 8, meaning the group in _commands is used up and the next call must read
    /// a fresh one.
    /// </summary>
    private int _slot, _command = 8;
    private bool _initialized, _ended;
    public readonly SpssNumber[] Numbers;
    public long RowsProcessed { get; private set; }
    /// <summary>
    /// For zlib input this is the compressed position, and for portable input the physical offset,
    /// not a count of decoded bytes.
    /// </summary>
    public long BytesProcessed => _data.Format == SpssFileFormat.Por
        ? ((SpssPorInput)_input!).Bookmark().PhysicalOffset
        : _input is SpssZsavInput zsav ? zsav.PhysicalPosition : _input!.Position;

    public SpssRowCursor(SpssDataset data, bool[] selected, SpssDiagnosticLog diagnostics,
        SpssProgressReporter? progress = null, Action? checkDisposed = null) {
        _data = data; _selected = selected; _diagnostics = diagnostics; _progress = progress;
        _checkDisposed = checkDisposed;
        _floating = data.FloatingPointFormat.GetValueOrDefault();
        Numbers = new SpssNumber[data.Columns.Count];
        _characterOffsets = new int[data.Columns.Count];
        _characterLengths = new int[data.Columns.Count];
        var selectedCharacterWidth = 0;
        // Selected string columns are packed back to back in column order; widths 8 then 20 get
        // offsets 0 and 8 and a total of 28, and checked turns an overflowing sum into an
        // exception.
        for (var index = 0; index < selected.Length; index++)
            if (selected[index] && data.Columns[index].Width != 0) { _characterOffsets[index] = selectedCharacterWidth;
                selectedCharacterWidth = checked(selectedCharacterWidth + data.Columns[index].Width); }

        _numericSlots = new bool[data.SlotCount];
        _numericDestinations = new int[data.SlotCount]; Array.Fill(_numericDestinations, -1);
        var numerics = new System.Collections.Generic.List<NumericColumn>();
        var characters = new System.Collections.Generic.List<CharacterColumn>();
        for (var index = 0; index < data.Columns.Count; index++) {
            var column = data.Columns[index];
            // Only width-0 columns with a nonzero Slot are marked numeric; any slot left unmarked
            // is expanded as a string slot.
            if (column.Width == 0 && column.Slot != 0) { _numericSlots[column.DataSlotOffset] = true;
                if (selected[index]) { _numericDestinations[column.DataSlotOffset] = index;
                    // The offset is in bytes at 8 per slot, so slot 3 starts at byte 24.
                    numerics.Add(new(index, column.DataSlotOffset * 8)); }
            } else if (selected[index] && column.Width != 0) characters.Add(new(index, column.Width, [.. column.Segments]));
        }
        _numericColumns = [.. numerics]; _characterColumns = [.. characters];
        // The number table is built only for compressed system files in IBM 370 or big-endian IEEE
        // format; other formats expand commands into _row and decode from there.
        if (data.Format != SpssFileFormat.Por && data.Compression != SpssCompression.None &&
            _floating is SpssFloatingPointFormat.Ibm370 or SpssFloatingPointFormat.IeeeBigEndian)
            _numericCommands = CompileNumericCommands();
        // If opening the input or renting fails, Dispose releases whatever was already created
        // before the exception propagates.
        try {
            if (data.Format == SpssFileFormat.Por) {
                var por = new SpssPorInput(data.Source, data.Space, data.PorDataBookmark, diagnostics);
                _input = por; _por = new(data, por);
            } else {
                _input = data.Compression switch {
                    SpssCompression.Zlib => new SpssZsavInput(data, progress is null ? null : ReportBlock),
                    _ => new SpssSourceInput(data.Source, data.DataOffset) };
            }
            // At least one byte is rented so zero widths still give a buffer; rented arrays can be
            // longer, so every use slices to the exact width.
            _row = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(1, data.RowWidth));
            _characters = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(1, selectedCharacterWidth));
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Progress callback for the zlib input: between blocks it reports rows so far, honours
    /// cancellation and runs the owner's disposal check.
    /// </summary>
    private void ReportBlock(long bytes, System.Threading.CancellationToken token) {
        _progress!.Intermediate(RowsProcessed, bytes); token.ThrowIfCancellationRequested();
        _checkDisposed?.Invoke();
    }
    public ReadOnlySpan<byte> Character(int column) => _characters.AsSpan(_characterOffsets[column], _characterLengths[column]);

    public ValueTask<bool> MoveNextAsync(System.Threading.CancellationToken token) {
        if (_ended) return new(false);
        // Cancellation is polled only when the low ten bits of RowsProcessed are zero, i.e. once
        // per 1024 rows.
        if ((RowsProcessed & 1023) == 0) token.ThrowIfCancellationRequested();
        if (_por is not null) return MovePortableAsync(token);
        if (_data.Compression == SpssCompression.None) {
            // A whole row already in the buffer is decoded synchronously without allocating a
            // task.
            if (_data.RowWidth != 0 && _input!.AvailableCount >= _data.RowWidth) {
                DecodeBufferedRow(); return new(CompleteRow(true));
            }
            return ReadUncompressedAsync(token);
        }
        // Compressed data first tries to finish a case from buffered bytes; any other result tells
        // the refill what it is waiting for.
        var result = ReadBytecodeRow();
        return result == SystemRead.Row ? new(CompleteRow(true)) : RefillBytecodeAsync(result, token);
    }

    /// <summary>
    /// A false result latches _ended, so later calls return before touching the input.
    /// </summary>
    private bool CompleteRow(bool found) {
        if (found) RowsProcessed = checked(RowsProcessed + 1);
        else _ended = true;
        return found;
    }
    private async ValueTask<bool> MovePortableAsync(System.Threading.CancellationToken token) =>
        CompleteRow(await PortableAsync(token).ConfigureAwait(false));
    private async ValueTask<bool> PortableAsync(System.Threading.CancellationToken token) {
        // The first call skips the bookmark's byte count to reach the first case.
        if (!_initialized) { await _input!.SkipAsync(_data.PorDataBookmark.Skip, token).ConfigureAwait(false); _initialized = true; }
        if (!await _input!.EnsureAsync(1, token).ConfigureAwait(false)) throw new InvalidDataException("POR data lacks a terminal Z marker.");
        var syntax = _data.PorSyntax; var first = _input.Available[0];
        // Each byte is classified through the syntax table; a first byte that maps to Z ends the
        // data instead of starting a case.
        if (syntax[first] == (byte)'Z') {
            _input.Consume(1);
            // Everything after the marker, across all remaining buffers, must be padding before
            // the end is reported.
            do { ValidatePortablePadding(_input.Available); _input.Consume(_input.AvailableCount); }
            while (await _input.EnsureAsync(1, token).ConfigureAwait(false));
            return false;
        }
        if (_data.Columns.Count == 0) throw new InvalidDataException("Nonempty POR data with no variables.");
        for (var column = 0; column < _data.Columns.Count; column++) {
            var current = _data.Columns[column];
            if (current.Width == 0) {
                // Unselected columns are still parsed, because portable fields vary in length and
                // must be read to find the next one.
                var number = await _por!.NumberAsync(token).ConfigureAwait(false);
                if (_selected[column]) Numbers[column] = number;
                continue;
            }
            // A string field begins with a length, read with the column width passed along; its
            // bytes are then copied into the packed buffer or skipped.
            var length = await _por!.IntegerAsync(token, current.Width).ConfigureAwait(false);
            if (_selected[column]) {
                await _input.ReadExactlyAsync(_characters.AsMemory(_characterOffsets[column], length), token).ConfigureAwait(false);
                _characterLengths[column] = length;
            } else await _input.SkipAsync(length, token).ConfigureAwait(false);
        }
        return true;
    }
    private void ValidatePortablePadding(ReadOnlySpan<byte> bytes) {
        foreach (var value in bytes) {
            var type = _data.PorSyntax[value];
            // Only bytes that classify as a space or as Z count as padding.
            if (type is 32 or 90) continue;
            throw new InvalidDataException("Unexpected bytes after POR end marker.");
        }
    }
    private void DecodeBufferedRow() { var row = _input!.Available[.._data.RowWidth]; _input.Consume(_data.RowWidth); DecodeRow(row, true); }
    private async ValueTask<bool> ReadUncompressedAsync(System.Threading.CancellationToken token) {
        if (!await _input!.EnsureAsync(1, token).ConfigureAwait(false)) return CompleteRow(false);
        if (_data.RowWidth == 0) throw new InvalidDataException("Nonempty SAV data with no storage slots.");
        if (_input.AvailableCount >= _data.RowWidth) DecodeBufferedRow();
        else { await _input.ReadExactlyAsync(_row.AsMemory(0, _data.RowWidth), token).ConfigureAwait(false);
            DecodeRow(_row.AsSpan(0, _data.RowWidth), true); }
        return CompleteRow(true);
    }
    /// <summary>
    /// Runs the command state machine until a full case is built or input runs short. It returns
    /// CommandGroup when fewer than 8 bytes remain for the next group, Literal when a 253 lacks its
    /// 8 data bytes, and EndMarker on 252. Because progress lives in _command and _slot, the next
    /// call resumes where this one stopped.
    /// </summary>
    private SystemRead ReadBytecodeRow() {
        while (true) {
            if (_command == 8) {
                if (_input!.AvailableCount < 8) return SystemRead.CommandGroup;
                _input.Available[..8].CopyTo(_commands); _input.Consume(8); _command = 0;
            }
            var command = _commands[_command];
            // Command 0 is skipped without using up a slot.
            if (command == 0) { _command++; continue; }
            if (command == 252) { _command++; return SystemRead.EndMarker; }
            // A full case resets _slot to 0, so this is reached only when the dataset has zero
            // storage slots.
            if (_slot >= _data.SlotCount) throw new InvalidDataException("SAV command has no dictionary slot.");
            // This check comes before _command++, so on retry the same 253 command is seen again.
            if (command == 253 && _input!.AvailableCount < 8) return SystemRead.Literal;
            _command++;
            // With a number table, numeric slots go straight into Numbers; an unselected numeric
            // slot still consumes its literal bytes.
            if (_numericCommands is not null && _numericSlots![_slot]) {
                var column = _numericDestinations![_slot];
                if (column >= 0) Numbers[column] = command == 253
                    ? SpssNumericCodec.Decode(_input!.Available[..8], _floating, _data.SystemMissingWord)
                    : _numericCommands[command];
                if (command == 253) _input!.Consume(8);
            } else if (command == 253) {
                _input!.Available[..8].CopyTo(_row!.AsSpan(_slot * 8, 8)); _input.Consume(8);
            } else ExpandCommand(command, _slot);
            // A case can end partway through a group; the rest of _commands then serves the next
            // case.
            if (++_slot == _data.SlotCount) break;
        }
        // Numbers are decoded from _row only when no table has already filled them.
        _slot = 0; DecodeRow(_row!.AsSpan(0, _data.RowWidth), _numericCommands is null);
        return SystemRead.Row;
    }
    /// <summary>
    /// Waits for input according to why ReadBytecodeRow stopped, then retries, recursing until a
    /// case or the end is reached.
    /// </summary>
    private async ValueTask<bool> RefillBytecodeAsync(SystemRead result, System.Threading.CancellationToken token) {
        // After the end command, fewer than 8 further bytes are allowed in total, and each must be
        // zero or space.
        if (result == SystemRead.EndMarker) {
            int additional = 0;
            do {
                additional = checked(additional + _input!.AvailableCount);
                if (additional >= 8) throw new InvalidDataException("Data follows the SAV end command.");
                ValidateSystemPadding(_input.Available, _input.Position);
                _input.Consume(_input.AvailableCount);
            } while (await _input.EnsureAsync(1, token).ConfigureAwait(false));
            return EndSystemRows();
        }
        // If input ends before a full group, a pending literal is an error; otherwise the leftover
        // partial group must be padding and reading ends.
        if (!await _input!.EnsureAsync(8, token).ConfigureAwait(false)) {
            if (result == SystemRead.Literal)
                throw new InvalidDataException($"Truncated SAV literal at offset {_input.Position}.");
            ValidateSystemPadding(_input.Available, _input.Position); _input.Consume(_input.AvailableCount); return EndSystemRows();
        }
        result = ReadBytecodeRow();
        return result == SystemRead.Row ? CompleteRow(true) : await RefillBytecodeAsync(result, token).ConfigureAwait(false);
    }
    private bool EndSystemRows() {
        // Input that ends with part of a case built is rejected rather than returned as a partial
        // row.
        if (_slot != 0) throw new InvalidDataException("Compressed SAV ends inside a case.");
        return CompleteRow(false);
    }
    /// <summary>
    /// Builds the table by encoding each command's value in the file's floating format and decoding
    /// it back, so results match the expand-then-decode path; with Bias 100, command 105 gives 5.0.
    /// Entries 0, 252 and 253 stay default because those commands never index the table.
    /// </summary>
    private SpssNumber[] CompileNumericCommands() {
        var result = new SpssNumber[256]; Span<byte> encoded = stackalloc byte[8];
        for (var command = 1; command <= 255; command++) {
            if (command == 252 || command == 253) continue;
            if (command == 254) encoded.Fill((byte)' ');
            else if (command == 255) WriteSystemMissing(encoded);
            else SpssNumericCodec.Encode(command - _data.Bias, _floating, encoded);
            result[command] = SpssNumericCodec.Decode(encoded, _floating, _data.SystemMissingWord);
        }
        return result;
    }
    private void WriteSystemMissing(Span<byte> target) {
        // A dataset system-missing word takes precedence and is written little-endian; otherwise a
        // fixed pattern in the format's byte order, or all 255 bytes, is used.
        if (_data.SystemMissingWord is { } word) BinaryPrimitives.WriteUInt64LittleEndian(target, word);
        else if (_floating == SpssFloatingPointFormat.IeeeLittleEndian) BinaryPrimitives.WriteUInt64LittleEndian(target, 0xFFEFFFFFFFFFFFFFUL);
        else if (_floating == SpssFloatingPointFormat.IeeeBigEndian) BinaryPrimitives.WriteUInt64BigEndian(target, 0xFFEFFFFFFFFFFFFFUL);
        else target.Fill(255);
    }
    private void ExpandCommand(byte command, int slot) {
        var target = _row!.AsSpan(slot * 8, 8);
        if (command == 254) { target.Fill((byte)' '); return; }
        // Command 255 means system missing only in a numeric slot; in a string slot it falls
        // through and is encoded as 255 minus Bias.
        if (command == 255 && _numericSlots![slot]) {
            WriteSystemMissing(target);
            return;
        }

        // Other commands stand for command minus Bias, so command 101 with Bias 100 becomes 1.0,
        // encoded into the slot's 8 bytes.
        double value = command - _data.Bias;
        if (!_numericSlots![slot] && value != 0)
            _diagnostics.Add("NumericStringCommand", "A nonzero numeric compression command was reconstructed in a string slot.", _input!.Position);
        SpssNumericCodec.Encode(value, _floating, target);
    }
    private void ValidateSystemPadding(ReadOnlySpan<byte> bytes, long offset) {
        // Only zero and space bytes are accepted, and any nonempty padding is still logged at the
        // given offset.
        foreach (var value in bytes) if (value is not (0 or 32)) throw new InvalidDataException("Invalid partial SAV command group or trailing data.");
        if (!bytes.IsEmpty) _diagnostics.Add("TrailingBytecodePadding", "Short zero/space padding follows complete SAV bytecode groups.", offset);
    }
    private void DecodeRow(ReadOnlySpan<byte> row, bool decodeNumbers) {
        if (decodeNumbers) foreach (var column in _numericColumns) {
            var number = SpssNumericCodec.Decode(row.Slice(column.Offset, 8), _floating, _data.SystemMissingWord);
            Numbers[column.Index] = number;
            if (number.ReservedOperand) _diagnostics.Add("ReservedVaxOperand", "A reserved VAX operand was retained as ordinary NaN.", _input!.Position);
        }
        foreach (var column in _characterColumns) {
            var offset = 0;
            foreach (var segment in column.Segments) {
                // A long string spans several segments, each adding up to its declared width until
                // the column width is reached; width 300 with two segments declaring 255 copies
                // 255 then 45 bytes.
                var length = Math.Min(segment.DeclaredWidth, column.Width - offset);
                row.Slice(segment.DataSlotOffset * 8, length).CopyTo(_characters!.AsSpan(_characterOffsets[column.Index] + offset));
                offset += length;
            }
            _characterLengths[column.Index] = offset;
        }
    }
    public void Dispose() { _por?.Dispose(); _input?.Dispose();
        // Exchange nulls each buffer before returning it, so a second Dispose returns neither
        // buffer twice; buffers are cleared on return.
        if (Interlocked.Exchange(ref _row, null) is { } row) System.Buffers.ArrayPool<byte>.Shared.Return(row, true);
        if (Interlocked.Exchange(ref _characters, null) is { } characters) System.Buffers.ArrayPool<byte>.Shared.Return(characters, true);
    }
    private enum SystemRead { Row, CommandGroup, Literal, EndMarker }
    private readonly record struct NumericColumn(int Index, int Offset);
    private readonly record struct CharacterColumn(int Index, int Width, SpssStringSegment[] Segments);
}
