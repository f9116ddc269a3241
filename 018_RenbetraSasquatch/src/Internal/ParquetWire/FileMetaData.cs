using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport.Client;

namespace Renbetra.Sasquatch.Internal.ParquetWire;

/// <summary>Sort order of a column index's pages (parquet.thrift BoundaryOrder).</summary>
internal enum BoundaryOrder { UNORDERED = 0, ASCENDING = 1, DESCENDING = 2 }

/// <summary>
/// A Thrift struct of the Parquet footer that models only the fields this library reads or
/// changes and keeps every other field as its encoded bytes, in file order, so that writing an
/// unchanged struct reproduces the original encoding byte for byte.
/// </summary>
internal abstract class WireStruct
{
    private readonly List<(short Id, TType Type, byte[]? Raw)> _fields = [];

    /// <summary>Whether a field id and wire type belong to the model.</summary>
    protected abstract bool Models(short id, TType type);
    protected abstract Task ReadFieldAsync(TProtocol input, short id, CancellationToken token);
    /// <summary>The modelled fields that hold a value, to be written.</summary>
    protected abstract IEnumerable<(short Id, TType Type)> Present();
    protected abstract Task WriteFieldAsync(TProtocol output, short id, CancellationToken token);

    /// <summary>The encoded bytes of a field kept as it was read, or null.</summary>
    protected byte[]? Raw(short id) => _fields.FirstOrDefault(field => field.Id == id && field.Raw is not null).Raw;

    public async Task ReadAsync(TProtocol input, CancellationToken token)
    {
        input.IncrementRecursionDepth();
        try
        {
            await input.ReadStructBeginAsync(token);
            while (true)
            {
                var field = await input.ReadFieldBeginAsync(token);
                if (field.Type == TType.Stop) break;
                if (Models(field.ID, field.Type))
                {
                    await ReadFieldAsync(input, field.ID, token);
                    _fields.Add((field.ID, field.Type, null));
                }
                else
                {
                    // The value is skipped to find its end, and its bytes are copied from the buffer.
                    var transport = (FooterTransport)input.Transport;
                    int start = (int)transport.Position;
                    await TProtocolUtil.SkipAsync(input, field.Type, token);
                    _fields.Add((field.ID, field.Type, transport.Bytes[start..(int)transport.Position]));
                }
                await input.ReadFieldEndAsync(token);
            }
            await input.ReadStructEndAsync(token);
        }
        finally { input.DecrementRecursionDepth(); }
    }

    public async Task WriteAsync(TProtocol output, CancellationToken token)
    {
        output.IncrementRecursionDepth();
        try
        {
            await output.WriteStructBeginAsync(new TStruct(GetType().Name), token);
            var present = Present().ToList();
            var order = _fields.Where(field => field.Raw is not null || present.Any(item => item.Id == field.Id)).ToList();
            // A value the source lacked goes before the first field with a higher id.
            foreach (var (id, type) in present.Where(item => !order.Any(field => field.Id == item.Id)))
            {
                int at = order.FindIndex(field => field.Id > id);
                order.Insert(at < 0 ? order.Count : at, (id, type, null));
            }
            foreach (var (id, type, raw) in order)
            {
                await output.WriteFieldBeginAsync(new TField(null, type, id), token);
                if (raw is not null) await output.Transport.WriteAsync(raw, token);
                else await WriteFieldAsync(output, id, token);
                await output.WriteFieldEndAsync(token);
            }
            await output.WriteFieldStopAsync(token);
            await output.WriteStructEndAsync(token);
        }
        finally { output.DecrementRecursionDepth(); }
    }

    protected static async Task<List<T>> ReadListAsync<T>(TProtocol input, CancellationToken token) where T : WireStruct, new()
    {
        var list = await input.ReadListBeginAsync(token);
        var items = new List<T>(TProtocolUtil.PreallocSize(list.Count));
        for (int i = 0; i < list.Count; i++)
        {
            var item = new T();
            await item.ReadAsync(input, token);
            items.Add(item);
        }
        await input.ReadListEndAsync(token);
        return items;
    }

    protected static async Task WriteListAsync<T>(TProtocol output, List<T> items, CancellationToken token) where T : WireStruct
    {
        await output.WriteListBeginAsync(new TList(TType.Struct, items.Count), token);
        foreach (var item in items) await item.WriteAsync(output, token);
        await output.WriteListEndAsync(token);
    }
}

