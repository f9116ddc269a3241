/*
 * Merges the Arrow dictionaries that a schema's fields use, at any nesting depth, into one
 * dictionary per field that all record batches can share. Observe runs for each batch and gives
 * each dictionary value a category number keyed by its bytes. Finish then orders the categories,
 * following value order when the type is Ordered, and joins their values. Remap runs after Finish
 * and rewrites a batch's indices to point into the merged dictionary. Nested dictionaries are
 * handled before their parents. Memory held by all domains is tallied in _working and checked
 * against the writer limits.
 */
using System.Buffers.Binary;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class FeatherDictionaries:IDisposable
{
 private readonly WriterResourceOptions _limits;
 private readonly FeatherLevelKeys _keys;
 private long _working;
 /// <summary>
 /// Keyed by Field instance, not by name, so Visit and Remap must receive the same Field objects
 /// the schema held at construction.
 /// </summary>
 private readonly Dictionary<Field,Domain> _domains=new(ReferenceEqualityComparer.Instance);
 /// <summary>
 /// Nested dictionaries are added before the dictionary that contains them, because a parent's
 /// Finish reads the children's _positions.
 /// </summary>
 private readonly List<Domain> _childFirst=[];
 internal FeatherDictionaries(Schema schema,WriterResourceOptions limits)
 {
  _limits=limits;
  _keys=new(limits.MaximumWorkingBytes);
  foreach(Field field in schema.FieldsList) Register(field);
 }
 private void Register(Field field)
 {
  if(field.DataType is DictionaryType type)
  {
   // Registering the children first is what gives _childFirst its order.
   if(type.ValueType is NestedType nested) foreach(Field child in nested.Fields) Register(child);
   Domain domain=new(this,type);
   _domains.Add(field,domain);
   _childFirst.Add(domain);
   return;
  }
  if(field.DataType is NestedType parent) foreach(Field child in parent.Fields) Register(child);
 }
 internal void Observe(RecordBatch batch,Schema schema,CancellationToken token)
 {for(int i=0;i<batch.ColumnCount;i++) Visit(schema.FieldsList[i],batch.Column(i).Data,token);}
 private void Visit(Field field,ArrayData data,CancellationToken token)
 {
  if(_domains.TryGetValue(field,out Domain? domain))
  {
   ArrayData dictionary=data.Dictionary??throw new ArgumentException("Missing Arrow dictionary.");
   // Child dictionaries inside the values are observed first so that this domain's StableValues
   // can remap them.
   if(((DictionaryType)field.DataType).ValueType is NestedType nested) for(int i=0;i<nested.Fields.Count;i++) Visit(nested.Fields[i],dictionary.Children[i],token);
   domain.Observe(dictionary,token);
   return;
  }
  if(field.DataType is NestedType parent) for(int i=0;i<parent.Fields.Count;i++) Visit(parent.Fields[i],data.Children[i],token);
 }
 internal void Finish(CancellationToken token){foreach(Domain domain in _childFirst) domain.Finish(token);}
 internal ArrayData Remap(Field field,ArrayData data,CancellationToken token)=>_domains[field].Remap(data,token);
 /// <summary>
 /// The new total is checked before it is added, so a refused charge leaves _working unchanged.
 /// </summary>
 private void Charge(long bytes){_limits.RequireWorking(checked(_working+bytes));_working+=bytes;}
 /// <summary>
 /// Sums the buffer lengths of the array, its children and its dictionary recursively, and throws
 /// on overflow instead of wrapping.
 /// </summary>
 internal static long BufferBytes(ArrayData data)
 {
  long length=0;
  foreach(var buffer in data.Buffers) length=checked(length+buffer.Length);
  if(data.Children is not null) foreach(ArrayData child in data.Children) length=checked(length+BufferBytes(child));
  return checked(length+(data.Dictionary is null?0:BufferBytes(data.Dictionary)));
 }
 public void Dispose(){foreach(Domain domain in _domains.Values) domain.Dispose();}
 /// <summary>
 /// Compares by content, so _groups can be probed with a span through the alternate lookup without
 /// allocating; Create copies only when a key is stored.
 /// </summary>
 private sealed class BytesComparer:IEqualityComparer<byte[]>,IAlternateEqualityComparer<ReadOnlySpan<byte>,byte[]>
 {
  public bool Equals(byte[]? left,byte[]? right)=>left.AsSpan().SequenceEqual(right);
  public bool Equals(ReadOnlySpan<byte> left,byte[]? right)=>left.SequenceEqual(right);
  public int GetHashCode(byte[] bytes)=>GetHashCode(bytes.AsSpan());
  public int GetHashCode(ReadOnlySpan<byte> bytes){HashCode hash=new();hash.AddBytes(bytes);return hash.ToHashCode();}
  public byte[] Create(ReadOnlySpan<byte> bytes)=>bytes.ToArray();
 }
 private sealed class Domain:IDisposable
 {
  private readonly FeatherDictionaries _owner;
  private readonly DictionaryType _type;
  private readonly FeatherDictionaryStorage? _storage;
  /// <summary>
  /// Maps a value's key bytes to its category numbers; a value repeated within one dictionary gets
  /// one category per repeat.
  /// </summary>
  private readonly Dictionary<byte[],List<int>> _groups;
  private readonly List<ArrayData> _sources;
  /// <summary>
  /// Indexed by category number: the snapshot that holds the value and its row there.
  /// </summary>
  private readonly List<(ArrayData Values,int Index)> _entries;
  /// <summary>
  /// Pairs of consecutive categories from ordered dictionaries, used as precedence constraints in
  /// Order.
  /// </summary>
  private readonly HashSet<(int,int)> _edges;
  private ArrayData? _merged;
  private int[]? _positions;
  private long _sourceBytes;
  public Domain(FeatherDictionaries owner,DictionaryType type)
  {
   _owner=owner;_type=type;
   _storage=WriterArrowBinding.HasDictionary(_type.ValueType)?new(new("",_type.ValueType,true)):null;
   _groups=new(new BytesComparer());_sources=[];_entries=[];_edges=[];
  }
  internal void Observe(ArrayData values,CancellationToken token)
  {
   ArrayData? canonical=null;
   using IArrowArray hashed=ArrowArrayFactory.BuildArray(StableValues(values,token));
   Dictionary<List<int>,int> occurrences=[];
   int previous=-1;
   for(int i=0;i<values.Length;i++)
   {
    if((i&1023)==0)token.ThrowIfCancellationRequested();
    ReadOnlySpan<byte> key=_owner._keys.Get(hashed,i,token);
    if(!_groups.GetAlternateLookup<ReadOnlySpan<byte>>().TryGetValue(key,out List<int>? entries))
    {
     _owner.Charge(128+key.Length);entries=[];_groups.Add(key.ToArray(),entries);
    }
    // replica counts earlier uses of this key in the current dictionary. For example, if "a"
    // already has one category, a dictionary [a, a] gives replica 0 and then 1, and the second "a"
    // creates a new category.
    int replica=occurrences.GetValueOrDefault(entries);occurrences[entries]=replica+1;
    if(replica==entries.Count)
    {
     _owner.Charge(96);
     // The new category number is _entries.Count. For Int8, 127 passes and 128 throws; unlisted
     // index types are capped at int.MaxValue.
     if((ulong)_entries.Count>MaximumIndex(_type.IndexType.TypeId))throw new ArgumentException("Unified Feather dictionary exceeds the declared index type.");
     entries.Add(_entries.Count);
     canonical??=Snapshot(hashed.Data);
     _entries.Add(new(canonical,i));
    }
    int current=entries[replica];
    if(_type.Ordered&&previous>=0&&_edges.Add((previous,current)))_owner.Charge(48);
    previous=current;
   }
   // Keeps the first dictionary even when it adds no category, for example an empty one, so Finish
   // has a source to build from.
   if(_sources.Count==0)Snapshot(hashed.Data);
  }
  /// <summary>
  /// Indices of dictionaries nested in the values are replaced by the child domains' category
  /// numbers, so equal values from different batches produce equal keys.
  /// </summary>
  private ArrayData StableValues(ArrayData values,CancellationToken token)=>
   _storage?.Transform(values,false,(field,data)=>_owner._domains[field].Remap(data,token,true))??values.Retain();
  private ArrayData Snapshot(ArrayData values)
  {
   long bytes=BufferBytes(values);_owner.Charge(bytes);_sourceBytes+=bytes;
   ArrayData source=values.Clone(null);_sources.Add(source);return source;
  }
  internal void Finish(CancellationToken token)
  {
   if(_sources.Count==0)return;
   // Checks, before ordering, that the sources plus 96 bytes per entry still fit the limit.
   _owner._limits.RequireWorking(checked(_owner._working+_sourceBytes+(96L*_entries.Count)));
   int[] order=Order(token);_positions=new int[order.Length];
   List<ArrayData> pieces=[];
   int start=0;
   // Consecutive ordinals whose entries are adjacent rows of the same snapshot become one slice.
   // For example, rows 3, 4 and 5 of one snapshot give a slice of length 3 at offset 3; a gap or
   // another snapshot starts a new slice.
   while(start<order.Length)
   {
    token.ThrowIfCancellationRequested();
    int first=start;var current=_entries[order[start]];ArrayData values=current.Values;int offset=current.Index;
    do
    {
     _positions[order[start]]=start;start++;
    }while(start<order.Length&&ReferenceEquals(values,_entries[order[start]].Values)&&_entries[order[start]].Index==offset+(start-first));
    pieces.Add(values.Slice(offset,start-first));
   }
   // Join gets only the budget that remains. With no categories, the kept first source is used as
   // it is.
   _merged=pieces.Count==0?_sources[0].Retain():new FeatherDictionaryJoin(_owner._limits.MaximumWorkingBytes-_owner._working,null,token).Join(pieces);
   // Nested values still hold child category numbers and are rewritten to the child's final
   // positions, which exist because children finish first.
   if(_storage is not null)using(ArrayData nested=_merged)_merged=_storage.Transform(nested,true,(field,data)=>{Domain domain=_owner._domains[field];return domain.RemapIndices(data,domain._positions!,false,token);});
   // _groups and _positions survive for Remap. The bytes charged in Snapshot are released, and the
   // merged array is charged in their place.
   ReleaseSources();_owner._working-=_sourceBytes;_owner.Charge(BufferBytes(_merged));
  }
  /// <summary>
  /// Without Ordered, categories keep first-seen order; otherwise this is a topological sort over
  /// _edges that takes the lowest ready number first. Example: three categories with only edge 2→0
  /// give [1, 2, 0].
  /// </summary>
  private int[] Order(CancellationToken token)
  {
   int count=_entries.Count;
   if(!_type.Ordered)return Enumerable.Range(0,count).ToArray();
   int[] inputs=new int[count];List<int>[] next=new List<int>[count];
   foreach((int previous,int current) in _edges){inputs[current]++;(next[previous]??=[]).Add(current);}
   PriorityQueue<int,int> ready=new();for(int i=0;i<count;i++)if(inputs[i]==0)ready.Enqueue(i,i);
   int[] sorted=new int[count];
   for(int ordinal=0;ordinal<count;ordinal++)
   {
    token.ThrowIfCancellationRequested();
    // Running out of ready categories means the edges form a cycle, such as a before b in one
    // batch and b before a in another.
    if(!ready.TryDequeue(out int current,out _))throw new ArgumentException("Conflicting category orders in Feather ordered dictionaries.");
    sorted[ordinal]=current;
    if(next[current] is not null)foreach(int following in next[current]) if(--inputs[following]==0)ready.Enqueue(following,following);
   }
   return sorted;
  }
  /// <summary>
  /// Repeats Observe's key and replica matching, so value i maps to the category it got there.
  /// stableOnly returns category numbers instead of final positions, for use while observing
  /// parents.
  /// </summary>
  internal ArrayData Remap(ArrayData input,CancellationToken token,bool stableOnly=false)
  {
   using IArrowArray values=ArrowArrayFactory.BuildArray(StableValues(input.Dictionary!,token));
   _owner._limits.RequireWorking(checked(_owner._working+(4L*values.Length)));
   Dictionary<List<int>,int> occurrences=[];
   int[] indices=new int[values.Length];
   for(int i=0;i<indices.Length;i++)
   {
    if((i&1023)==0)token.ThrowIfCancellationRequested();
    ReadOnlySpan<byte> key=_owner._keys.Get(values,i,token);
    List<int> entries=_groups.GetAlternateLookup<ReadOnlySpan<byte>>()[key];
    int replica=occurrences.GetValueOrDefault(entries);occurrences[entries]=replica+1;
    int category=entries[replica];indices[i]=stableOnly?category:_positions![category];
   }
   return RemapIndices(input,indices,stableOnly,token);
  }
  private ArrayData RemapIndices(ArrayData input,int[] map,bool stableOnly,CancellationToken token)
  {
   FixedWidthType index=(FixedWidthType)_type.IndexType;int width=index.BitWidth/8;int length=input.Length;
   // A validity bitmap is allocated only when the input has nulls.
   int nulls=input.GetNullCount();int validity=nulls==0?0:checked((int)((length+7L)/8));
   _owner._limits.RequireWorking(checked(_owner._working+(long)length*width+validity+(4L*map.Length)));
   byte[] bitmap=new byte[validity];byte[] bytes=new byte[checked(length*width)];
   for(int i=0;i<length;i++)
   {
    if((i&4095)==0)token.ThrowIfCancellationRequested();
    int row=checked(input.Offset+i);
    if(!FeatherArrayValidation.Valid(input.Buffers[0],row))continue;
    if(bitmap.Length!=0)bitmap[i/8]|=(byte)(1<<(i&7));
    ulong raw=FeatherArrayValidation.Index(input.Buffers[1].Span,row,index);
    // Raw indices are checked against the length of the batch dictionary before the lookup.
    if(raw>=(ulong)map.Length)throw new ArgumentException("Arrow index exceeds its batch dictionary.");
    int target=map[(int)raw];Span<byte> destination=bytes.AsSpan(i*width,width);
    switch(width){case 1:destination[0]=(byte)target;break;case 2:BinaryPrimitives.WriteUInt16LittleEndian(destination,(ushort)target);break;case 4:BinaryPrimitives.WriteInt32LittleEndian(destination,target);break;case 8:BinaryPrimitives.WriteInt64LittleEndian(destination,target);break;}
   }
   // With stableOnly the result is a plain index array with no dictionary; otherwise it is
   // dictionary-typed and shares the merged dictionary through Retain.
   return new(stableOnly?(IArrowType)_type.IndexType:_type,length,nulls,0,[new(bitmap),new(bytes)],null,stableOnly?null:_merged!.Retain());
  }
  private static ulong MaximumIndex(ArrowTypeId id)=>id switch{ArrowTypeId.Int8=>127,ArrowTypeId.UInt8=>255,ArrowTypeId.Int16=>32767,ArrowTypeId.UInt16=>65535,_=>2147483647};
  /// <summary>
  /// _entries is cleared together with the sources, so no entry points at a disposed snapshot.
  /// </summary>
  private void ReleaseSources(){foreach(ArrayData source in _sources)source.Dispose();_sources.Clear();_entries.Clear();}
  public void Dispose(){ReleaseSources();_merged?.Dispose();}
 }
}
