namespace ZentaNex.Commands.Export;

/// <summary>A file listed in a bundle's README.</summary>
public sealed record ReadmeFile(string RelativePath, string Description);
