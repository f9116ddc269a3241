namespace ZentaNex.Commands.Export;

/// <summary>
/// A licence a repository can resolve a URL to: its canonical URL, its Open Definition identifier,
/// its title, and its SPDX identifier, which is the Open Definition identifier unless given.
/// </summary>
public sealed record ExportLicense(string Url, string OpenDefinitionId, string Title, string? SpdxId = null)
{
    public string SpdxId { get; init; } = SpdxId ?? OpenDefinitionId;
}
