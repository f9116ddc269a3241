namespace Renbetra.Catalog.Domain;

/// <summary>
/// Represents the data type of a variable (column) in a data frame.
/// Corresponds to the Data Document schema DataType enumeration.
/// </summary>
public enum DataType
{
    /// <summary>
    /// Not specified.
    /// </summary>
    None = 0,

    /// <summary>
    /// 64-bit floating point number (IEEE 754 double-precision).
    /// </summary>
    Double,

    /// <summary>
    /// 8-bit signed integer (-128 to 127).
    /// </summary>
    Int8,

    /// <summary>
    /// 16-bit signed integer (-32,768 to 32,767).
    /// </summary>
    Int16,

    /// <summary>
    /// 32-bit signed integer (-2,147,483,648 to 2,147,483,647).
    /// </summary>
    Int32,

    /// <summary>
    /// 64-bit signed integer (-9,223,372,036,854,775,808 to 9,223,372,036,854,775,807).
    /// </summary>
    Int64,

    /// <summary>
    /// 8-bit unsigned integer (0 to 255).
    /// </summary>
    UInt8,

    /// <summary>
    /// 16-bit unsigned integer (0 to 65,535).
    /// </summary>
    UInt16,

    /// <summary>
    /// 32-bit unsigned integer (0 to 4,294,967,295).
    /// </summary>
    UInt32,

    /// <summary>
    /// 64-bit unsigned integer (0 to 18,446,744,073,709,551,615).
    /// </summary>
    UInt64,

    /// <summary>
    /// Decimal number with arbitrary precision.
    /// </summary>
    Decimal,

    /// <summary>
    /// 16-bit floating point number (IEEE 754 half-precision).
    /// </summary>
    Half,

    /// <summary>
    /// 32-bit floating point number (IEEE 754 single-precision).
    /// </summary>
    Float,

    /// <summary>
    /// Text string.
    /// </summary>
    String,

    /// <summary>
    /// Universally unique identifier (UUID/GUID).
    /// </summary>
    Uuid,

    /// <summary>
    /// Date and time.
    /// </summary>
    DateTime,

    /// <summary>
    /// Date and time with 64-bit precision (typically microseconds since Unix epoch).
    /// </summary>
    DateTime64,

    /// <summary>
    /// Date and time with 96-bit precision (nanosecond resolution).
    /// </summary>
    DateTime96,

    /// <summary>
    /// Time duration (hours, minutes, seconds).
    /// </summary>
    TimeSpan,

    /// <summary>
    /// Time duration with 64-bit precision (nanoseconds).
    /// </summary>
    TimeSpan64,

    /// <summary>
    /// Date without time component.
    /// </summary>
    DateOnly,

    /// <summary>
    /// Boolean value (true or false).
    /// </summary>
    Boolean,

    /// <summary>
    /// Arbitrary byte sequence.
    /// </summary>
    ByteArray,
}
