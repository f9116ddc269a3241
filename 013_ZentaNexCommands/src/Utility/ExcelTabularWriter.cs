/*
 * Writes named tables into an Excel workbook, one worksheet per table, using the OpenXML SDK. Each
 * table keeps its own column and row cursor: WriteField puts a value into the next cell of the
 * current row, and NextRecordAsync moves to the start of the next row. Text goes into a shared
 * string table, and a dictionary gives each distinct string one index. A table must be added
 * before fields are written to it, or the dictionary lookups throw. FinishAsync saves the package,
 * and Dispose closes it.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ZentaNex.Commands.Utility;

/// <summary>
/// This defines a way to write out tabular data to an Excel file.
/// </summary>
public class ExcelTabularWriter : ITabularWriter, IDisposable
{
    private string targetFileName;
    private SpreadsheetDocument spreadsheet;
    private SharedStringTablePart shareStringPart;
    private Dictionary<string, WorksheetPart> worksheetPartByTable = new Dictionary<string, WorksheetPart>();
    /// <summary>
    /// Maps each text to its shared string index. Indices follow append order, because this writer
    /// creates the table empty.
    /// </summary>
    private Dictionary<string, int> stringCache = new Dictionary<string, int>();
    /// <summary>
    /// Keeps the Row element for each table and row number, so later fields of the same record
    /// reuse it without searching SheetData.
    /// </summary>
    private Dictionary<(string TableName, uint RowIndex), Row> rowCache = new Dictionary<(string TableName, uint RowIndex), Row>();
    private Dictionary<string, int> currentColumnByTable = new Dictionary<string, int>();
    /// <summary>
    /// Row cursors start at 1 because spreadsheet row indexes are 1-based.
    /// </summary>
    private Dictionary<string, uint> currentRowByTable = new Dictionary<string, uint>();

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="targetFileName">The file to write to.</param>
    public ExcelTabularWriter(string targetFileName)
    {
        this.targetFileName = targetFileName;
        spreadsheet = SpreadsheetDocument.Create(targetFileName, SpreadsheetDocumentType.Workbook);

        var workbookPart = spreadsheet.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        workbookPart.Workbook.Sheets = new Sheets();

        if (spreadsheet.WorkbookPart == null)
        {
            throw new Exception($"WorkbookPart is null");
        }

        // A freshly created document has no shared string part, so in practice the else branch
        // adds one.
        if (spreadsheet.WorkbookPart?.GetPartsOfType<SharedStringTablePart>().Count() > 0)
        {
            shareStringPart = spreadsheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().First();
        }
        else
        {
            shareStringPart = spreadsheet.WorkbookPart.AddNewPart<SharedStringTablePart>();
        }
    }

    /// <inheritdoc />
    public void AddTable(string name)
    {
        var worksheetPart = InsertWorksheet(spreadsheet.WorkbookPart!, name);
        // Dictionary.Add throws on a duplicate table name, so each name can be added once only.
        worksheetPartByTable.Add(name, worksheetPart);
        currentColumnByTable.Add(name, 0);
        currentRowByTable.Add(name, 1);
    }

    /// <inheritdoc />
    public void WriteField(string tableName, string value)
    {
        int currentIndex = currentColumnByTable[tableName];
        uint currentRow = currentRowByTable[tableName];
        string cellName = GetExcelColumnNameByCount(currentIndex + 1);

        // Blank or whitespace text returns -1. The cell is then created but left empty, while the
        // column still advances, so later fields keep their positions.
        var stringIndex = InsertSharedStringItem(value, shareStringPart);

        var worksheetPart = worksheetPartByTable[tableName];
        var theCell = InsertCellInWorksheet(tableName, cellName, currentRow, worksheetPart);
        if (theCell != null && stringIndex >= 0)
        {
            theCell.CellValue = new CellValue(stringIndex);
            theCell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
        }

        currentColumnByTable[tableName]++;
    }


    /// <inheritdoc />
    public async Task NextRecordAsync(string tableName)
    {
        // Moves to the next row and resets to column A. No I/O happens, so the task is already
        // complete.
        currentRowByTable[tableName]++;
        currentColumnByTable[tableName] = 0;
        await Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task FinishAsync()
    {
        spreadsheet.Save();
        await Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        spreadsheet.Dispose();
    }

    /// <summary>
    /// Converts a 1-based column number to letters in base 26 with no zero digit. For example, 28
    /// gives (27 % 26) = 1, which is 'B', then count becomes 27 / 26 = 1, which gives 'A', so the
    /// result is "AB". 26 gives "Z".
    /// </summary>
    private static string GetExcelColumnNameByCount(int count)
    {
        if (count <= 0)
        {
            throw new InvalidOperationException();
        }

        string columnName = string.Empty;
        while (count > 0)
        {
            int modulo = (count - 1) / 26;
            columnName = $"{Convert.ToChar((count - 1) % 26 + 65)}{columnName}";
            count = modulo;
        }

        return columnName;
    }

    private int InsertSharedStringItem(string text, SharedStringTablePart shareStringPart)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return -1;
        }

        if (shareStringPart.SharedStringTable == null)
        {
            shareStringPart.SharedStringTable = new SharedStringTable();
        }

        int index;
        if (stringCache.TryGetValue(text, out index))
        {
            return index;
        }

        shareStringPart.SharedStringTable.AppendChild(new SharedStringItem(new DocumentFormat.OpenXml.Spreadsheet.Text(text)));
        // The new index equals the number of strings cached before this one was added.
        var newIndex = stringCache.Count;
        stringCache[text] = newIndex;
        return newIndex;
    }

    private static WorksheetPart InsertWorksheet(WorkbookPart workbookPart, string name)
    {
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        worksheetPart.Worksheet = new Worksheet(new SheetData());

        // Without a Sheets element, the part is returned without a Sheet entry. The constructor
        // always creates Sheets, though.
        Sheets? sheets = workbookPart?.Workbook?.GetFirstChild<Sheets>();
        if (sheets == null)
        {
            return worksheetPart;
        }
        string relationshipId = workbookPart!.GetIdOfPart(worksheetPart);

        // The sheet id is one more than the highest existing id, so the first sheet gets 1.
        uint sheetId = 1;
        if (sheets != null && sheets.Elements<Sheet>().Count() > 0)
        {
            sheetId = sheets.Elements<Sheet>().Max(s => s.SheetId?.Value ?? 0) + 1;
        }

        Sheet sheet = new Sheet() { Id = relationshipId, SheetId = sheetId, Name = name };
        sheets?.Append(sheet);

        return worksheetPart;
    }

    private Cell? InsertCellInWorksheet(string tableName, string columnName, uint rowIndex, WorksheetPart worksheetPart)
    {
        SheetData? sheetData = worksheetPart.Worksheet?.GetFirstChild<SheetData>();
        if (sheetData == null)
        {
            return null;
        }

        // Builds an A1-style reference, such as "B3".
        string cellReference = columnName + rowIndex.ToString();

        if (!rowCache.TryGetValue((tableName, rowIndex), out Row? row))
        {
            row = new Row() { RowIndex = rowIndex };
            sheetData.Append(row);
            rowCache[(tableName, rowIndex)] = row;
        }

        var existingCell = row.Elements<Cell>().Where(c => c.CellReference?.Value == cellReference).FirstOrDefault();
        if (existingCell != null)
        {
            return existingCell;
        }

        // Finds the first cell that sorts after the new reference. Length is compared first, so
        // "AA1" sorts after "Z1". If no cell is found, refCell stays null and InsertBefore
        // appends. Since columns only grow within a record, new cells usually go at the end.
        Cell? refCell = null;
        foreach (Cell cell in row.Elements<Cell>())
        {
            string? existingReference = cell.CellReference?.Value;
            if (existingReference != null &&
                (existingReference.Length > cellReference.Length ||
                 (existingReference.Length == cellReference.Length && string.Compare(existingReference, cellReference, true) > 0)))
            {
                refCell = cell;
                break;
            }
        }

        Cell newCell = new Cell
        {
            CellReference = cellReference
        };
        row.InsertBefore(newCell, refCell);

        return newCell;
    }
}
