namespace Renbetra.Sasquatch;

/// <summary>Immutable definition of one value label format catalog.</summary>
public sealed class SasCatalogWriteDefinition
{
    /// <summary>Gets the catalog name.</summary>
    public string Name { get; init; }

    /// <summary>Gets the formats and labels to serialize.</summary>
    public IReadOnlyList<SasCatalogWriteFormat> Formats { get; init; } = Array.Empty<SasCatalogWriteFormat>();
}
