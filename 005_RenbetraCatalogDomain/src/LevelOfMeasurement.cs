namespace Renbetra.Catalog.Domain;

/// <summary>
/// Represents the statistical level of measurement of a variable (column) in a data frame.
/// Corresponds to the Data Document schema LevelOfMeasurement enumeration.
/// </summary>
public enum LevelOfMeasurement
{
    /// <summary>
    /// Categorical data without inherent order.
    /// Example: gender, colors, blood types
    /// </summary>
    Nominal,

    /// <summary>
    /// Categorical data with meaningful order, but intervals are not necessarily equal.
    /// Example: education level (high school, bachelor's, master's, PhD)
    /// </summary>
    Ordinal,

    /// <summary>
    /// Numeric data with equal intervals between values, but no true zero point.
    /// Example: temperature in Celsius, IQ scores, calendar years
    /// </summary>
    Interval,

    /// <summary>
    /// Numeric data with equal intervals and a true zero point where zero indicates absence.
    /// Example: age, income, height, weight, Kelvin temperature
    /// </summary>
    Ratio,
}
