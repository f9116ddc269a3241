namespace Renbetra.Catalog.Domain.Entities;

/// <summary>A checksum of a resource file</summary>
/// <example>SHA256:601a257493864e654b753e4abd55e69a8907951e576cf43bdd0d42c2e8dd039a</example>
public class Checksum
{
    /// <summary>The algorithm that was used to make the hash.</summary>
    public required string Algorithm { get; set; }

    /// <summary>The hash value.</summary>
    public required string Value { get; set; }
}
