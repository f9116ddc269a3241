/*
 * Stores fixed 128-byte node descriptors and a flat run of 64-bit edge values in two temporary
 * files, each fronted by a small direct-mapped page cache. Add and Allocate hand out dense ids
 * starting at zero. Set writes a descriptor at id*128 and patches the cached page when that page
 * is resident, so Get sees the new bytes without rereading. Reserve grows the edge file by a block
 * of 8-byte slots and returns its byte start, which SetEdge and Edge then address by slot. Resolve
 * follows alias nodes through Reference until it reaches a node of another type.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Renbetra.Sasquatch.Internal;

internal sealed class RIndex:IDisposable
{
    /// <summary>
    /// Set writes every byte of the record, so the field layout in Set and Get must stay identical
    /// and fill exactly this size.
    /// </summary>
    private const int RecordSize = 128;
    private readonly WriterTemporaryFile _nodes;
    private readonly WriterTemporaryFile _edges;
    /// <summary>
    /// Node cache: each slot holds one page of up to 512 records. _cacheStarts holds the first id
    /// of the resident page (-1 when empty) and _cacheCounts holds how many of its records are
    /// valid.
    /// </summary>
    private readonly byte[] _cache;
    private readonly long[] _cacheStarts;
    private readonly int[] _cacheCounts;
    /// <summary>
    /// Edge cache: 4096-byte slots, keyed by byte position in the edge file instead of by id.
    /// </summary>
    private readonly byte[] _edgeCache;
    private readonly long[] _edgeStarts;
    private readonly int[] _edgeCounts;

    internal long Count { get; private set; }
    /// <summary>
    /// Charges 16 bytes per slot for the start and count bookkeeping of both caches.
    /// </summary>
    internal int CacheBytes=>_cache.Length+_edgeCache.Length+(_cacheStarts.Length+_edgeStarts.Length)*16;

    internal RIndex(RReaderOptions options,
        WriterTemporaryBudget budget)
    {
        // One node page per whole MiB of MaximumMetadataBytes, clamped to 1..8. For example, 3.5
        // MiB gives 3 pages, or 3*128*512 = 196,608 bytes of node cache.
        int pages = (int)Math.Clamp(options.MaximumMetadataBytes / (1024 * 1024), 1, 8);
        _cache=new byte[pages*RecordSize*512];
        _cacheStarts=[..Enumerable.Repeat(-1L,pages)];
        _cacheCounts=new int[pages];
        // A single node page keeps a single 4 KiB edge page; otherwise there are 16 edge pages (64
        // KiB).
        int edgePages=pages==1?1:16;
        _edgeCache=new byte[edgePages*4096];
        _edgeStarts=[..Enumerable.Repeat(-1L,edgePages)];
        _edgeCounts=new int[edgePages];
        _nodes=new WriterTemporaryFile(options.TemporaryDirectory,
            budget);
        // If the second file cannot be created, the first is disposed before rethrowing, so no
        // temporary file stays open.
        try { _edges=new WriterTemporaryFile(options.TemporaryDirectory,
            budget); } catch { _nodes.Dispose(); throw; }
    }

    internal long Add(RNode node)
    {
        // Count is always the next unused id.
        long id=Count++;
        Set(id,node);
        return id;
    }

    /// <summary>
    /// Hands out an id without writing its record; Set must be called for it before Get relies on
    /// its contents.
    /// </summary>
    internal long Allocate()=>Count++;

    internal void Set(long id,RNode node)
    {
        Span<byte> destination=stackalloc byte[RecordSize];
        destination.Clear();
        BinaryPrimitives.WriteInt64LittleEndian(destination,node.Offset);
        BinaryPrimitives.WriteInt64LittleEndian(destination[8..],node.End);
        BinaryPrimitives.WriteInt64LittleEndian(destination[16..],node.Payload);
        BinaryPrimitives.WriteInt64LittleEndian(destination[24..],node.Length);
        BinaryPrimitives.WriteInt64LittleEndian(destination[32..],node.Children);
        BinaryPrimitives.WriteInt64LittleEndian(destination[40..],node.Attributes);
        BinaryPrimitives.WriteInt64LittleEndian(destination[48..],node.Reference);
        BinaryPrimitives.WriteInt64LittleEndian(destination[56..],node.Parent);
        BinaryPrimitives.WriteInt64LittleEndian(destination[64..],node.ParentSlot);
        BinaryPrimitives.WriteInt64LittleEndian(destination[72..],node.Auxiliary);
        BinaryPrimitives.WriteInt32LittleEndian(destination[80..],node.Type);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[84..],node.Flags);
        BinaryPrimitives.WriteInt64LittleEndian(destination[88..],
            node.SemanticVariants);
        BinaryPrimitives.WriteInt64LittleEndian(destination[96..],
            node.NativeVariants);
        BinaryPrimitives.WriteInt64LittleEndian(destination[104..],
            node.RawVariants);
        BinaryPrimitives.WriteInt64LittleEndian(destination[112..],
            node.TemporalVariants);
        BinaryPrimitives.WriteInt64LittleEndian(destination[120..],
            node.FactorVariants);
        // checked guards id*128 against overflow. Seeking only when the position differs lets
        // consecutive ids stream without repositioning.
        long position=checked(id*RecordSize);
        if(_nodes.Stream.Position!=position)
            _nodes.Stream.Position=position;
        _nodes.Stream.Write(destination);
        // Direct mapping: page number modulo slot count. With 8 slots, id 5000 is in page 9 (start
        // 4608), slot 1, record 392 of that page.
        int slot=(int)((id/512)%_cacheStarts.Length);
        long start=(id/512)*512;
        // Only a resident page is patched, and its valid count grows if this record lies past it.
        // Set never loads or evicts a page; that is left to Get.
        if(_cacheStarts[slot]==start)
        {
            destination.CopyTo(_cache.AsSpan(
                (slot*512+(int)(id-start))*RecordSize,RecordSize));
            _cacheCounts[slot]=Math.Max(_cacheCounts[slot],
                (int)(id-start+1));
        }
    }

    internal RNode Get(long id)
    {
        // Ids at or beyond Count were never handed out.
        if(id<0||id>=Count) throw new InvalidDataException(
            "R object index is outside the validated index.");
        long start=(id/512)*512;
        int slot=(int)((id/512)%_cacheStarts.Length);
        // Reload when the slot holds another page, or when the record lies past what was loaded,
        // such as a page cached before later records were written.
        if(_cacheStarts[slot]!=start||id>=start+_cacheCounts[slot])
        {
            _cacheStarts[slot]=start;
            // Loads at most 512 records, limited to the whole records the file holds from start.
            _cacheCounts[slot]=(int)Math.Min(512,
                _nodes.Stream.Length/RecordSize-start);
            // An id below Count whose record is not yet in the file was allocated but not yet
            // written by Set.
            if(id>=start+_cacheCounts[slot]) throw new InvalidOperationException(
                "An R index descriptor was read before it was completed.");
            _nodes.Stream.Position=checked(start*RecordSize);
            _nodes.Stream.ReadExactly(_cache.AsSpan(
                slot*512*RecordSize,_cacheCounts[slot]*RecordSize));
        }
        ReadOnlySpan<byte> source=_cache.AsSpan(
            (slot*512+(int)(id-start))*RecordSize,RecordSize);
        return new()
        {
            Offset=BinaryPrimitives.ReadInt64LittleEndian(source),
            End=BinaryPrimitives.ReadInt64LittleEndian(source[8..]),
            Payload=BinaryPrimitives.ReadInt64LittleEndian(source[16..]),
            Length=BinaryPrimitives.ReadInt64LittleEndian(source[24..]),
            Children=BinaryPrimitives.ReadInt64LittleEndian(source[32..]),
            Attributes=BinaryPrimitives.ReadInt64LittleEndian(source[40..]),
            Reference=BinaryPrimitives.ReadInt64LittleEndian(source[48..]),
            Parent=BinaryPrimitives.ReadInt64LittleEndian(source[56..]),
            ParentSlot=BinaryPrimitives.ReadInt64LittleEndian(source[64..]),
            Auxiliary=BinaryPrimitives.ReadInt64LittleEndian(source[72..]),
            Type=BinaryPrimitives.ReadInt32LittleEndian(source[80..]),
            Flags=BinaryPrimitives.ReadUInt32LittleEndian(source[84..]),
            SemanticVariants=BinaryPrimitives.ReadInt64LittleEndian(source[88..]),
            NativeVariants=BinaryPrimitives.ReadInt64LittleEndian(source[96..]),
            RawVariants=BinaryPrimitives.ReadInt64LittleEndian(source[104..]),
            TemporalVariants=BinaryPrimitives.ReadInt64LittleEndian(source[112..]),
            FactorVariants=BinaryPrimitives.ReadInt64LittleEndian(source[120..]),
        };
    }

    /// <summary>
    /// Grows the edge file by count slots of 8 bytes and returns the byte offset of the first; pass
    /// that offset as start to SetEdge and Edge.
    /// </summary>
    internal long Reserve(long count)
    {long start=_edges.Stream.Length;_edges.Stream.SetLength(checked(start+count*8));return start;}

    internal void SetEdge(long start,long slot,long value)
    {
        Span<byte> bytes=stackalloc byte[8];BinaryPrimitives.WriteInt64LittleEndian(bytes,value);
        long position=checked(start+slot*8);
        if(_edges.Stream.Position!=position) _edges.Stream.Position=position;
        _edges.Stream.Write(bytes);
        // Same direct-mapped scheme as the node cache, applied to 4096-byte pages of the edge
        // file.
        long page=position/4096*4096;int cache=(int)((position/4096)%_edgeStarts.Length);
        if(_edgeStarts[cache]==page)
        {
            int offset=(int)(position-page);
            // When the write lands past the valid end of the cached page, the gap between the old
            // end and this slot is cleared before the count moves past it.
            if(offset>_edgeCounts[cache]) _edgeCache.AsSpan(cache*4096+_edgeCounts[cache],offset-_edgeCounts[cache]).Clear();
            bytes.CopyTo(_edgeCache.AsSpan(cache*4096+offset,8));
            _edgeCounts[cache]=Math.Max(_edgeCounts[cache],offset+8);
        }
    }

    internal long Edge(long start,long slot)
    {
        long position=checked(start+slot*8);
        // A full 8 bytes must remain in the file. With a 16-byte file and start 0, slots 0 and 1
        // are valid; slot 2 (position 16 > 8) is rejected.
        if(start<0||slot<0||position>_edges.Stream.Length-8) throw new InvalidDataException(
            "R child index is outside the validated index.");
        long page=position/4096*4096;int cache=(int)((position/4096)%_edgeStarts.Length);
        int offset=(int)(position-page);
        // Reload if the slot holds another page or the 8 bytes lie past the part that was loaded.
        if(_edgeStarts[cache]!=page||offset+8>_edgeCounts[cache])
        {
            _edgeStarts[cache]=page;
            _edgeCounts[cache]=(int)Math.Min(4096,_edges.Stream.Length-page);
            _edges.Stream.Position=page;
            _edges.Stream.ReadExactly(_edgeCache.AsSpan(cache*4096,_edgeCounts[cache]));
        }
        return BinaryPrimitives.ReadInt64LittleEndian(
            _edgeCache.AsSpan(cache*4096+offset,8));
    }

    internal long Resolve(long id)
    {
        // At most Count+1 lookups: a chain longer than the number of nodes must revisit a node, so
        // it is reported as a cycle.
        for(long hop=0;hop<=Count;hop++)
        {
            RNode node=Get(id);
            // Type 255 marks an alias whose Reference is the next id to look up; any other type
            // ends the chain.
            if(node.Type!=255) return id;
            id=node.Reference;
        }
        throw new InvalidDataException("Cyclic R reference aliases.");
    }

    public void Dispose()
    {
        _edges.Dispose();
        _nodes.Dispose();
    }
}
