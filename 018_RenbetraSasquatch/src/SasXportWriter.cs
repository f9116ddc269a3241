namespace Renbetra.Sasquatch;

public sealed class SasXportWriterOptions
{
    public SasXportVersion Version { get; init; } = SasXportVersion.Version8;
    public System.Text.Encoding TextEncoding { get; init; } = System.Text.Encoding.Latin1;
    public string LibraryName { get; init; } = "SASLIB";
    public string CreatorRelease { get; init; } = "SASQUAT";
    public string CreatorOperatingSystem { get; init; } = "DOTNET";
    private WriterResourceOptions? _resources;
    public WriterResourceOptions Resources { get => _resources; init => _resources = value; }
    internal SasXportWriterOptions WithResources(WriterResourceOptions resources)
    {
        // MemberwiseClone is shallow, so the copy shares every other option object, such as
        // MissingValueConversion, with this instance; only the resources differ.
        var copy = (SasXportWriterOptions)MemberwiseClone();
        copy._resources = resources;
        return copy;
    }
    /// <summary>
    /// Resources may be null even though its type says otherwise, because the init accessor stores
    /// whatever is passed; callers read Limits to get WriterResourceOptions.Default in that case.
    /// </summary>
    internal WriterResourceOptions Limits => Resources ?? WriterResourceOptions.Default;
    public SasXportTextOverflowPolicy TextOverflowPolicy { get; init; }
    public MissingValueConversionOptions MissingValueConversion { get; init; } = new();
    public DateTime? CreationTime { get; init; }
    public DateTime? ModificationTime { get; init; }
}

/// <summary>One member to write.</summary>
public sealed class SasXportWriteMember
{
    public SasXportWriteMember(DataFrameDescription description, Apache.Arrow.RecordBatch batch,
                               string? memberName = null)
    {
        // Description and batch are required; the member name may be null.
        Description = description ?? throw new ArgumentNullException(nameof(description));
        Batch = batch ?? throw new ArgumentNullException(nameof(batch));
        MemberName = memberName;
        // Copied once at construction from the description's Xport settings, so later changes to
        // the description do not reach this member. It is null when the description has no Xport
        // settings.
        DataSetType = description.Xport?.DataSetType;
    }
    public DataFrameDescription Description { get; }
    public Apache.Arrow.RecordBatch Batch { get; }
    public string? MemberName { get; }
    internal string? DataSetType { get; init; }
}
