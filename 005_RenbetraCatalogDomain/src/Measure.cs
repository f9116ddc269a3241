namespace Renbetra.Catalog.Domain;

/// <summary>
/// Represents the measure of a variable (column) in a data frame.
/// </summary>
public enum Measure
{
    /// <summary>
    /// Continuous measure (numeric data with infinite possible values).
    /// </summary>
    Continuous,

    /// <summary>
    /// Discrete measure (numeric data with countable values).
    /// </summary>
    Discrete,

    /// <summary>
    /// Categorical measure (data with discrete categories).
    /// </summary>
    Categorical,

    /// <summary>
    /// Ordinal measure (categorical data with meaningful order).
    /// </summary>
    Ordinal,

    /// <summary>
    /// Binary measure (data with two possible values).
    /// </summary>
    Binary,

    /// <summary>
    /// Date or date-time measure (temporal data).
    /// </summary>
    Date,

    /// <summary>
    /// Text measure (string data).
    /// </summary>
    Text,

    /// <summary>
    /// Identifier measure (unique identifiers).
    /// </summary>
    Id,
}
