using System;
using System.Collections.Generic;
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Types;
using Renbetra.Sasquatch;

namespace Renbetra.Data.Export;

/// <summary>One column of a CSV data file.</summary>
/// <param name="FrameIndex">The position in the Arrow schema.</param>
/// <param name="Name">The header text.</param>
/// <param name="Form">How the column's text is written.</param>
/// <param name="Zone">Whether a DateTime column carries a zone.</param>
/// <param name="FractionDigits">The seconds digits of a fractional temporal, or zero.</param>
/// <param name="MissingFor">The column a missing flag or displayable companion qualifies.</param>
public sealed record CsvExportColumn(
    int FrameIndex,
    string Name,
    CsvTextForm Form,
    CsvTimeZoneForm Zone,
    int FractionDigits,
    int? MissingFor);

/// <summary>The shape written into a data file.</summary>
/// <param name="EncodingName">The browser name of the text encoding.</param>
/// <param name="ByteOrderMark">Whether the Unicode encoding carries a byte-order mark.</param>
/// <param name="Delimiter">The separator between cells.</param>
/// <param name="Header">Whether a header row is written.</param>
/// <param name="NewLine">The record terminator.</param>
/// <param name="NullText">What missing cells contain.</param>
/// <param name="Columns">The columns, in order.</param>
public sealed record CsvExportLayout(
    string EncodingName,
    bool ByteOrderMark,
    char Delimiter,
    bool Header,
    string NewLine,
    string NullText,
    IReadOnlyList<CsvExportColumn> Columns)
{
    /// <summary>
    /// A field carrying any of these metadata keys, whatever its value, counts as a missing-value
    /// companion.
    /// </summary>
    private static readonly string[] CompanionKeys =
    [
        "sas.missing_flag_for",
        "spss.missing_value_for",
        "stata.missing_value_for",
        "renbetra.missing_for"
    ];

    /// <summary>Lays out one extract.</summary>
    /// <param name="schema">The Arrow schema being written.</param>
    /// <param name="companionPrimaries">Companion field index to primary field index.</param>
    /// <param name="options">The writer's options.</param>
    public static CsvExportLayout Create(
        Schema schema,
        IReadOnlyDictionary<int, int> companionPrimaries,
        CsvWriterOptions options)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(companionPrimaries);
        ArgumentNullException.ThrowIfNull(options);

        var columns = new List<CsvExportColumn>(schema.FieldsList.Count);

        for (var i = 0; i < schema.FieldsList.Count; i++)
        {
            var field = schema.GetFieldByIndex(i);
            // A field with no metadata is always treated as a primary column.
            var isCompanion = field.Metadata is not null
                && field.Metadata.Keys.Any(key => CompanionKeys.Contains(key));

            // Skipping a companion leaves a gap in FrameIndex values, so FrameIndex is not the
            // position in Columns.
            if (isCompanion && !options.IncludeMissingCompanions)
            {
                continue;
            }

            // MissingFor comes only from companionPrimaries, so it is set even for a field without
            // companion metadata, and stays null for a companion absent from the map.
            int? primary = companionPrimaries.TryGetValue(i, out var position) ? position : null;
            columns.Add(new CsvExportColumn(
                i,
                field.Name,
                Form(field.DataType),
                Zone(field.DataType),
                FractionDigits(field.DataType),
                primary));
        }

        // The encoding name is lowercased so "UTF-8" and "utf-8" lay out identically.
        return new CsvExportLayout(
            options.Encoding.WebName.ToLowerInvariant(),
            options.EmitByteOrderMark,
            options.Delimiter,
            options.IncludeHeader,
            options.NewLine,
            options.NullRepresentation,
            columns);
    }

    /// <summary>
    /// Any Arrow type not listed, such as lists, structs or other decimal widths, makes the whole
    /// layout fail rather than dropping the column.
    /// </summary>
    private static CsvTextForm Form(IArrowType type) => type switch
    {
        NullType => CsvTextForm.Null,
        BooleanType => CsvTextForm.Boolean,
        Int8Type => CsvTextForm.Int8,
        Int16Type => CsvTextForm.Int16,
        Int32Type => CsvTextForm.Int32,
        Int64Type => CsvTextForm.Int64,
        UInt8Type => CsvTextForm.UInt8,
        UInt16Type => CsvTextForm.UInt16,
        UInt32Type => CsvTextForm.UInt32,
        UInt64Type => CsvTextForm.UInt64,
        HalfFloatType or FloatType => CsvTextForm.Float,
        DoubleType => CsvTextForm.Double,
        Decimal128Type => CsvTextForm.Decimal,
        StringType => CsvTextForm.String,
        BinaryType => CsvTextForm.Base64,
        Date32Type => CsvTextForm.Date,
        Date64Type or TimestampType => CsvTextForm.DateTime,
        Time32Type or Time64Type => CsvTextForm.Time,
        DurationType => CsvTextForm.Duration,
        _ => throw new NotSupportedException($"The CSV writer has no text form for {type.Name}.")
    };

    /// <summary>
    /// Seconds digits follow the unit: Millisecond gives 3, Microsecond 6, Nanosecond 9; Second and
    /// dateless or non-temporal types give 0.
    /// </summary>
    private static int FractionDigits(IArrowType type)
    {
        var unit = type switch
        {
            TimestampType timestamp => timestamp.Unit,
            Time32Type time => time.Unit,
            Time64Type time => time.Unit,
            DurationType duration => duration.Unit,
            Date64Type => TimeUnit.Millisecond,
            _ => (TimeUnit?)null
        };

        return unit switch
        {
            TimeUnit.Millisecond => 3,
            TimeUnit.Microsecond => 6,
            TimeUnit.Nanosecond => 9,
            _ => 0
        };
    }

    /// <summary>
    /// Only Timestamp carries a zone; Date64 maps to DateTime but is always written without one.
    /// </summary>
    private static CsvTimeZoneForm Zone(IArrowType type)
    {
        if (type is not TimestampType timestamp || string.IsNullOrEmpty(timestamp.Timezone))
        {
            return CsvTimeZoneForm.None;
        }

        // Only these three exact spellings count as UTC; any other non-empty zone, including "Z"
        // or "utc", is written as Named.
        return timestamp.Timezone is "UTC" or "Etc/UTC" or "+00:00"
            ? CsvTimeZoneForm.Utc
            : CsvTimeZoneForm.Named;
    }
}
