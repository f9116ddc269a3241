// Out of the build: ExportFormatKind.cs holds the copies of these enums that the callers use.
namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// How a command's requested output format is to be written.
/// </summary>
public enum ExportFormatKind
{
    /// <summary>Serialised output in the format's own form.</summary>
    Raw,

    /// <summary>The output a transformation produces.</summary>
    Transform,
}

/// <summary>
/// The structural level a command may write at.
/// </summary>
[Flags]
public enum ExportLevels
{
    /// <summary>
    /// No levels.
    /// </summary>
    None = 0,

    /// <summary>
    /// Each level is a distinct power of two so levels combine with bitwise OR; a new level needs
    /// the next unused bit.
    /// </summary>
    Collection = 1,
    DatasetSeries = 2,
    Dataset = 4,
    Variable = 8,
    VariableLevel = 16,

    /// <summary>
    /// A new level must also be OR-ed in here, or AllLevels will not include it.
    /// </summary>
    AllLevels = Collection | DatasetSeries | Dataset | Variable | VariableLevel,
}

/// <summary>
/// What a command may be handed as input along with a dataset.
/// </summary>
[Flags]
public enum ExportInputs
{
    /// <summary>
    /// The values are distinct powers of two so a command can accept several inputs at once, for
    /// example CollectionData | Mappings = 9.
    /// </summary>
    None = 0,
    CollectionData = 1,
    VariableDetails = 2,
    VariableRelationshipData = 4,
    Mappings = 8,
}

/// <summary>
/// How a command treats a dataset series.
/// </summary>
public enum ExportSeriesMode
{
    /// <summary>Each series is exported as one whole.</summary>
    AsAWhole,

    /// <summary>Each dataset in a series is exported on its own.</summary>
    DatasetByDataset,
}
