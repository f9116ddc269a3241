// Stand-in for BlazorDatasheet (spreadsheet component): a cell's value and its kind.
using System.Globalization;

namespace BlazorDatasheet.Formula.Core;

public enum CellValueType
{
    Empty,
    Text,
    Number,
    Date,
    Logical,
    Unknown
}

public sealed class CellValue
{
    public static readonly CellValue Empty = new(null);

    /// <summary>A value of the kind its data is: text, number, date, logical, or unknown.</summary>
    public CellValue(object? data)
    {
        (Data, ValueType) = data switch
        {
            null => ((object?)null, CellValueType.Empty),
            string text => (text, CellValueType.Text),
            bool logical => (logical, CellValueType.Logical),
            DateTime date => (date, CellValueType.Date),
            DateOnly date => (date.ToDateTime(TimeOnly.MinValue), CellValueType.Date),
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
                => (Convert.ToDouble(data, CultureInfo.InvariantCulture), CellValueType.Number),
            _ => (data, CellValueType.Unknown)
        };
    }

    private CellValue(object? data, CellValueType valueType)
    {
        Data = data;
        ValueType = valueType;
    }

    public object? Data { get; }

    public CellValueType ValueType { get; }

    public bool IsEmpty => ValueType == CellValueType.Empty;

    public static CellValue Text(string text) => new(text, CellValueType.Text);

    public static CellValue Number(double number) => new(number, CellValueType.Number);

    public static CellValue Date(DateTime date) => new(date, CellValueType.Date);

    public static CellValue Logical(bool logical) => new(logical, CellValueType.Logical);

    /// <summary>The text the grid shows for this value.</summary>
    public override string ToString() => Data switch
    {
        null => string.Empty,
        double number => number.ToString(CultureInfo.InvariantCulture),
        DateTime date => date.TimeOfDay == TimeSpan.Zero
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool logical => logical ? "TRUE" : "FALSE",
        _ => Convert.ToString(Data, CultureInfo.InvariantCulture) ?? string.Empty
    };
}
