/*
 * Indexes an R serialization stream (RData or RDS) into an RIndex of nodes without decoding
 * values. It records offsets, lengths and child edges, and checks the stream against the resource
 * limits in RReaderOptions. ParseAsync reads the header first and, for version 1, the legacy
 * symbol and environment tables. It then drives one explicit LIFO work stack instead of recursion,
 * so each Read, Sequence, Language or Constants step pushes its follow-up steps in reverse reading
 * order. Back-references resolve through a reference table that grows as items are registered, and
 * byte budgets are reported through the charge callback.
 */
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal sealed class RParser {
    private enum Action {
        Read,
        Finish,
        Sequence,
        Register,
        Constants,
        Language,
        Release
    }

    /// <summary>
    /// One pending step. Node is the target or parent id and Slot is the child slot, with -1
    /// meaning the attribute edge. Count is overloaded: element count for Sequence, byte amount for
    /// Release, and the construct's starting stream offset for Language and bytecode. Kind selects
    /// the Sequence element mode (1 legacy strings, 2 bytecode constants, 3 language elements) or
    /// carries the construct code for Language.
    /// </summary>
    private readonly record struct Work(
        Action Action,
        long Node,
        long Slot = 0,
        long Count = 0,
        int Depth = 0,
        int Kind = 0,
        Repetitions? Repetitions = null);

    /// <summary>
    /// Shared table for one bytecode body: a slot stays -1 until construct 244 defines it, and
    /// construct 243 may only point at a defined slot.
    /// </summary>
    private sealed class Repetitions {
        internal readonly long[] Nodes;
        public Repetitions(int count) { Nodes = Enumerable.Repeat(-1L, count).ToArray(); }
    }

    private readonly RReaderOptions _options;
    private readonly RInput _input;
    private readonly RIndex _index;
    private readonly IProgress<RProgress>? _progress;
    /// <summary>
    /// Receives byte deltas for memory accounting; positive amounts reserve budget and the Release
    /// step passes a negative amount to return it.
    /// </summary>
    private readonly Action<long> _charge;
    private long _reported;
    private long _nextReport;
    /// <summary>
    /// Node ids in registration order; a 1-based reference number n resolves to _references[n - 1].
    /// </summary>
    private readonly List<long> _references = [];
    private readonly Stack<Work> _work = new();
    private long[] _symbols = Array.Empty<long>();
    private long[] _environments = Array.Empty<long>();
    /// <summary>
    /// Stays -1 until Attach is called with a negative parent, which happens only for the top-level
    /// read.
    /// </summary>
    private long _root = -1;

    internal RParser(RReaderOptions options, RInput input, RIndex index, IProgress<RProgress>? progress, Action<long> charge) {
        _options = options; _input = input; _index = index; _progress = progress; _charge = charge;
    }
    /// <summary>
    /// Set by HeaderAsync; Writer and Minimum stay null for version 1, and EncodingName is only
    /// read for version 3.
    /// </summary>
    internal RFileFormat Format { get; private set; }
    internal int Version { get; private set; }
    internal RRepresentation Representation { get; private set; }
    internal int? Writer { get; private set; }
    internal int? Minimum { get; private set; }
    internal string? EncodingName { get; private set; }
    internal long HeaderLength { get; private set; }
    internal long? RootFlagsOffset { get; private set; }

    /// <summary>
    /// The root read is pushed with parent -1 so that Attach stores its id in _root. Legacy tables
    /// must be parsed before it because version-1 items refer into them.
    /// </summary>
    internal async ValueTask<long> ParseAsync(CancellationToken token) {
        await HeaderAsync(token).ConfigureAwait(false);
        _progress?.Report(new RProgress(RProgressPhase.Indexing, 0, _input.Length));
        if (Version == 1) await LegacyTablesAsync(token).ConfigureAwait(false);
        _work.Push(new Work(Action.Read, -1));
        await DrainAsync(token).ConfigureAwait(false);
        // ASCII streams may end with whitespace, which is consumed here; the following check then
        // requires that no bytes remain in either mode.
        if (_input.Ascii) while (_input.Position < _input.Length)
                if (!RInput.White(await _input.ByteAsync(token).ConfigureAwait(false))) throw new InvalidDataException("Unexpected bytes after the R serialization root.");
        if (_input.Position != _input.Length) throw new InvalidDataException("Unexpected bytes after the R serialization root.");
        _progress?.Report(new RProgress(RProgressPhase.Indexing, _input.Length, _input.Length));
        token.ThrowIfCancellationRequested();
        return _root;
    }

    /// <summary>
    /// An RData wrapper begins with 'R', 'D', a representation byte and a version digit. Versions 2
    /// and 3 repeat the representation on a second line, which must match. Any other first byte is
    /// taken as the representation of a plain RDS stream.
    /// </summary>
    private async ValueTask HeaderAsync(CancellationToken token) {
        byte marker = await _input.ByteAsync(token).ConfigureAwait(false);
        int declared = 0;
        if (marker == (byte)'R') {
            if (await _input.ByteAsync(token).ConfigureAwait(false) != 'D') throw new InvalidDataException("Not an RData serialization header.");
            Format = RFileFormat.RData;
            marker = await _input.ByteAsync(token).ConfigureAwait(false);
            declared = await _input.ByteAsync(token).ConfigureAwait(false) - '0';
            if (declared is < 1 or > 3) throw new NotSupportedException("Only RData serialization versions 1 through 3 are supported.");
            await NewlineAsync(token).ConfigureAwait(false);
            if (declared != 1) {
                if (await _input.ByteAsync(token).ConfigureAwait(false) != marker) throw new InvalidDataException("RData wrapper and serialization representations conflict.");
                await NewlineAsync(token).ConfigureAwait(false);
            }
        } else {
            Format = RFileFormat.Rds;
            await NewlineAsync(token).ConfigureAwait(false);
        }
        // 'A' selects ASCII, 'X' big-endian XDR and 'B' native binary, whose byte order is
        // inferred below.
        if (marker is not ((byte)'A' or (byte)'B' or (byte)'X')) throw new NotSupportedException("Unrecognized R serialization representation.");
        _input.Ascii = marker == (byte)'A';
        _input.Little = false;
        // Native binary order is probed by reading the first integer both ways and rewinding each
        // time. For version 1 that integer is the symbol-table count, so it must fit the reference
        // limit; otherwise it is the format version, so it must be 2 or 3. For example, bytes 00
        // 00 00 02 give big = 2 and little = 33554432, so big-endian wins.
        if (marker == (byte)'B') {
            long start = _input.Position;
            int big = await _input.IntAsync(token).ConfigureAwait(false);
            _input.Position = start;
            _input.Little = true;
            int little = await _input.IntAsync(token).ConfigureAwait(false);
            _input.Position = start;
            bool bigPlausible = declared == 1 ? big >= 0 && big <= _options.MaximumReferences : big is 2 or 3;
            bool littlePlausible = declared == 1 ? little >= 0 && little <= _options.MaximumReferences : little is 2 or 3;
            // An explicit byte order wins but must still be plausible. Without one, the case where
            // both orders are plausible and the case where neither is both throw.
            if (_options.NativeByteOrder is { } order) {
                _input.Little = order == RByteOrder.LittleEndian;
                if (_input.Little ? !littlePlausible : !bigPlausible)
                    throw new InvalidDataException("The selected R native byte order conflicts with the header.");
            } else if (bigPlausible == littlePlausible) {
                throw new NotSupportedException("R native byte order is ambiguous; select NativeByteOrder explicitly.");
            } else _input.Little = littlePlausible;
        }
        Representation = marker switch { (byte)'A' => RRepresentation.Ascii, (byte)'X' => RRepresentation.Xdr, _ => _input.Little ? RRepresentation.BinaryLittleEndian : RRepresentation.BinaryBigEndian };
        // Version 1 has no version integer, so the declared digit is used. RDS version 1 is
        // rejected, and an RData digit must equal the stream version.
        Version = declared == 1 ? 1 : await _input.IntAsync(token).ConfigureAwait(false);
        if (Version is < 1 or > 3 || (Format == RFileFormat.Rds && Version == 1) || (declared != 0 && Version != declared)) throw new InvalidDataException("Unsupported or conflicting R serialization version.");
        if (Version != 1) {
            Writer = await _input.IntAsync(token).ConfigureAwait(false);
            Minimum = await _input.IntAsync(token).ConfigureAwait(false);
            if (Version == 3) {
                // The native encoding name is capped at 1024 bytes and decoded with throwing
                // UTF-8, so malformed bytes fail the parse.
                int length = await _input.IntAsync(token).ConfigureAwait(false);
                if (length is < 0 or > 1024) throw new InvalidDataException("Invalid R native-encoding header length.");
                byte[] bytes = new byte[length];
                await _input.StringBytesAsync(length, bytes, token).ConfigureAwait(false);
                EncodingName = new UTF8Encoding(false, true).GetString(bytes);
            }
        }
        // The header ends here; everything after this offset is item data.
        HeaderLength = _input.Position;
    }

    private async ValueTask NewlineAsync(CancellationToken token) {
        // Accepts either LF or CR LF; a lone CR followed by anything else fails.
        byte a = await _input.ByteAsync(token).ConfigureAwait(false); if (a == 13) a = await _input.ByteAsync(token).ConfigureAwait(false);
        if (a != 10) throw new InvalidDataException("Invalid R header line ending.");
    }

    /// <summary>
    /// Validates a declared count against its own maximum and against the metadata budget at 8
    /// bytes per entry; negative counts are rejected.
    /// </summary>
    private int Count(int value, int maximum, string what) {
        if (value < 0 || value > maximum || value * 8L > _options.MaximumMetadataBytes) throw new InvalidDataException("R " + what + " exceeds its resource limit.");
        return value;
    }

    /// <summary>
    /// A deferred add only allocates an id, and the caller must store the node later with
    /// _index.Set; either path counts toward MaximumNodes.
    /// </summary>
    private long Add(RNode node, bool deferred = false) {
        if (_index.Count >= _options.MaximumNodes) throw new InvalidDataException("R node limit exceeded.");
        return deferred ? _index.Allocate() : _index.Add(node);
    }

    /// <summary>
    /// Slot -1 stores the child in the parent's Attributes field, rewriting the whole parent
    /// record. Other slots write into the parent's reserved child-edge block.
    /// </summary>
    private void Attach(long parent, long slot, long child) {
        if (parent < 0) _root = child;
        else {
            var owner = _index.Get(parent);
            if (slot < 0) { owner.Attributes = child; _index.Set(parent, owner); } else _index.SetEdge(owner.Children, slot, child);
        }
    }

    /// <summary>
    /// Each popped step may push more steps, so the loop ends only when the whole subtree, or
    /// legacy environment, is read. Depth and stack size, at 64 bytes per entry, are checked before
    /// every step.
    /// </summary>
    private async ValueTask DrainAsync(CancellationToken token) {
        while (_work.TryPop(out Work work)) {
            token.ThrowIfCancellationRequested();
            if (work.Depth > _options.MaximumDepth || _work.Count * 64L > _options.MaximumWorkingBytes) throw new InvalidDataException("R traversal depth or working-memory limit exceeded.");
            switch (work.Action) {
                case Action.Read:
                    if (Version == 1) await LegacyItemAsync(work, token).ConfigureAwait(false); else await ItemAsync(work, token).ConfigureAwait(false);
                    break;
                case Action.Finish:
                    // Records where the item ended once all its children are read. Type 238 nodes
                    // also expose their third child as their attributes.
                    var n = _index.Get(work.Node); n.End = _input.Position; if (n.Type == 238) n.Attributes = _index.Edge(n.Children, 2); _index.Set(work.Node, n);
                    break;
                case Action.Register:
                    Register(work.Node);
                    break;
                case Action.Release:
                    _charge(-work.Count);
                    break;
                // A sequence re-pushes itself with the next slot before pushing the child step.
                // The child therefore runs first and the continuation runs after it completes, so
                // slots are filled in order 0, 1, … Count-1.
                case Action.Sequence:
                    if (work.Slot < work.Count) {
                        _work.Push(work with { Slot = work.Slot + 1 });
                        if (work.Kind == 1) {
                            long child = await LegacyStringAsync(work.Node, work.Slot, token).ConfigureAwait(false); Attach(work.Node, work.Slot, child);
                        } else if (work.Kind is 2 or 3) {
                            // Bytecode constants and language elements start with a construct
                            // integer. begin keeps the construct's start offset, carried in Count,
                            // for nodes created without a flags word.
                            long begin = _input.Position; int construct = await _input.IntAsync(token).ConfigureAwait(false);
                            if (work.Kind == 3) _work.Push(work with { Action = Action.Language, Kind = construct, Count = begin });
                            else if (construct == 21) await BytecodeAsync(work with { Count = begin }).ConfigureAwait(false);
                            else if (construct is 2 or 6 or 239 or 240 or 243 or 244) _work.Push(work with { Action = Action.Language, Kind = construct, Count = begin });
                            else _work.Push(work with { Action = Action.Read });
                        } else _work.Push(work with { Action = Action.Read });
                    }
                    break;
                case Action.Constants: {
                    // Builds the constants list as a type-19 child in slot 1 of the bytecode node.
                    // The bytecode's repetition table is passed down so nested language constructs
                    // can define and refer to shared nodes.
                    long begin = _input.Position; int declared = await _input.IntAsync(token).ConfigureAwait(false); int count = Count(declared, int.MaxValue, "bytecode constants");
                    var list = new RNode { Type = 19, Offset = begin, Length = count, Children = _index.Reserve(count), Attributes = -1, Reference = -1, Parent = work.Node, ParentSlot = 1 };
                    long p = Add(list); Attach(work.Node, 1, p); _work.Push(new(Action.Finish, p)); _work.Push(new(Action.Sequence, p, Count: count, Depth: work.Depth + 1, Kind: 2, Repetitions: work.Repetitions)); break; }
                case Action.Language:
                    await LanguageAsync(work, token).ConfigureAwait(false);
                    break;
            }
            // Progress is throttled to at most one report per 64 KiB of input and per 100 ms.
            if (_progress is not null && _input.Position - _reported >= 65536 && Environment.TickCount64 >= _nextReport) {
                _reported = _input.Position;
                _nextReport = Environment.TickCount64 + 100;
                _progress.Report(new RProgress(RProgressPhase.Indexing, _reported, _input.Length));
            }
        }
    }

    /// <summary>
    /// Appends a referable node. When the list is full its capacity doubles, starting at 4 and
    /// capped at MaximumReferences, and only the added capacity is charged at 8 bytes per slot. For
    /// example, growing from 4 to 8 charges 32 bytes.
    /// </summary>
    private void Register(long id) {
        if (_references.Count >= _options.MaximumReferences || (_references.Count + 1) * 16L > _options.MaximumMetadataBytes)
            throw new InvalidDataException("R reference-table limit exceeded.");
        if (_references.Count == _references.Capacity) {
            int capacity = (int)Math.Min(_options.MaximumReferences, Math.Max(4L, _references.Count * 2L));
            _charge((capacity - _references.Capacity) * 8L); _references.Capacity = capacity;
        }
        _references.Add(id);
    }

    private async ValueTask<long> LengthAsync(CancellationToken token) {
        long v = await _input.IntAsync(token).ConfigureAwait(false);
        // In version 2 and later, -1 escapes to a 64-bit length made of a high and a low word. For
        // example, high 1 and low 0 give 4294967296. A high word with its top bit set is rejected.
        if (v == -1 && Version != 1) {
            uint high = (uint)await _input.IntAsync(token).ConfigureAwait(false), low = (uint)await _input.IntAsync(token).ConfigureAwait(false);
            if (high > 0x7FFFFFFFu) throw new InvalidDataException("R long vector length overflows Int64.");
            v = ((long)high << 32) | low;
        }
        if (v < 0 || v > _options.MaximumVectorLength) throw new InvalidDataException("R vector length exceeds its resource limit.");
        return v;
    }

    /// <summary>
    /// Reads one flags-prefixed item. The low byte of the flags is the type, 0x200 marks attributes
    /// and 0x400 adds a slot-0 read for the three-slot types. The node id is allocated before the
    /// payload is read, and the node record is stored at the end, before any of its pushed children
    /// run.
    /// </summary>
    private async ValueTask ItemAsync(Work work, CancellationToken token) {
        long offset = _input.Position;
        uint flags = (uint)await _input.IntAsync(token).ConfigureAwait(false);
        // In ASCII mode the token offset is used, because whitespace may precede the flags token.
        if (work.Node == -1) RootFlagsOffset = _input.Ascii ? _input.TokenOffset : offset;
        int type = (int)(flags & 0xFF);
        var node = new RNode { Offset = offset, Type = type, Flags = flags, Attributes = -1, Reference = -1, Parent = work.Node, ParentSlot = work.Slot };
        long id = Add(node, true); Attach(work.Node, work.Slot, id); _work.Push(new(Action.Finish, id));
        if (type == 255) {
            // Type 255 is a back-reference: the index is in the upper 24 flag bits, or in the next
            // integer when those bits are zero. It must point at an already registered node, and
            // its Finish step is popped at once because it has no payload.
            int reference = (int)flags >>> 8; if (reference == 0) reference = await _input.IntAsync(token).ConfigureAwait(false);
            if (reference <= 0 || reference > _references.Count) throw new InvalidDataException("Invalid or forward R reference.");
            node.Reference = _references[reference - 1]; node.End = _input.Position; _index.Set(id, node); _work.Pop(); return;
        }
        // These types carry nothing after the flags word, so they end immediately.
        if (type is 0 or 241 or 242 or (>= 250 and <= 254)) { node.End = _input.Position; _index.Set(id, node); _work.Pop(); return; }
        bool hasAttributes = (flags & 0x200) != 0;
        // For types not listed here, attributes follow the payload, so the attribute read is
        // pushed before the payload steps and runs after them. The listed types handle attributes
        // themselves or have none.
        if (hasAttributes && type is not (1 or 2 or 3 or 4 or 5 or 6 or 9 or 17 or 238 or 247 or 248 or 249))
            _work.Push(new(Action.Read, id, Slot: -1, Depth: work.Depth + 1));
        switch (type) {
            case 1:
                node.Length = 1;
                node.Children = _index.Reserve(1);
                // Register is pushed beneath the child read, so this node becomes referable only
                // after its single child has been read.
                _work.Push(new(Action.Register, id));
                _work.Push(new(Action.Read, id, Depth: work.Depth + 1));
                break;
            case 2:
            case 3:
            case 5:
            case 6:
            case 17:
                node.Length = 3;
                node.Children = _index.Reserve(3);
                _index.SetEdge(node.Children, 0, -1);
                // Slot 0 is preset to -1 in case the 0x400 flag is absent. Reads are pushed in
                // reverse, so the order is attributes, slot 0, slot 1, slot 2.
                _work.Push(new(Action.Read, id, Slot: 2, Depth: work.Depth + 1));
                _work.Push(new(Action.Read, id, Slot: 1, Depth: work.Depth + 1));
                if ((flags & 0x400) != 0) _work.Push(new(Action.Read, id, Depth: work.Depth + 1));
                if (hasAttributes) _work.Push(new(Action.Read, id, Slot: -1, Depth: work.Depth + 1));
                break;
            case 4: {
                    // The extra integer is kept in Auxiliary. The node is registered before its
                    // children so they can refer back to it. An attribute read is always queued
                    // after its three children, whatever the flags say.
                    int contained = await _input.IntAsync(token).ConfigureAwait(false);
                    node.Auxiliary = contained;
                    node.Length = 3;
                    node.Children = _index.Reserve(3);
                    Register(id);
                    _work.Push(new(Action.Read, id, Slot: -1, Depth: work.Depth + 1));
                    _work.Push(new(Action.Sequence, id, Slot: 0, Count: 3, Depth: work.Depth + 1));
                    break;
                }
            case 7:
            case 8:
            case 9: {
                    int length = await _input.IntAsync(token).ConfigureAwait(false);
                    // A length of -1 is allowed only for type 9 and consumes no bytes. Payload
                    // points just past the length, and the bytes are skipped rather than copied.
                    if ((length < 0 && !(length == -1 && type == 9)) || length > _options.MaximumValueBytes) throw new InvalidDataException("Invalid R string length or value-size limit exceeded.");
                    node.Length = length;
                    node.Payload = _input.Position;
                    if (length >= 0) await _input.StringBytesAsync(length, Memory<byte>.Empty, token).ConfigureAwait(false);
                    break;
                }
            case 10:
            case 13:
            case 14:
            case 15:
            case 16:
            case 19:
            case 20:
            case 24: {
                    long length = await LengthAsync(token).ConfigureAwait(false);
                    node.Length = length;
                    node.Payload = _input.Position;
                    // Types 16, 19 and 20 hold one item per element in child slots. The other
                    // vector types are atomic, and AtomicAsync skips or checkpoints their data.
                    if (type is 16 or 19 or 20) {
                        node.Children = _index.Reserve(node.Length);
                        _work.Push(new(Action.Sequence, id, Depth: work.Depth + 1, Count: node.Length));
                    } else node = await AtomicAsync(node, token).ConfigureAwait(false);
                    break;
                }
            case 21: {
                    // Reads the size of the repetition table and charges 8 bytes per slot. The
                    // Release step sits beneath Constants on the stack, so the charge is returned
                    // only after the code item and the whole constants list are read.
                    int declared = await _input.IntAsync(token).ConfigureAwait(false);
                    int count = Count(declared, _options.MaximumReferences, "bytecode references");
                    _charge(count * 8L);
                    node.Length = 2;
                    node.Children = _index.Reserve(2);
                    var repetitions = new Repetitions(count);
                    _work.Push(new(Action.Release, id, Count: count * 8L));
                    _work.Push(new(Action.Constants, id, Depth: work.Depth + 1, Repetitions: repetitions));
                    _work.Push(new(Action.Read, id, Depth: work.Depth + 1));
                    break;
                }
            case 22:
                Register(id);
                node.Length = 2;
                node.Children = _index.Reserve(2);
                _work.Push(new(Action.Sequence, id, Count: 2, Depth: work.Depth + 1));
                break;
            case 23:
                Register(id);
                break;
            case 238:
                node.Length = 3;
                node.Children = _index.Reserve(3);
                _work.Push(new(Action.Sequence, id, Count: 3, Depth: work.Depth + 1));
                break;
            case 25:
                break;
            case 247:
            case 248:
            case 249:
                // Only a zero placeholder integer is accepted. The following count gives the
                // number of child items, and the node is registered after all of them are read.
                if (await _input.IntAsync(token).ConfigureAwait(false) != 0) throw new InvalidDataException("Unsupported nonzero R persistent-string placeholder.");
                int persistent = await _input.IntAsync(token).ConfigureAwait(false);
                node.Length = Count(persistent, int.MaxValue, "persistent strings");
                node.Children = _index.Reserve(node.Length);
                _work.Push(new(Action.Register, id));
                _work.Push(new(Action.Sequence, id, Count: node.Length, Depth: work.Depth + 1));
                break;
            default:
                throw new NotSupportedException($"R serialization type {type} has no established payload grammar at {offset}.");
        }
        // If nothing was pushed above this node's Finish step, the item is complete, so its end is
        // recorded now and the Finish step is dropped.
        if (_work.TryPeek(out Work top) && top.Action == Action.Finish && top.Node == id) { node.End = _input.Position; _work.Pop(); }
        _index.Set(id, node);
    }

    private async ValueTask<RNode> AtomicAsync(RNode node, CancellationToken token) {
        // Element widths: 4 bytes for types 10 and 13, 16 for 15, 1 for 24 and 8 otherwise. Binary
        // data is skipped with a checked multiply.
        int size = node.Type is 10 or 13 ? 4 : node.Type == 15 ? 16 : node.Type == 24 ? 1 : 8;
        if (!_input.Ascii) { _input.Skip(checked(node.Length * size)); return node; }
        // ASCII elements have variable width, so the start offset of every 1024th element is
        // stored as a checkpoint edge. For example, 2500 elements reserve 3 edges, recorded at
        // elements 0, 1024 and 2048.
        node.Children = _index.Reserve(checked(node.Length + 1023) / 1024);
        for (long item = 0; item < node.Length; item++) {
            if ((item & 1023) == 0) { token.ThrowIfCancellationRequested(); _index.SetEdge(node.Children, item >> 10, _input.Position); }
            if (node.Type is 10 or 13) await _input.IntAsync(token).ConfigureAwait(false);
            else if (node.Type == 24) await _input.RawByteAsync(token).ConfigureAwait(false);
            else { _ = await _input.RealBitsAsync(token).ConfigureAwait(false); if (node.Type == 15) _ = await _input.RealBitsAsync(token).ConfigureAwait(false); }
        }
        return node;
    }

    /// <summary>
    /// Creates a type-21 node for a bytecode body nested in a constants list. No flags word or
    /// repetition count is read here, so the enclosing table is reused. The code item is read first
    /// and the constants list after it.
    /// </summary>
    private ValueTask BytecodeAsync(Work work) {
        var node = new RNode { Offset = work.Count, Type = 21, Length = 2, Children = _index.Reserve(2), Attributes = -1, Reference = -1, Parent = work.Node, ParentSlot = work.Slot };
        long id = Add(node); Attach(work.Node, work.Slot, id); _work.Push(new(Action.Finish, id));
        _work.Push(new(Action.Constants, id, Depth: work.Depth + 1, Repetitions: work.Repetitions)); _work.Push(new(Action.Read, id, Depth: work.Depth + 1)); return ValueTask.CompletedTask;
    }

    private async ValueTask LanguageAsync(Work work, CancellationToken token) {
        int construct = work.Kind;
        Repetitions repetitions = work.Repetitions!;
        // Construct 243 emits a type-255 node pointing at a node that an earlier 244 defined in
        // the same repetition table.
        if (construct == 243) {
            int index = await _input.IntAsync(token).ConfigureAwait(false);
            if (index < 0 || index >= repetitions.Nodes.Length || repetitions.Nodes[index] < 0) throw new InvalidDataException("Invalid R bytecode repetition reference.");
            Attach(work.Node, work.Slot, Add(new() { Type = 255, Reference = repetitions.Nodes[index], Attributes = -1, Offset = work.Count, End = _input.Position, Parent = work.Node, ParentSlot = work.Slot }));
            return;
        }
        int definition = -1;
        // Construct 244 names a table slot that must still be empty, then gives the construct that
        // fills it.
        if (construct == 244) {
            definition = await _input.IntAsync(token).ConfigureAwait(false);
            construct = await _input.IntAsync(token).ConfigureAwait(false);
            if (definition < 0 || definition >= repetitions.Nodes.Length || repetitions.Nodes[definition] >= 0) throw new InvalidDataException("Invalid R bytecode repetition definition.");
        }
        // Any other construct is an ordinary item, and a pending definition may not attach to it.
        if (construct is not (2 or 6 or 239 or 240)) {
            if (definition >= 0) throw new InvalidDataException("A bytecode repetition definition must describe a language or pairlist node.");
            _work.Push(work with { Action = Action.Read });
            return;
        }
        // Codes 2 and 239 build type-2 nodes and 240 builds type 6. Reads run in the order
        // attributes (239 and 240 only), slot 0 as a plain item, then slots 1 and 2 as further
        // language elements.
        var node = new RNode { Offset = work.Count, Type = construct is 2 or 239 ? 2 : 6, Length = 3, Children = _index.Reserve(3), Attributes = -1, Reference = -1, Parent = work.Node, ParentSlot = work.Slot };
        long id = Add(node); Attach(work.Node, work.Slot, id); if (definition >= 0) repetitions.Nodes[definition] = id; _work.Push(new(Action.Finish, id));
        _work.Push(new(Action.Sequence, id, Slot: 1, Count: 3, Depth: work.Depth + 1, Kind: 3, Repetitions: repetitions));
        _work.Push(new(Action.Read, id, Depth: work.Depth + 1));
        if (construct is 239 or 240) _work.Push(new(Action.Read, id, Slot: -1, Depth: work.Depth + 1));
    }

    /// <summary>
    /// Version-1 streams start with counts for symbols and environments, charged at 8 bytes per
    /// entry. Symbols are read in full first. All environment nodes are then allocated before any
    /// is filled, so an environment's contents can refer to later environments through the table.
    /// </summary>
    private async ValueTask LegacyTablesAsync(CancellationToken token) {
        int symbols = Count(await _input.IntAsync(token).ConfigureAwait(false), _options.MaximumReferences, "V1 symbols");
        int environments = Count(await _input.IntAsync(token).ConfigureAwait(false), _options.MaximumReferences, "V1 environments");
        _charge((symbols + (long)environments) * 8L);
        _symbols = new long[symbols];
        for (int i = 0; i < symbols; i++) {
            var symbol = new RNode { Type = 1, Offset = _input.Position, Length = 1, Children = _index.Reserve(1), Parent = -1, Attributes = -1, Reference = -1 };
            long id = Add(symbol); _symbols[i] = id;
            long printName = await LegacyStringAsync(id, 0, token).ConfigureAwait(false);
            _index.SetEdge(symbol.Children, 0, printName); symbol.End = _input.Position; _index.Set(id, symbol);
        }
        _environments = new long[environments];
        for (int i = 0; i < environments; i++) _environments[i] = Add(new RNode { Type = 4, Length = 3, Children = _index.Reserve(3), Attributes = -1, Parent = -1, Reference = -1 });
        foreach (long id in _environments) {
            var node = _index.Get(id); node.Offset = _input.Position; _index.Set(id, node);
            // Each environment drains separately: three child items and then its Finish step, at
            // depth 1.
            _work.Push(new(Action.Finish, id)); _work.Push(new(Action.Sequence, id, Count: 3, Depth: 1));
            await DrainAsync(token).ConfigureAwait(false);
        }
    }

    private async ValueTask<long> LegacyStringAsync(long parent, long slot, CancellationToken token) {
        long offset = _input.Position; int length = await _input.IntAsync(token).ConfigureAwait(false);
        // XDR repeats the length, and both copies must agree. The bytes are then padded with zeros
        // to a 4-byte boundary; for example, length 5 takes 3 padding bytes and length 8 takes
        // none.
        if (length is < 0 || length > _options.MaximumValueBytes) throw new InvalidDataException("Invalid R V1 string length.");
        if (Representation == RRepresentation.Xdr) { int again = await _input.IntAsync(token).ConfigureAwait(false); if (again != length) throw new InvalidDataException("R V1 XDR string lengths disagree."); }
        long payload = _input.Position; await _input.StringBytesAsync(length, Memory<byte>.Empty, token).ConfigureAwait(false);
        if (Representation == RRepresentation.Xdr) for (int pad = 0; pad < (4 - length % 4) % 4; pad++) if (await _input.ByteAsync(token).ConfigureAwait(false) != 0) throw new InvalidDataException("Nonzero R V1 XDR string padding.");
        return Add(new RNode { Type = 9, Offset = offset, Payload = payload, End = _input.Position, Length = length, Attributes = -1, Reference = -1, Parent = parent, ParentSlot = slot });
    }

    /// <summary>
    /// Reads a version-1 item: a type integer, then level and object integers packed into Flags.
    /// Level goes above bit 12, and 0x100 is set for an object. An attribute read is always queued
    /// after the payload.
    /// </summary>
    private async ValueTask LegacyItemAsync(Work work, CancellationToken token) {
        long offset = _input.Position; int type = await _input.IntAsync(token).ConfigureAwait(false);
        var node = new RNode { Type = type, Offset = offset, Attributes = -1, Reference = -1, Parent = work.Node, ParentSlot = work.Slot };
        long id = Add(node); Attach(work.Node, work.Slot, id); _work.Push(new(Action.Finish, id));
        // Type codes -1 to -4 map to 254 down to 251, and the original code stays in Auxiliary.
        // Their Finish step stays on the stack and runs next.
        if (type is >= -4 and <= -1) {
            node.Type = type switch { -1 => 254, -2 => 253, -3 => 252, _ => 251 };
            node.Auxiliary = type;
            _index.Set(id, node);
            return;
        }
        int levels = await _input.IntAsync(token).ConfigureAwait(false); int isObject = await _input.IntAsync(token).ConfigureAwait(false);
        node.Flags = (uint)(levels << 12 | (isObject != 0 ? 0x100 : 0));
        _work.Push(new(Action.Read, id, Slot: -1, Depth: work.Depth + 1));
        switch (type) {
            case 1:
            case 4: {
                    // A reference of 0 becomes type 254 with no target. Otherwise the item becomes
                    // type 255 pointing into the symbol or environment table; for example,
                    // reference 3 resolves to table[2]. Auxiliary keeps the original type.
                    int reference = await _input.IntAsync(token).ConfigureAwait(false);
                    long[] table = type == 1 ? _symbols : _environments;
                    if (reference < 0 || reference > table.Length) throw new InvalidDataException("Invalid R V1 reference.");
                    node.Auxiliary = type;
                    node.Type = reference == 0 ? 254 : 255;
                    node.Reference = reference == 0 ? -1 : table[reference - 1];
                    break;
                }
            case 2:
            case 3:
            case 5:
            case 6:
            case 17:
            case 22:
                node.Length = type == 22 ? 2 : 3;
                node.Children = _index.Reserve(node.Length);
                _work.Push(new(Action.Sequence, id, Count: node.Length, Depth: work.Depth + 1));
                break;
            case 7:
            case 8:
            case 9: {
                    // Only type 9 declares a separate length, which must equal the nested string's
                    // length. The node takes its length and payload from that string node.
                    if (type == 9) node.Length = await LengthAsync(token).ConfigureAwait(false);
                    long child = await LegacyStringAsync(id, 0, token).ConfigureAwait(false); RNode s = _index.Get(child);
                    if (type == 9 && node.Length != s.Length) throw new InvalidDataException("R V1 character length declarations disagree.");
                    node.Length = s.Length; node.Payload = s.Payload; break;
                }
            case 10:
            case 13:
            case 14:
            case 15:
            case 16:
            case 19:
            case 20: {
                    long length = await LengthAsync(token).ConfigureAwait(false);
                    node.Length = length;
                    node.Payload = _input.Position;
                    if (type is 16 or 19 or 20) {
                        node.Children = _index.Reserve(node.Length);
                        // Kind 1 makes each element of a type-16 vector a bare legacy string
                        // rather than a typed item.
                        _work.Push(new(Action.Sequence, id, Depth: work.Depth + 1, Count: node.Length, Kind: type == 16 ? 1 : 0));
                    } else node = await AtomicAsync(node, token).ConfigureAwait(false);
                    break;
                }
            case 0:
            case 23:
                break;
            default: throw new NotSupportedException($"Unsupported R V1 type {type} at {offset}.");
        }
        _index.Set(id, node);
    }
}
