using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Writes Arrow data as an Office Open XML workbook (xlsx): one worksheet of inline cells, numbers
/// as numbers when Excel holds them exactly, dates and timestamps as Excel dates, everything else
/// as text.
/// </summary>
public static class ExcelWriter
{
    /// <summary>Excel's row limit per worksheet, the header row included.</summary>
    private const int MaximumSheetRows = 1_048_576;
    private const int MaximumColumns = 16_384;
    private const int MaximumCellCharacters = 32_767;

    /// <summary>Writes a path from a prepared input; the file appears only when the workbook is complete.</summary>
    public static ValueTask<InterchangeWriteResult> WriteAsync(string path, PreparedWriterInput input, ExcelWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        options = (options ?? new()).WithResources(WriterResourceOptions.ForPrepared(options?.Resources, input));
        return InterchangeOutput.WritePathAsync(path, options.Overwrite, stream => WriteAsync(stream, input, options, progress, cancellationToken),
            cancellationToken, input.Resources, input.Budget);
    }

    /// <summary>Writes a destination from a prepared input.</summary>
    public static async ValueTask<InterchangeWriteResult> WriteAsync(Stream destination, PreparedWriterInput input, ExcelWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        options = (options ?? new()).WithResources(WriterResourceOptions.ForPrepared(options?.Resources, input));
        using IArrowArrayStream replay = input.OpenReplay();
        return await WriteCoreAsync(destination, input.Metadata, replay, options, progress, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<InterchangeWriteResult> WriteCoreAsync(Stream destination, DataFrameDescription metadata, IArrowArrayStream batches,
        ExcelWriterOptions options, IProgress<InterchangeProgress>? progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(metadata);
        if (!destination.CanWrite) throw new ArgumentException("Destination must be writable.", nameof(destination));
        if (!Enum.IsDefined(options.RowOverflow) || !Enum.IsDefined(options.Precision)) throw new ArgumentOutOfRangeException(nameof(options));
        string baseName = SheetName(options.WorksheetName);
        token.ThrowIfCancellationRequested();
        Schema schema = batches.Schema;
        using var formatter = new ScalarTextFormatting(schema, options, options.IncludeMissingCompanions, progress);
        if (formatter.Indexes.Length > MaximumColumns) throw new InvalidDataException("Excel worksheets hold at most 16,384 columns.");
        // The archive writes synchronously; its bytes are held up to the working budget and
        // drained after each batch.
        using var bounded = new InterchangeOutputStream(destination, options.MaximumOutputBytes, token, options.Limits.MaximumWorkingBytes);
        var sheets = new List<string>();
        long rows = 0;
        using (var archive = new ZipArchive(bounded, ZipArchiveMode.Create, leaveOpen: true))
        {
            Stream? entry = null;
            XmlWriter? sheet = null;
            int sheetRows = 0;
            void StartSheet()
            {
                sheets.Add(sheets.Count == 0 ? baseName : SheetName($"{baseName[..Math.Min(baseName.Length, 25)]} ({sheets.Count + 1})"));
                entry = archive.CreateEntry($"xl/worksheets/sheet{sheets.Count}.xml", CompressionLevel.Optimal).Open();
                sheet = XmlWriter.Create(entry, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
                sheet.WriteStartElement("worksheet", SpreadsheetNamespace);
                sheet.WriteStartElement("sheetData", SpreadsheetNamespace);
                sheetRows = 0;
                if (options.IncludeHeader)
                {
                    sheet.WriteStartElement("row", SpreadsheetNamespace);
                    foreach (int source in formatter.Indexes) TextCell(sheet, schema.GetFieldByIndex(source).Name);
                    sheet.WriteEndElement();
                    sheetRows = 1;
                }
            }
            void EndSheet()
            {
                sheet!.WriteEndElement();
                sheet.WriteEndElement();
                sheet.Dispose();
                entry!.Dispose();
            }
            formatter.Report(0, metadata.LogicalRowCount, false, true);
            StartSheet();
            while (await batches.ReadNextRecordBatchAsync(token).ConfigureAwait(false) is { } batch)
            {
                using (batch)
                {
                    formatter.Validate(batch, token);
                    for (int row = 0; row < batch.Length; row++)
                    {
                        if ((row & 1023) == 0) { token.ThrowIfCancellationRequested(); formatter.Report(rows + row, metadata.LogicalRowCount); }
                        if (sheetRows == MaximumSheetRows)
                        {
                            if (options.RowOverflow == ExcelRowOverflowPolicy.Error)
                                throw new InvalidDataException("The data exceed Excel's 1,048,576 rows per worksheet; choose split worksheets.");
                            EndSheet();
                            StartSheet();
                            formatter.Diagnostic("WorksheetSplit", "Rows past Excel's worksheet limit continue on further worksheets.");
                        }
                        sheet!.WriteStartElement("row", SpreadsheetNamespace);
                        foreach (int source in formatter.Indexes)
                            Cell(sheet, formatter, batch.Column(source), row, source, options);
                        sheet.WriteEndElement();
                        sheetRows++;
                    }
                    rows = checked(rows + batch.Length);
                    sheet!.Flush();
                    entry!.Flush();
                    await bounded.FlushAsync(token).ConfigureAwait(false);
                }
            }
            if (metadata.HasKnownRowCount && rows != metadata.LogicalRowCount) throw new InvalidDataException("The supplied row count does not match the Arrow input.");
            EndSheet();
            WritePart(archive, "[Content_Types].xml", $"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/>{string.Concat(sheets.Select((_, i) => $"""<Override PartName="/xl/worksheets/sheet{i + 1}.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/>"""))}</Types>""");
            WritePart(archive, "_rels/.rels", """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
            WritePart(archive, "xl/workbook.xml", $"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><workbook xmlns="{SpreadsheetNamespace}" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets>{string.Concat(sheets.Select((name, i) => $"""<sheet name="{System.Security.SecurityElement.Escape(name)}" sheetId="{i + 1}" r:id="rId{i + 1}"/>"""))}</sheets></workbook>""");
            WritePart(archive, "xl/_rels/workbook.xml.rels", $"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">{string.Concat(sheets.Select((_, i) => $"""<Relationship Id="rId{i + 1}" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet{i + 1}.xml"/>"""))}<Relationship Id="rId{sheets.Count + 1}" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>""");
            // Style 1 shades missing cells with a light grey solid fill; styles 2 and 3 show date
            // and timestamp serial numbers as dates.
            WritePart(archive, "xl/styles.xml", $"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><styleSheet xmlns="{SpreadsheetNamespace}"><numFmts count="2"><numFmt numFmtId="164" formatCode="yyyy-mm-dd"/><numFmt numFmtId="165" formatCode="yyyy-mm-dd hh:mm:ss"/></numFmts><fonts count="1"><font><sz val="11"/><name val="Calibri"/></font></fonts><fills count="3"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill><fill><patternFill patternType="solid"><fgColor rgb="FFD9D9D9"/></patternFill></fill></fills><borders count="1"><border/></borders><cellStyleXfs count="1"><xf/></cellStyleXfs><cellXfs count="4"><xf/><xf fillId="2" applyFill="1"/><xf numFmtId="164" applyNumberFormat="1"/><xf numFmtId="165" applyNumberFormat="1"/></cellXfs></styleSheet>""");
        }
        await bounded.FlushAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        formatter.Report(rows, rows, true);
        return new(rows, formatter.Diagnostics);
    }

    private const string SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Numbers that Excel holds exactly become numeric cells. Other numbers are refused or rounded
    /// to 15 significant digits as the precision policy says; a non-finite number stays text.
    /// Booleans become Boolean cells, dates and timestamps date-styled serial numbers, nulls empty
    /// (or shaded) cells, and the rest inline text.
    /// </summary>
    private static void Cell(XmlWriter sheet, ScalarTextFormatting formatter, IArrowArray array, int row, int source, ExcelWriterOptions options)
    {
        if (array.IsNull(row))
        {
            if (!options.ShadeMissingCells) { sheet.WriteStartElement("c", SpreadsheetNamespace); sheet.WriteEndElement(); return; }
            sheet.WriteStartElement("c", SpreadsheetNamespace);
            sheet.WriteAttributeString("s", "1");
            sheet.WriteEndElement();
            return;
        }
        if (array is BooleanArray flags)
        {
            sheet.WriteStartElement("c", SpreadsheetNamespace);
            sheet.WriteAttributeString("t", "b");
            sheet.WriteElementString("v", SpreadsheetNamespace, flags.GetValue(row) == true ? "1" : "0");
            sheet.WriteEndElement();
            return;
        }
        if (Serial(array, row) is { } serial)
        {
            sheet.WriteStartElement("c", SpreadsheetNamespace);
            sheet.WriteAttributeString("s", array is TimestampArray ? "3" : "2");
            sheet.WriteElementString("v", SpreadsheetNamespace, serial.ToString("R", CultureInfo.InvariantCulture));
            sheet.WriteEndElement();
            return;
        }
        ReadOnlyMemory<char> text = formatter.Format(array, row, source);
        IArrowType type = array.Data.DataType;
        string? number = ScalarTextFormatting.ExcelNumber(type, text.Span) ? text.ToString() : null;
        if (number is null && ScalarTextFormatting.ExcelNumber(type, "0") &&
            double.TryParse(text.Span, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value))
        {
            if (options.Precision == ExcelPrecisionPolicy.Reject)
                throw new InvalidDataException($"A value in column {source} needs more precision than Excel's 15 significant digits.");
            number = value.ToString("G15", CultureInfo.InvariantCulture);
            formatter.Diagnostic("ExcelPrecisionRounded", "Numbers were rounded to Excel's 15 significant digits.", source);
        }
        if (number is not null)
        {
            sheet.WriteStartElement("c", SpreadsheetNamespace);
            sheet.WriteElementString("v", SpreadsheetNamespace, number);
            sheet.WriteEndElement();
            return;
        }
        if (text.Length > MaximumCellCharacters)
            throw new InvalidDataException($"A value in column {source} exceeds Excel's 32,767 characters per cell.");
        TextCell(sheet, text.ToString());
    }

    /// <summary>
    /// Excel's serial date: days since 1899-12-30, the time of day (in UTC for a timestamp) as the
    /// fraction. Dates before 1 March 1900, where Excel counts a 29 February 1900 that never was,
    /// stay text.
    /// </summary>
    private static double? Serial(IArrowArray array, int row)
    {
        DateTime? value = array switch
        {
            Date32Array dates => dates.GetDateTime(row),
            Date64Array dates => dates.GetDateTime(row),
            TimestampArray stamps => stamps.GetTimestamp(row)?.UtcDateTime,
            _ => null
        };
        return value >= new DateTime(1900, 3, 1) ? (value.Value - new DateTime(1899, 12, 30)).TotalDays : null;
    }

    private static void TextCell(XmlWriter sheet, string text)
    {
        sheet.WriteStartElement("c", SpreadsheetNamespace);
        sheet.WriteAttributeString("t", "inlineStr");
        sheet.WriteStartElement("is", SpreadsheetNamespace);
        sheet.WriteStartElement("t", SpreadsheetNamespace);
        sheet.WriteAttributeString("xml", "space", null, "preserve");
        sheet.WriteString(text);
        sheet.WriteEndElement();
        sheet.WriteEndElement();
        sheet.WriteEndElement();
    }

    private static void WritePart(ZipArchive archive, string name, string xml)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(Encoding.UTF8.GetBytes(xml));
    }

    /// <summary>Excel sheet names have 1 to 31 characters and none of : \ / ? * [ ].</summary>
    private static string SheetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 31 || name.IndexOfAny([':', '\\', '/', '?', '*', '[', ']']) >= 0 || name[0] == '\'' || name[^1] == '\'')
            throw new ArgumentException($"'{name}' is not a valid Excel worksheet name.", nameof(name));
        return name;
    }
}
