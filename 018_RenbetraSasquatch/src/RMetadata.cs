namespace Renbetra.Sasquatch;

/// <summary>A bounded byte range of an R reader's logical stream, readable with RReader.ReadPayloadAsync.</summary>
public sealed class RPayloadReference
{
    internal RPayloadReference(object origin, long offset, long length)
    {
        Origin = origin;
        Offset = offset;
        Length = length;
    }

    /// <summary>The dataset that issued this reference.</summary>
    internal object Origin { get; }

    /// <summary>Offset of the payload in the logical (decompressed) stream.</summary>
    public long Offset { get; }

    /// <summary>Length of the payload in bytes.</summary>
    public long Length { get; }
}

/// <summary>A non-fatal R reader diagnostic.</summary>
public sealed record RDiagnostic(string Code, string Message, long? Offset = null, long Occurrences = 1);

/// <summary>A named R attribute and the payload of its value.</summary>
public sealed record RAttributeDescription(string Name, RPayloadReference Payload);

/// <summary>One grouping (dplyr grouped_df or rowwise_df) attached to a frame.</summary>
public sealed record RGroupingDescription(RGroupingLayout Layout, long Count, int Base, bool? Drop, bool Rowwise,
    string? Issue, RPayloadReference Payload);

/// <summary>One object of the R object graph.</summary>
public sealed record RObjectDescription(long ObjectIndex, int Type, uint Flags, string Path, string? BindingName,
    RPayloadReference Payload, long? ReferenceObjectIndex)
{
    public long? ParentObjectIndex { get; init; }
    public long? AttributeObjectIndex { get; init; }
    public long StoredLength { get; init; }
    public long ChildCount { get; init; }
}

/// <summary>R-specific metadata of one frame in one interpretation view.</summary>
public sealed class RFrameMetadata
{
    internal RFrameMetadata(object origin, RFileFormat format, int frameIndex, long objectIndex, string path, string? binding,
        RFrameRole role, int? parentFrameIndex, RInterpretation mode, IReadOnlyList<string> classes,
        IReadOnlyList<RAttributeDescription> attributes, RPayloadReference? rowNames, string rowNameKind,
        IReadOnlyList<RGroupingDescription> groups, IReadOnlyList<RDiagnostic> diagnostics)
    {
        Origin = origin;
        FileFormat = format;
        FrameIndex = frameIndex;
        ObjectIndex = objectIndex;
        Path = path;
        WorkspaceName = binding;
        Role = role;
        ParentFrameIndex = parentFrameIndex;
        View = RValueView.FromMode(mode);
        Classes = Array.AsReadOnly(classes.ToArray());
        Attributes = Array.AsReadOnly(attributes.ToArray());
        RowNames = rowNames;
        RowNameKind = rowNameKind;
        Groups = Array.AsReadOnly(groups.ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    internal object Origin { get; }
    public RFileFormat FileFormat { get; }
    public int FrameIndex { get; }
    public long ObjectIndex { get; }
    public string Path { get; }
    public string? WorkspaceName { get; }
    public RFrameRole Role { get; }
    public int? ParentFrameIndex { get; }
    public RValueView View { get; }
    public IReadOnlyList<string> Classes { get; }
    public IReadOnlyList<RAttributeDescription> Attributes { get; }
    public RPayloadReference? RowNames { get; }
    public string RowNameKind { get; }
    public IReadOnlyList<RGroupingDescription> Groups { get; }
    public IReadOnlyList<RDiagnostic> Diagnostics { get; }
}

/// <summary>R-specific metadata of one column.</summary>
public sealed class RColumnMetadata
{
    internal RColumnMetadata(long objectIndex, IReadOnlyList<string> classes, IReadOnlyList<RAttributeDescription> attributes,
        RPayloadReference payload, string? readIssue, bool nameResolved)
    {
        ObjectIndex = objectIndex;
        Classes = Array.AsReadOnly(classes.ToArray());
        Attributes = Array.AsReadOnly(attributes.ToArray());
        Payload = payload;
        ReadIssue = readIssue;
        NameResolved = nameResolved;
    }

    public long ObjectIndex { get; }
    public IReadOnlyList<string> Classes { get; }
    public IReadOnlyList<RAttributeDescription> Attributes { get; }
    public RPayloadReference Payload { get; }
    /// <summary>Why the column cannot be read as Arrow, or null.</summary>
    public string? ReadIssue { get; }
    /// <summary>Whether the column's name came from the source.</summary>
    public bool NameResolved { get; }
}
