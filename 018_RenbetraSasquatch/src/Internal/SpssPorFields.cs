/*
 * Reads POR fields from a buffered input: one-byte tags, numeric tokens, counted strings and
 * column values. Each byte is translated through the dataset's PorSyntax map before it is
 * validated, so the dataset must already hold an initialized character table. Once BeginRecord has
 * run, every byte consumed through this class is also copied into a capture buffer. EndRecord
 * returns the bytes copied since the last BeginRecord together with their starting offset, and
 * capture is cleared at each BeginRecord but not turned off.
 */
namespace Renbetra.Sasquatch.Internal;

using System;
using System.Buffers;
using Sasquatch;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// POR field decoding with capture of raw record bytes.
/// </summary>
internal sealed class SpssPorFields : IDisposable {
    private SpssDataset _data = null!;
    private SpssPorInput _input = null!;
    /// <summary>
    /// Holds the current token's translated bytes; its 4096-byte length is the token length limit.
    /// </summary>
    private readonly byte[] _numeric = null!;
    private readonly SpssPorNumber _number = null!;
    private ArrayBufferWriter<byte>? _capture;
    private long _offset;

    public SpssPorFields(SpssDataset data, SpssPorInput input) {
        _data = data;
        _input = input;
        _numeric = new byte[4096];
        _number = new();
    }

    public SpssPorInput Input => _input;


    /// <summary>Begins capturing the following lossless record.</summary>
    public void BeginRecord() {
        _capture ??= new();
        _capture.Clear();
        _offset = _input.Bookmark().PhysicalOffset;
    }

    /// <summary>Ends capture and returns the raw record bytes.</summary>
    public SpssDictionaryRecord EndRecord(int tag) =>
        new(tag, null, _offset, _capture!.WrittenSpan.ToArray());

    /// <summary>
    /// Each captured byte is charged twice against the dataset's metadata reservation before it is
    /// stored.
    /// </summary>
    private void Capture(ReadOnlySpan<byte> bytes) {
        if (_capture is not null) {
            _data.ReserveMetadata((long)bytes.Length * 2);
            _capture.Write(bytes);
        }
    }

    public async ValueTask<byte> TagAsync(CancellationToken token) {
        if (!await _input.EnsureAsync(1, token).ConfigureAwait(false)) throw new InvalidDataException("Missing POR record tag or end marker.");
        // The tag is translated to its syntax character, and a byte that is not a syntax character
        // becomes 0.
        byte value = _data.PorSyntax[_input.Available[0]];
        Capture(_input.Available[..1]);
        _input.Consume(1);
        return value;
    }

    public async ValueTask<int> IntegerAsync(CancellationToken token, int maximum = 1_000_000) {
        int n = await TokenAsync(token).ConfigureAwait(false);
        return SpssPorNumber.Integer(_numeric.AsSpan(0, n), maximum);
    }

    public async ValueTask<SpssNumber> NumberAsync(CancellationToken token) {
        int n = await TokenAsync(token).ConfigureAwait(false);
        return _number.Parse(_numeric.AsSpan(0, n), token);
    }

    public async ValueTask<SpssValue> ValueAsync(SpssColumn column, CancellationToken token) {
        if (column.Width == 0) {
            int n = await TokenAsync(token).ConfigureAwait(false);
            var number = _number.Parse(_numeric.AsSpan(0, n), token);
            var raw = new byte[n];
            // Raw bytes are rebuilt from the translated token, including leading spaces and the
            // terminator. Each one is the file table's byte for that portable position, not
            // necessarily the byte that was read.
            for (int i = 0; i < n; i++) raw[i] = _data.PorTable[PortableIndex(_numeric[i])];
            return new(number.Value, null, raw, number.IsSystemMissing);
        }
        var bytes = await StringAsync(token).ConfigureAwait(false);
        return new(null, _data.Text(bytes), bytes);
    }

    /// <summary>
    /// Inverts the syntax translation: digits map to positions 64–73, letters to 74–99, and each
    /// punctuation character to its fixed position.
    /// </summary>
    private static int PortableIndex(byte ascii) => ascii switch {
        >= (byte)'0' and <= (byte)'9' => ascii - '0' + 64,
        >= (byte)'A' and <= (byte)'Z' => ascii - 'A' + 74,
        (byte)' ' => 126,
        (byte)'.' => 127,
        (byte)'+' => 130,
        (byte)'*' => 137,
        (byte)'-' => 141,
        (byte)'/' => 142,
        _ => throw new InvalidDataException("Invalid POR numeric syntax.")
    };

    public async ValueTask<byte[]> StringAsync(CancellationToken token) {
        int count = await IntegerAsync(token, _data.Settings.MetadataLimit).ConfigureAwait(false);
        // The declared length must leave at least one unread physical byte per started group of
        // 80, so a length of 81 needs 2. The metadata budget is reserved before the array is
        // allocated.
        if (_data.Source.Length - _input.Bookmark().PhysicalOffset < (count + 79L) / 80)
            throw new InvalidDataException("POR string length exceeds remaining physical geometry.");
        _data.ReserveMetadata(count);
        var bytes = new byte[count];
        await ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return bytes;
    }

    public async ValueTask ReadExactlyAsync(Memory<byte> destination, CancellationToken token) {
        await _input.ReadExactlyAsync(destination, token).ConfigureAwait(false);
        Capture(destination.Span);
    }

    /// <summary>
    /// Nothing is consumed while scanning. Bytes are read in place at index count of the input
    /// window, which EnsureAsync grows one byte past what has been scanned. The whole token is
    /// captured and consumed at its end.
    /// </summary>
    private async ValueTask<int> TokenAsync(CancellationToken token) {
        int count = 0;
        bool missing = false, started = false;
        while (true) {
            if (count == _numeric.Length) throw new InvalidDataException("POR numeric token exceeds the digit limit.");
            if (!await _input.EnsureAsync(count + 1, token).ConfigureAwait(false)) throw new InvalidDataException("Truncated POR numeric token.");
            int limit = Math.Min(_input.AvailableCount, _numeric.Length);
            while (count < limit) {
                byte value = _data.PorSyntax[_input.Available[count]];
                _numeric[count++] = value;
                // Leading spaces are stored but do not start the token. A leading '*' marks
                // missing, and the single byte after it ends the token without being validated;
                // otherwise the token runs until '/'.
                if (!started && value == (byte)' ') continue;
                if (!started) { started = true; missing = value == (byte)'*'; if (missing) continue; }
                if (value is (byte)'/' || missing) {
                    Capture(_input.Available[..count]); _input.Consume(count); return count;
                }
                bool digit = value is >= (byte)'0' and <= (byte)'9';
                bool special = value is (byte)'.' or (byte)'+' or (byte)'-';
                // Besides digits and the point and sign characters, letters A through T are
                // accepted; anything else, including an embedded space, throws.
                bool marker = value is >= (byte)'A' and <= (byte)'T';
                if (!digit && !special && !marker)
                    throw new InvalidDataException($"Invalid POR numeric character at logical offset {_input.Position + count - 1}.");
            }
        }
    }

    /// <summary>
    /// Only the number parser is disposed; the dataset and the input are not owned by this class.
    /// </summary>
    public void Dispose() => _number.Dispose();
}
