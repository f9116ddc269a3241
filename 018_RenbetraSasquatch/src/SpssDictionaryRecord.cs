namespace Renbetra.Sasquatch;

/// <summary>Represents one identified SPSS system-file dictionary or container record.</summary>
public sealed record SpssDictionaryRecord(
    int Type,
    int? Subtype,
    long Offset,
    ReadOnlyMemory<byte> RawData)
{
    /// <summary>Gets the Display subrecord XML payload when this is a record 7/24 record.</summary>
    public ReadOnlyMemory<byte>? DisplayXmlPayload
        => Type == 7 && Subtype == 24 && RawData.Length >= 16
            ? RawData[16..]
            : null;
}
