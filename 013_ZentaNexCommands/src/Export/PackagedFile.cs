namespace ZentaNex.Commands.Export;

/// <summary>One file that will be placed in a package.</summary>
public sealed record PackagedFile(string RelativePath, long? Size, string? Sha256, string? Description);
