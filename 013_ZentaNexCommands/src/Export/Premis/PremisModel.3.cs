namespace ZentaNex.Commands.Export.Premis;

/// <summary>
/// The role a file plays within a deposit.
/// </summary>
public enum PremisFileRole
{
    /// <summary>Data files.</summary>
    Data,

    /// <summary>Supplementary material describing the data.</summary>
    Documentation,

    /// <summary>Metadata files.</summary>
    Metadata,
}

/// <summary>
/// The PREMIS object category.
/// </summary>
public enum PremisObjectCategory
{
    /// <summary>An intellectual entity.</summary>
    IntellectualEntity,

    /// <summary>A representation.</summary>
    Representation,

    /// <summary>A file.</summary>
    File,
}
