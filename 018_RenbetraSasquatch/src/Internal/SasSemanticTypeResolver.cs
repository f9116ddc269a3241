/*
 * Chooses the Arrow type for a SAS column and reports which rule chose it. Character columns
 * become strings, or binary when the raw-parts overload is given CharacterOutput.Binary, while
 * numeric columns stay doubles unless temporal conversion is requested. In that case the display
 * format is reduced to its family by NormalizeFormatFamily and looked up in three fixed sets.
 * Datetime and date families give a zone-less microsecond timestamp, time families give a
 * microsecond duration, and unknown families stay doubles.
 */
using Apache.Arrow.Types;
using System.Collections.Frozen;

namespace Renbetra.Sasquatch.Internal;
internal static class SasSemanticTypeResolver
{
    private static readonly TimestampType TimestampMicroseconds = new(global::Apache.Arrow.Types.TimeUnit.Microsecond, (string?)null);
    private static readonly DurationType DurationMicroseconds = DurationType.FromTimeUnit(global::Apache.Arrow.Types.TimeUnit.Microsecond);
    /// <summary>
    /// Entries are upper-case families without width or decimals, and ordinal comparison is
    /// case-sensitive, which is why every lookup goes through NormalizeFormatFamily first.
    /// </summary>
    private static readonly FrozenSet<string> DateFormats = FrozenSet.ToFrozenSet([
        "B8601DA","DATE","DAY","DDMMYY","DDMMYYB","DDMMYYC","DDMMYYD","DDMMYYN","DDMMYYP","DDMMYYS",
        "DOWNAME","E8601DA","EURDFDD","EURDFDE","EURDFDN","EURDFDWN","EURDFMN","EURDFMY","EURDFWDX",
        "EURDFWKX","JULDAY","JULIAN","MINGUO","MMDDYY","MMDDYYB","MMDDYYC","MMDDYYD","MMDDYYN","MMDDYYP","MMDDYYS",
        "MMYY","MMYYC","MMYYD","MMYYN","MMYYP","MMYYS","MONNAME","MONTH","MONYY","NENGO","NLDATE",
        "PDJULG","PDJULI","QTR","QTRR","WEEKDATE","WEEKDATX","WEEKDAY","WEEKU","WEEKV","WEEKW",
        "WORDDATE","WORDDATX","YEAR","YYMM","YYMMC","YYMMD","YYMMN","YYMMP","YYMMS","YYMMDD","YYMMDDB",
        "YYMMDDC","YYMMDDD","YYMMDDN","YYMMDDP","YYMMDDS","YYMON","YYQ","YYQR"],
        StringComparer.Ordinal);
    private static readonly FrozenSet<string> DateTimeFormats = FrozenSet.ToFrozenSet([
        "B8601DN","B8601DT","B8601DZ","B8601LX","DATEAMPM","DATETIME","DTDATE","DTDAY","DTDOW",
        "DTHOUR","DTMINUTE","DTMONNAME","DTMONTH","DTMONYY","DTQTR","DTYEAR","DTWKDATX","DTWEEKV","DTWEEKW",
        "E8601DN","E8601DT","E8601DZ","E8601LX","IS8601DN","IS8601DT","IS8601DZ","IS8601LX","MDYAMPM",
        "NLDATM","NLDATMAP","NLDATMTZ","NLDATMW","NLDATMWZ","YMDDTTM"],
        StringComparer.Ordinal);
    private static readonly FrozenSet<string> TimeFormats = FrozenSet.ToFrozenSet([
        "B8601LZ","B8601TM","B8601TZ","E8601LZ","E8601TM","E8601TZ","HHMM","HOUR","IS8601LZ","IS8601TM",
        "IS8601TZ","MMSS","NLTIME","NLTIMAP","NLTIMAPZ","NLTIMZ","TIME","TIMEAMPM","TOD"],
        StringComparer.Ordinal);

    /// <summary>
    /// Throws ArgumentNullException for a null column. Character columns always get a string type
    /// here and, like plain doubles, report Float64 as the method.
    /// </summary>
    internal static (IArrowType Type, SasNumericTypeDeterminationMethod Method) Resolve(InternalSasColumn column, bool convertTemporalValues)
    {
        ArgumentNullException.ThrowIfNull(column);
        if (column.StorageKind == SasColumnStorageKind.Character)
        {
            return (StringType.Default, SasNumericTypeDeterminationMethod.Float64);
        }
        if (!convertTemporalValues)
        {
            return (DoubleType.Default, SasNumericTypeDeterminationMethod.Float64);
        }

        // Checks datetime, then date, then time, and the first hit wins. A null or blank format
        // normalizes to an empty family, which matches nothing and stays a double.
        string format = NormalizeFormatFamily(column.FormatName);
        if (DateTimeFormats.Contains(format))
        {
            return (TimestampMicroseconds, SasNumericTypeDeterminationMethod.SasDateTimeFormat);
        }
        if (DateFormats.Contains(format))
        {
            return (TimestampMicroseconds, SasNumericTypeDeterminationMethod.SasDateFormat);
        }
        if (TimeFormats.Contains(format))
        {
            return (DurationMicroseconds, SasNumericTypeDeterminationMethod.SasTimeFormat);
        }
        return (DoubleType.Default, SasNumericTypeDeterminationMethod.Float64);
    }

    /// <summary>
    /// Takes the parts directly, so a null formatName is allowed rather than rejected.
    /// </summary>
    internal static (IArrowType Type, SasNumericTypeDeterminationMethod Method) Resolve(
        SasColumnStorageKind storageKind,
        string? formatName,
        bool convertTemporalValues,
        CharacterOutput characterMode)
    {
        if (storageKind == SasColumnStorageKind.Character)
        {
            IArrowType type = characterMode == CharacterOutput.Binary ? BinaryType.Default : StringType.Default;
            return (type, SasNumericTypeDeterminationMethod.Float64);
        }
        if (!convertTemporalValues)
        {
            return (DoubleType.Default, SasNumericTypeDeterminationMethod.Float64);
        }

        string normalized = NormalizeFormatFamily(formatName);
        if (DateTimeFormats.Contains(normalized))
        {
            return (TimestampMicroseconds, SasNumericTypeDeterminationMethod.SasDateTimeFormat);
        }
        if (DateFormats.Contains(normalized))
        {
            return (TimestampMicroseconds, SasNumericTypeDeterminationMethod.SasDateFormat);
        }
        if (TimeFormats.Contains(normalized))
        {
            return (DurationMicroseconds, SasNumericTypeDeterminationMethod.SasTimeFormat);
        }
        return (DoubleType.Default, SasNumericTypeDeterminationMethod.Float64);
    }

    /// <summary>
    /// Trims, drops trailing digits and dots, then upper-cases. For example, " mmddyy10. " becomes
    /// "MMDDYY", "TIME8.2" becomes "TIME", and "E8601DA." becomes "E8601DA", because stripping
    /// stops at the first other character from the right and keeps digits inside the name.
    /// </summary>
    internal static string NormalizeFormatFamily(string? formatName)
    {
        if (string.IsNullOrWhiteSpace(formatName))
        {
            return string.Empty;
        }
        ReadOnlySpan<char> source = formatName.AsSpan().Trim();
        int end = source.Length;
        while (end > 0 && (char.IsAsciiDigit(source[end - 1]) || source[end - 1] == '.'))
        {
            end--;
        }
        // A name made only of digits and dots, such as "8.", yields an empty family.
        return end == 0 ? string.Empty : source[..end].ToString().ToUpperInvariant();
    }
}
