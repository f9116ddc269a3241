/*
 * Converts between CLR types and the catalog's DataType values in both directions. ToDataType
 * matches a type against a fixed list, and ToType maps a smaller set of DataType values back to
 * CLR types. ToType handles the nullable case by calling itself for the base type and then
 * wrapping the result, so both directions treat a type and its nullable form as one data type.
 */
using Renbetra.Catalog.Domain;

using ParquetSharp;

namespace Renbetra.Data;

public static class DataTypeExtensions
{
    /// <summary>
    /// Uses exact Type equality, so each accepted type is listed by name. Derived types and any
    /// type not listed return DataType.None rather than throwing. A plain type and its Nullable
    /// form give the same value, so the result does not record nullability. Int96 and DateTimeNanos
    /// both give DateTime96, TimeSpanNanos gives TimeSpan64, and both byte[] and byte?[] give
    /// ByteArray.
    /// </summary>
    public static DataType ToDataType(this Type type)
    {
        // Each nullable type needs its own branch further down, because typeof(int?) is a
        // different Type from typeof(int).
        if (type == typeof(double)) return DataType.Double;
        else if (type == typeof(sbyte)) return DataType.Int8;
        else if (type == typeof(Int16)) return DataType.Int16;
        else if (type == typeof(int)) return DataType.Int32;
        else if (type == typeof(long)) return DataType.Int64;
        else if (type == typeof(byte)) return DataType.UInt8;
        else if (type == typeof(UInt16)) return DataType.UInt16;
        else if (type == typeof(uint)) return DataType.UInt32;
        else if (type == typeof(ulong)) return DataType.UInt64;
        else if (type == typeof(decimal)) return DataType.Decimal;
        else if (type == typeof(Half)) return DataType.Half;
        else if (type == typeof(float)) return DataType.Float;
        else if (type == typeof(string)) return DataType.String;
        else if (type == typeof(Guid)) return DataType.Uuid;
        else if (type == typeof(DateTime)) return DataType.DateTime;
        else if (type == typeof(TimeSpan)) return DataType.TimeSpan;
        else if (type == typeof(DateOnly)) return DataType.DateOnly;
        else if (type == typeof(bool)) return DataType.Boolean;
        else if (type == typeof(double?)) return DataType.Double;
        else if (type == typeof(sbyte?)) return DataType.Int8;
        else if (type == typeof(Int16?)) return DataType.Int16;
        else if (type == typeof(int?)) return DataType.Int32;
        else if (type == typeof(long?)) return DataType.Int64;
        else if (type == typeof(byte?)) return DataType.UInt8;
        else if (type == typeof(UInt16?)) return DataType.UInt16;
        else if (type == typeof(uint?)) return DataType.UInt32;
        else if (type == typeof(ulong?)) return DataType.UInt64;
        else if (type == typeof(decimal?)) return DataType.Decimal;
        else if (type == typeof(Half?)) return DataType.Half;
        else if (type == typeof(float?)) return DataType.Float;
        else if (type == typeof(Guid?)) return DataType.Uuid;
        else if (type == typeof(DateTime?)) return DataType.DateTime;
        else if (type == typeof(TimeSpan?)) return DataType.TimeSpan;
        else if (type == typeof(DateOnly?)) return DataType.DateOnly;
        else if (type == typeof(bool?)) return DataType.Boolean;
        else if (type == typeof(Int96) || type == typeof(Int96?)) return DataType.DateTime96;
        else if (type == typeof(byte[]) || (type == typeof(byte?[]))) return DataType.ByteArray;
        else if (type == typeof(DateTimeNanos) || type == typeof(DateTimeNanos?)) return DataType.DateTime96;
        else if (type == typeof(TimeSpanNanos) || type == typeof(TimeSpanNanos?)) return DataType.TimeSpan64;
        return DataType.None;
    }

    /// <summary>
    /// Only thirteen kinds map back to a type: Double, Int8, Int16, Int32, Int64, Decimal, Float,
    /// String, Uuid, DateTime, TimeSpan, DateOnly and Boolean. Every other value, including the
    /// unsigned kinds, Half, ByteArray, DateTime96, TimeSpan64 and None, returns null in either
    /// mode.
    /// </summary>
    public static Type? ToType(this DataType dataType, bool nullable)
    {
        if (nullable)
        {
            var baseType = dataType.ToType(false);
            // Only value types are wrapped. Int32 with nullable true becomes int and then int?.
            // String stays string because a reference type can already be null. A null base type
            // passes through as null.
            return baseType != null && baseType.IsValueType ? typeof(Nullable<>).MakeGenericType(baseType) : baseType;
        }
        if (dataType == DataType.Double) return typeof(double);
        else if (dataType == DataType.Int8) return typeof(sbyte);
        else if (dataType == DataType.Int16) return typeof(Int16);
        else if (dataType == DataType.Int32) return typeof(int);
        else if (dataType == DataType.Int64) return typeof(long);
        else if (dataType == DataType.Decimal) return typeof(decimal);
        else if (dataType == DataType.Float) return typeof(float);
        else if (dataType == DataType.String) return typeof(string);
        else if (dataType == DataType.Uuid) return typeof(Guid);
        else if (dataType == DataType.DateTime) return typeof(DateTime);
        else if (dataType == DataType.TimeSpan) return typeof(TimeSpan);
        else if (dataType == DataType.DateOnly) return typeof(DateOnly);
        else if (dataType == DataType.Boolean) return typeof(bool);
        return null;
    }
}
