/*
 * Reads values from an R serialized dataset for Arrow conversion: numeric words by row, character
 * vectors as raw or UTF-8 bytes, and factor level dictionaries cached per levels node. Every read
 * sets the position of one shared RInput and then reads, so calls on one instance share that
 * position and the rented scratch buffers. In ASCII representation a cursor lets sequential reads
 * continue without reseeking. FactorBytes and BatchBytes are both subtracted from
 * MaximumWorkingBytes when budgeting dictionaries.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class RAccessor : IDisposable
{
	private readonly RDataset _data;
	private readonly RInput _input;
	private Dictionary<long, IArrowArray>? _factorLevels;
	internal long FactorBytes { get; private set; }
	internal long BatchBytes { get; set; }
	private byte[] _bytes = Array.Empty<byte>();
	private byte[] _utf8 = Array.Empty<byte>();
	private char[] _characters = Array.Empty<char>();
	private readonly RNumericCursor _cursor = new();

	internal RAccessor(RDataset data)
	{
		_data = data;
		// The second argument is MaximumWorkingBytes divided by 512 KiB and clamped to 1..16, so 4
		// MiB gives 8 and 1 GiB gives 16.
		_input = new(data.Source, Math.Clamp(data.Options.MaximumWorkingBytes / (1 << 19), 1, 16))
		{ Ascii = data.Parser.Representation == RRepresentation.Ascii, Little = data.Parser.Representation == RRepresentation.BinaryLittleEndian };
		// If a rent throws, Dispose returns only the buffers already rented, because the initial
		// empty arrays have length zero and are skipped.
		try { _bytes = ArrayPool<byte>.Shared.Rent(4096); _utf8 = ArrayPool<byte>.Shared.Rent(4096); _characters = ArrayPool<char>.Shared.Rent(4096); }
		catch { Dispose(); throw; }
	}

	/// <summary>
	/// The dictionary for plan.Levels is built once and kept in the cache. Each call returns a new
	/// array over retained data, so the caller disposes its own copy while the cached one lives
	/// until Dispose.
	/// </summary>
	internal async ValueTask<IArrowArray> RetainFactorLevelsAsync(RColumnPlan plan, MemoryAllocator allocator, CancellationToken token)
	{
		_factorLevels ??= new();
		if (!_factorLevels.TryGetValue(plan.Levels, out IArrowArray? cached))
		{
			RNode levels = _data.Index.Get(plan.Levels);
			long available = _data.Options.MaximumWorkingBytes - FactorBytes - BatchBytes;
			// This assumes at least 16 bytes per level, so with 1,600 bytes left at most 100
			// levels pass.
			if (levels.Length > int.MaxValue || levels.Length > available / 16)
				throw new InvalidDataException("R factor dictionary exceeds MaximumWorkingBytes or Arrow array capacity.");
			RColumnPlan levelPlan = new() { Id = plan.Levels, Node = levels, Kind = RColumnKind.Text, Type = ((DictionaryType)plan.Type).ValueType, Mode = plan.Mode };
			RArrayBuffer buffer = new(levelPlan.Type, (int)levels.Length);
			for (long value = 0; value < levels.Length; value++)
			{
				if ((value & 1023) == 0) token.ThrowIfCancellationRequested();
				await buffer.AppendAsync(_data, this, levelPlan, levels, value, token).ConfigureAwait(false);
				// Checking after every append makes an oversized dictionary fail before it is
				// fully read.
				if (buffer.Bytes > available) throw new InvalidDataException("R factor dictionaries exceed MaximumWorkingBytes.");
			}
			cached = await buffer.BuildAsync(_data, this, levelPlan, allocator, token, false).ConfigureAwait(false);
			try
			{
				long bytes = 0;
				// The real buffer sizes are summed with overflow checking, because they can differ
				// from the estimate kept while appending.
				foreach (ArrowBuffer source in cached.Data.Buffers) bytes = checked(bytes + source.Length);
				if (bytes > available) throw new InvalidDataException("R factor dictionary buffers exceed MaximumWorkingBytes.");
				_factorLevels.Add(plan.Levels, cached);
				FactorBytes += bytes;
			}
			catch { ((IDisposable)cached).Dispose(); throw; }
		}
		return ArrowArrayFactory.BuildArray(cached!.Data.Retain());
	}

	/// <summary>
	/// Logical and integer NA is int.MinValue in the low 32 bits. A double is missing only when all
	/// tag bits are set and the low word equals MissingWord.
	/// </summary>
	internal static bool IsMissing(int type, long word) =>
		type is RTypes.Logical or RTypes.Integer ? (int)word == int.MinValue
		: (word & RValues.DoubleTag) == RValues.DoubleTag && (uint)word == RValues.MissingWord;

	/// <summary>
	/// component is 0 for the real part and 1 for the imaginary part of a complex value.
	/// </summary>
	internal async ValueTask<long> WordAsync(RNode node, long row, int component, CancellationToken token, RNumericCursor? cursor = null)
	{
		cursor ??= _cursor;
		if (row < 0 || row >= node.Length) throw new InvalidDataException("R value index escaped its vector.");
		int scalar = node.Type is RTypes.Logical or RTypes.Integer ? 4 : node.Type is RTypes.Raw ? 1 : node.Type is RTypes.Complex ? 16 : 8, width = scalar;
		// Binary input is addressed directly. For a complex value, row 3 component 1 is Payload +
		// 48 + 8.
		if (!_input.Ascii) _input.Position = checked(node.Payload + row * width + component * 8);
		else if (cursor.Offset == node.Offset && cursor.Next == row * (node.Type == RTypes.Complex ? 2 : 1) + component)
			_input.Position = cursor.Position;
		else
		{
			// The seek goes to the indexed start of the row's 1024-row block and then skips
			// forward. For row 2500 that is block 2, skipping 452 rows from 2048.
			_input.Position = _data.Index.Edge(node.Children, row >> 10);
			long skip = row & -1024L;
			while (skip < row)
			{
				await ReadWordAsync(node.Type, token).ConfigureAwait(false);
				if (node.Type == RTypes.Complex) await ReadWordAsync(node.Type, token).ConfigureAwait(false);
				skip++;
			}
			// For the imaginary part, the real word of the target row is read first and discarded.
			if (component == 1) await _input.RealBitsAsync(token).ConfigureAwait(false);
		}
		long value = await ReadWordAsync(node.Type, token).ConfigureAwait(false);
		cursor.Position = _input.Position;
		cursor.Offset = node.Offset;
		// Next counts words, so complex rows count twice. Row 5 component 1 gives 12, which
		// matches a following read of row 6 component 0.
		cursor.Next = row * (node.Type == RTypes.Complex ? 2 : 1) + component + 1;
		return value;
	}

	private async ValueTask<long> ReadWordAsync(int type, CancellationToken token) =>
		type is RTypes.Logical or RTypes.Integer ? await _input.IntAsync(token).ConfigureAwait(false)
		: type == RTypes.Raw ? await _input.RawByteAsync(token).ConfigureAwait(false)
		: await _input.RealBitsAsync(token).ConfigureAwait(false);

	internal async ValueTask<double> NumberAsync(RNode node, long row, CancellationToken token)
	{
		long word = await WordAsync(node, row, 0, token, null).ConfigureAwait(false);
		return node.Type is RTypes.Logical or RTypes.Integer ? unchecked((int)word) : BitConverter.Int64BitsToDouble(word);
	}

	internal async ValueTask<ReadOnlyMemory<byte>?> TextBytesAsync(long id, bool decode, CancellationToken token)
	{
		RNode node = _data.Index.Get(_data.Index.Resolve(id));
		if (node.Type != RTypes.Character) throw new InvalidDataException("R character vector contains a non-character value.");
		// A length of -1 marks an NA string, which is returned as null.
		if (node.Length == -1) return null;
		int length = checked((int)node.Length);
		Grow(ref _bytes, length);
		_input.Position = node.Payload;
		await _input.StringBytesAsync(length, _bytes, token).ConfigureAwait(false);
		// The returned memory points into reused scratch buffers. It stays valid only until the
		// next text call on this instance.
		if (!decode) return _bytes.AsMemory(0, length);
		Encoding encoding = _data.TextEncoding(node);
		int characters = encoding.GetCharCount(_bytes, 0, length);
		// The limit allows 6 bytes per decoded character, plus the raw bytes and the input cache.
		if (length + (long)characters * 6 + _input.CacheBytes > _data.Options.MaximumWorkingBytes)
			throw new InvalidDataException("R transcoding scratch exceeds MaximumWorkingBytes.");
		if (_characters.Length < characters)
		{
			// The larger buffer is rented before the old one is returned, so a failed rent leaves
			// _characters as it was.
			char[] larger = ArrayPool<char>.Shared.Rent(characters);
			ArrayPool<char>.Shared.Return(_characters); _characters = larger;
		}
		encoding.GetChars(_bytes.AsSpan(0, length), _characters);
		int utf8 = Encoding.UTF8.GetByteCount(_characters, 0, characters);
		Grow(ref _utf8, utf8);
		Encoding.UTF8.GetBytes(_characters.AsSpan(0, characters), _utf8);
		return _utf8.AsMemory(0, utf8);
	}
	private static void Grow(ref byte[] buffer, int length)
	{
		if (buffer.Length < length) { byte[] larger = ArrayPool<byte>.Shared.Rent(length); ArrayPool<byte>.Shared.Return(buffer); buffer = larger; }
	}
	internal async ValueTask<string?> TextAsync(long id, CancellationToken token) => await TextBytesAsync(id, true, token).ConfigureAwait(false) is { } bytes ? Encoding.UTF8.GetString(bytes.Span) : null;
	public void Dispose()
	{
		// Cached dictionaries are disposed here. Arrays handed out by RetainFactorLevelsAsync hold
		// their own retained data.
		if (_factorLevels is not null) { foreach (IArrowArray level in _factorLevels.Values) level.Dispose(); _factorLevels.Clear(); }
		_input.Dispose(); if (_bytes.Length != 0) ArrayPool<byte>.Shared.Return(_bytes); if (_utf8.Length != 0) ArrayPool<byte>.Shared.Return(_utf8); if (_characters.Length != 0) ArrayPool<char>.Shared.Return(_characters);
	}
}
internal sealed class RNumericCursor
{
	/// <summary>
	/// Offset is compared with node.Offset and starts at -1. Next is the word index expected next,
	/// and Position is the input position after the last read.
	/// </summary>
	internal long Offset = -1, Next, Position;
}
