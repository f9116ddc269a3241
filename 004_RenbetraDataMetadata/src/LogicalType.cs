namespace Renbetra.Data.Metadata;

/// <summary>
/// Business-oriented representations of data types.
/// </summary>
public enum LogicalType
{
    /// <summary>
    /// No logical type detected.
    /// </summary>
    None,

    /// <summary>
    /// Any kind of number.
    /// </summary>
    Number,
    
    /// <summary>
    /// Alphanumeric data.
    /// </summary>
    String,
    
    /// <summary>
    /// Date-only representations without time component.
    /// Examples: 2026-05-30, 2026-12-01.
    /// </summary>
    Date,
    
    /// <summary>
    /// Time-only without a date component.
    /// Examples: 14:30, 08:00:00.
    /// </summary>
    Time,
    
    /// <summary>
    /// Date and time combinations.
    /// Examples: 2026-05-30 14:30, 2026-12-01T08:00:00.
    /// </summary>
    DateTime,

    /// <summary>
    /// Categorical data type.
    /// Example: "Male", "Female", "Non-Binary".
    /// </summary>
    Enumerated,
}
