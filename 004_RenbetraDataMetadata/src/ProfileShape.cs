namespace Renbetra.Data.Metadata;

/// <summary>
/// Canonical DataDoc 3.0 profile shapes.
/// </summary>
public enum ProfileShape
{
    /// <summary>No shape was detected.</summary>
    None,

    /// <summary>An importable file metadata blob that does not yet have the full profile shape.</summary>
    Package,

    /// <summary>Profile shape for a data package.</summary>
    Dataset,

    /// <summary>Profile shape for a data series.</summary>
    DatasetSeries,

    /// <summary>Profile shape for a distribution or file.</summary>
    Distribution,

    /// <summary>Profile shape for a data frame (table).</summary>
    DataFrame,

    /// <summary>Profile shape for a variable.</summary>
    DataColumn,

    /// <summary>Profile shape for value labels.</summary>
    ValueLabels,

    /// <summary>Profile shape for a value label.</summary>
    ValueLabel,
    
    /// <summary>Profile shape for a person.</summary>
    Person,

    /// <summary>Profile shape for an organization.</summary>
    Organization,

    /// <summary>Profile shape for statistics.</summary>
    Statistics,

    /// <summary>Profile shape for a figure (chart, map, etc.).</summary>
    Figure,
    
}