/// <summary>The Parquet footer (parquet.thrift FileMetaData).</summary>
internal sealed class FileMetaData : WireStruct
{
    public int Version { get; set; }
    public List<SchemaElement> Schema { get; set; } = [];
    public long NumRows { get; set; }
    public List<RowGroup> RowGroups { get; set; } = [];
    public List<KeyValue>? KeyValueMetadata { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>The encoded EncryptionAlgorithm union, when the footer has one.</summary>
    public byte[]? EncryptionAlgorithm => Raw(8);
    public byte[]? FooterSigningKeyMetadata => Raw(9);

    protected override bool Models(short id, TType type) => (id, type) is (1, TType.I32) or (2, TType.List) or (3, TType.I64)
        or (4, TType.List) or (5, TType.List) or (6, TType.String);

    protected override async Task ReadFieldAsync(TProtocol input, short id, CancellationToken token)
    {
        switch (id)
        {
            case 1: Version = await input.ReadI32Async(token); break;
            case 2: Schema = await ReadListAsync<SchemaElement>(input, token); break;
            case 3: NumRows = await input.ReadI64Async(token); break;
            case 4: RowGroups = await ReadListAsync<RowGroup>(input, token); break;
            case 5: KeyValueMetadata = await ReadListAsync<KeyValue>(input, token); break;
            case 6: CreatedBy = await input.ReadStringAsync(token); break;
        }
    }

    protected override IEnumerable<(short Id, TType Type)> Present()
    {
        yield return (1, TType.I32);
        yield return (2, TType.List);
        yield return (3, TType.I64);
        yield return (4, TType.List);
        if (KeyValueMetadata is not null) yield return (5, TType.List);
        if (CreatedBy is not null) yield return (6, TType.String);
    }

    protected override async Task WriteFieldAsync(TProtocol output, short id, CancellationToken token)
    {
        switch (id)
        {
            case 1: await output.WriteI32Async(Version, token); break;
            case 2: await WriteListAsync(output, Schema, token); break;
            case 3: await output.WriteI64Async(NumRows, token); break;
            case 4: await WriteListAsync(output, RowGroups, token); break;
            case 5: await WriteListAsync(output, KeyValueMetadata!, token); break;
            case 6: await output.WriteStringAsync(CreatedBy!, token); break;
        }
    }

    /// <summary>Decodes a compact-protocol footer.</summary>
    internal static async Task<FileMetaData> DecodeAsync(byte[] bytes, CancellationToken token)
    {
        var configuration = new TConfiguration { MaxMessageSize = Math.Max(bytes.Length, 1) };
        using var transport = new FooterTransport(bytes, configuration);
        var metadata = new FileMetaData();
        await metadata.ReadAsync(new TCompactProtocol(transport), token);
        return metadata;
    }

    /// <summary>Encodes this footer with the compact protocol.</summary>
    internal async Task<byte[]> EncodeAsync(CancellationToken token)
    {
        using var transport = new TMemoryBufferTransport(new TConfiguration());
        await WriteAsync(new TCompactProtocol(transport), token);
        return transport.GetBuffer()[..checked((int)transport.Length)];
    }
}

/// <summary>A memory transport over encoded footer bytes that also exposes those bytes.</summary>
internal sealed class FooterTransport(byte[] bytes, TConfiguration configuration) : TMemoryBufferTransport(bytes, configuration)
{
    internal byte[] Bytes => bytes;
}

/// <summary>One schema node; only its name is modelled.</summary>
internal sealed class SchemaElement : WireStruct
{
    public string Name { get; set; } = "";
    protected override bool Models(short id, TType type) => (id, type) is (4, TType.String);
    protected override async Task ReadFieldAsync(TProtocol input, short id, CancellationToken token) => Name = await input.ReadStringAsync(token);
    protected override IEnumerable<(short Id, TType Type)> Present() { yield return (4, TType.String); }
    protected override Task WriteFieldAsync(TProtocol output, short id, CancellationToken token) => output.WriteStringAsync(Name, token);
}

/// <summary>One row group; only its column chunks are modelled.</summary>
internal sealed class RowGroup : WireStruct
{
    public List<ColumnChunk> Columns { get; set; } = [];
    protected override bool Models(short id, TType type) => (id, type) is (1, TType.List);
    protected override async Task ReadFieldAsync(TProtocol input, short id, CancellationToken token) => Columns = await ReadListAsync<ColumnChunk>(input, token);
    protected override IEnumerable<(short Id, TType Type)> Present() { yield return (1, TType.List); }
    protected override Task WriteFieldAsync(TProtocol output, short id, CancellationToken token) => WriteListAsync(output, Columns, token);
}

/// <summary>One column chunk, kept as encoded; its encryption fields can be inspected.</summary>
internal sealed class ColumnChunk : WireStruct
{
    public byte[]? CryptoMetadata => Raw(8);
    public byte[]? EncryptedColumnMetadata => Raw(9);
    protected override bool Models(short id, TType type) => false;
    protected override Task ReadFieldAsync(TProtocol input, short id, CancellationToken token) => Task.CompletedTask;
    protected override IEnumerable<(short Id, TType Type)> Present() => [];
    protected override Task WriteFieldAsync(TProtocol output, short id, CancellationToken token) => Task.CompletedTask;
}

/// <summary>A footer key/value metadata entry.</summary>
internal sealed class KeyValue : WireStruct
{
    public KeyValue() { }
    public KeyValue(string key) => Key = key;
    public string Key { get; set; } = "";
    public string? Value { get; set; }
    protected override bool Models(short id, TType type) => (id, type) is (1, TType.String) or (2, TType.String);
    protected override async Task ReadFieldAsync(TProtocol input, short id, CancellationToken token)
    {
        if (id == 1) Key = await input.ReadStringAsync(token);
        else Value = await input.ReadStringAsync(token);
    }
    protected override IEnumerable<(short Id, TType Type)> Present()
    {
        yield return (1, TType.String);
        if (Value is not null) yield return (2, TType.String);
    }
    protected override Task WriteFieldAsync(TProtocol output, short id, CancellationToken token) =>
        output.WriteStringAsync(id == 1 ? Key : Value!, token);
}
