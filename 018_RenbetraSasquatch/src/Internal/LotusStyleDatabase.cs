using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal
{
    /// <summary>
    /// Signals a style run longer than its dimension, which is kept apart from other malformed
    /// input so the caller can keep the whole database unapplied.
    /// </summary>
    internal sealed class LotusStyleExtentException : Exception
    {
        public LotusStyleExtentException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Validates a run-length style tree: each level must split its declared dimension into runs
    /// that add up exactly. Registers let a finished subtree be reused as a run at the same depth.
    /// </summary>
    internal sealed class LotusStyleDatabase
    {
        private readonly long[] _dimensions;
        private readonly int _width;
        private readonly LotusDataset _dataset;
        private readonly List<Node> _nodes = [];
        private readonly Dictionary<ushort, int> _registers = [];
        private readonly int[] _stack = new int[4];
        private int _depth;
        private ushort _pendingRegister;
        private int _leaf = -1;
        private long _visits;

        internal LotusStyleDatabase(LotusDataset dataset, ReadOnlySpan<byte> body, bool wide)
        {
            _dataset = dataset;
            _width = wide ? 4 : 2;
            // Dimensions are stored innermost first and reversed here, so index 0 is the outermost
            // level.
            int count = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
            if (count == 0 || count > _stack.Length)
            {
                throw new InvalidDataException("Lotus style database has an invalid dimension count.");
            }
            _dimensions = new long[count];
            for (int index = 0; index < count; index++)
            {
                _dimensions[count - index - 1] = ReadWord(body[(4 + index * _width)..]);
            }
            _nodes.Add(new Node { Remaining = _dimensions[0] });
        }

        internal bool Complete => _nodes[0].Complete && _pendingRegister == 0;

        internal void Accept(int id, ReadOnlySpan<byte> body)
        {
            // Every record counts against the option budget, so register reuse cannot make the
            // walk unbounded.
            if (++_visits > _dataset.Options.MaximumStyleTraversalNodes)
            {
                throw new InvalidDataException("Lotus compressed style traversal budget exceeded.");
            }
            if (id == 0x802 || id == 0x803)
            {
                if (body.Length != 2)
                {
                    throw new InvalidDataException("Lotus style register has an invalid extent.");
                }
                ushort register = BinaryPrimitives.ReadUInt16LittleEndian(body);
                if (register == 0)
                {
                    throw new InvalidDataException("Lotus style register zero is not a definition.");
                }
                if (id == 0x802)
                {
                    _leaf = -1;
                    // A new definition may not replace one not yet bound to a run, and is refused
                    // once the tree is complete.
                    if (_pendingRegister != 0 || Complete)
                    {
                        throw new InvalidDataException("Unconsumed Lotus style register definition.");
                    }
                    _pendingRegister = register;
                }
                else
                {
                    // A reference must name a completed node and not arrive while a definition is
                    // pending, so a register cannot refer to itself.
                    if (!_registers.TryGetValue(register, out int nodeId) ||
                        !_nodes[nodeId].Complete || _pendingRegister != 0)
                    {
                        throw new InvalidDataException(
                            "Missing, cyclic, or incomplete Lotus style register reference.");
                    }
                    Node node = _nodes[nodeId];
                    _leaf = -1;
                    // Reuse is only valid as a child of the current level, because the stored
                    // repeat was checked against that level's dimension.
                    if (node.Depth != _depth + 1)
                    {
                        throw new InvalidDataException(
                            "Lotus style register used at a conflicting dimension.");
                    }
                    FinishChild(node.Repeat);
                }
                return;
            }
            if (id == 0x800)
            {
                _leaf = -1;
                LotusNumeric.Require(body, 0, _width);
                long repeat = ReadWord(body);
                Node parent = _nodes[_stack[_depth]];
                if (repeat <= 0 || Complete)
                {
                    throw new InvalidDataException("Zero or surplus Lotus style run.");
                }
                if (repeat > parent.Remaining)
                {
                    throw new LotusStyleExtentException(
                        "RLDB run exceeds its declared logical dimension; the entire " +
                        "database remains unapplied raw evidence.");
                }
                int depth = _depth + 1;
                // Each node charges the dataset allowance before it is stored.
                _dataset.Charge(96);
                int created = _nodes.Count;
                _nodes.Add(new Node
                {
                    Depth = depth,
                    Repeat = repeat,
                    Remaining = depth < _dimensions.Length ? _dimensions[depth] : 0,
                    Complete = depth == _dimensions.Length
                });
                if (_pendingRegister != 0)
                {
                    _registers[_pendingRegister] = created;
                    _pendingRegister = 0;
                }
                // Runs at the last dimension are leaves; they close at once and may take a single
                // 0x801 data record.
                if (depth == _dimensions.Length)
                {
                    _leaf = created;
                    FinishChild(repeat);
                }
                else
                {
                    // The depth stack holds four entries, so more than four dimensions would run
                    // past it.
                    _stack[++_depth] = created;
                }
            }
            else if (id == 0x801)
            {
                if (_leaf < 0 || _pendingRegister != 0)
                {
                    throw new InvalidDataException("Lotus style data has no pending leaf.");
                }
                Node leaf = _nodes[_leaf];
                if (leaf.HasData)
                {
                    throw new InvalidDataException("Repeated Lotus style leaf data.");
                }
                leaf.HasData = true;
                _nodes[_leaf] = leaf;
                _leaf = -1;
            }
        }

        /// <summary>
        /// Takes repeat from the current level, and while a level fills exactly, pops it and takes
        /// that level's own repeat from its parent, up to the root.
        /// </summary>
        private void FinishChild(long repeat)
        {
            while (true)
            {
                int nodeId = _stack[_depth];
                Node node = _nodes[nodeId];
                if (repeat > node.Remaining || node.Complete)
                {
                    throw new InvalidDataException("Lotus style reuse overruns its dimension.");
                }
                node.Remaining -= repeat;
                node.Complete = node.Remaining == 0;
                _nodes[nodeId] = node;
                if (!node.Complete || _depth == 0)
                {
                    return;
                }
                repeat = node.Repeat;
                _depth--;
            }
        }

        private long ReadWord(ReadOnlySpan<byte> bytes) => _width == 2 ?
            BinaryPrimitives.ReadUInt16LittleEndian(bytes) :
            BinaryPrimitives.ReadUInt32LittleEndian(bytes);

        private struct Node
        {
            internal int Depth;
            internal long Repeat;
            internal long Remaining;
            internal bool Complete;
            internal bool HasData;
        }
    }
}
