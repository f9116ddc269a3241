/*
 * Presents a dataset's column metadata as a read-only grid for the Blazor datasheet. Each grid row
 * is one dataset column that is not flagged as a missing-values column. Each grid column is one
 * attribute of it: name, first label, data type, a value-label preview, and the value labels of
 * its linked missing-values column. Get maps a row index onto the filtered column list and formats
 * the cell, GetData calls Get for each cell in a region, and GetDisplayTextForValueLabels turns a
 * label set from the supplied dictionary into a short preview. Every editing member either throws
 * NotSupportedException or does nothing.
 */
using BlazorDatasheet.DataStructures.Geometry;
using BlazorDatasheet.DataStructures.Store;
using BlazorDatasheet.Formula.Core;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Blazor.Datasheet;

/// <summary>
/// A simple data source for the DataFrame information
/// </summary> 
public class DataDictionaryInformationStore(DataFrameContext datasetInfo, bool showMissingValuesAsBlanks, Dictionary<Guid, EntityResponse> valueLabelsById) : IMatrixDataStore<CellValue>
{
    /// <summary>
    /// Defaults to four, so Contains accepts only grid columns 0 to 3; column index 4 in Get counts
    /// as inside the store only if a caller raises this value.
    /// </summary>
    public int ColumnCount { get; set; } = 4;

    public void SetWithoutRestoreData(int row, int col, CellValue value)
    {
        throw new NotSupportedException();
    }

    public void ClearWithoutRestoreData(int row, int col)
    {
        throw new NotSupportedException();
    }

    public DataFrameContext DatasetInfo { get; } = datasetInfo;
    public bool ShowMissingValuesAsBlanks { get; } = showMissingValuesAsBlanks;

    /// <summary>
    /// Recomputed on each read with the same filter Get applies, so the row count and the
    /// row-to-column mapping in Get stay aligned with the metadata context.
    /// </summary>
    public long RowCount => DatasetInfo.Columns.Where(x => !x.GetIsFlaggedMissingValues(DatasetInfo.MetadataContext)).Count();
    public Dictionary<Guid, EntityResponse> ValueLabelsById { get; set; } = valueLabelsById;

    public MatrixRestoreData<CellValue> Clear(int row, int col)
    {
        throw new NotSupportedException();
    }

    public MatrixRestoreData<CellValue> Clear(IEnumerable<CellPosition> positions)
    {
        throw new NotSupportedException();
    }

    public MatrixRestoreData<CellValue> Clear(IRegion region)
    {
        throw new NotSupportedException();
    }

    public MatrixRestoreData<CellValue> Clear(IEnumerable<IRegion> regions)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Only upper bounds are checked here; Get handles negative indexes separately by returning an
    /// empty cell.
    /// </summary>
    public bool Contains(int row, int col)
    {
        return row < RowCount && col < ColumnCount;
    }

    public MatrixRestoreData<CellValue> Copy(IRegion fromRegion, IRegion toRegion)
    {
        throw new NotSupportedException();
    }

    public CellValue Get(int row, int col)
    {

        if (row < 0 || col < 0) return CellValue.Empty;

        // The filtered list is rebuilt on every call, so reading a region through GetData repeats
        // this filter once per cell. Row indexes are positions in this list: with columns Age,
        // Age_missing (flagged) and Income, row 1 is Income.
        var columns = DatasetInfo.Columns.Where(x => !x.GetIsFlaggedMissingValues(DatasetInfo.MetadataContext)).ToList();

        var column = columns[row];

        // Column 4 takes the first dataset column whose name appears in this column's
        // missing-values column names and shows that column's value labels; a null name list or no
        // match gives a null identifier, which becomes an empty string.
        return col switch
        {
            0 => new CellValue(column.GetName(DatasetInfo.MetadataContext)),
            1 => new CellValue(column.GetFirstLabel(DatasetInfo.MetadataContext, "")),
            2 => new CellValue(column.GetDataType(DatasetInfo.MetadataContext)),
            3 => new CellValue(GetDisplayTextForValueLabels(column.GetValueLabelsIdentifier(DatasetInfo.MetadataContext))),
            4 => new CellValue(GetDisplayTextForValueLabels(DatasetInfo.Columns
                .FirstOrDefault(x => column.GetMissingValuesColumnNames(DatasetInfo.MetadataContext)?
                .Contains(x.GetName(DatasetInfo.MetadataContext)) ?? false)?
                .GetValueLabelsIdentifier(DatasetInfo.MetadataContext))),
            _ => CellValue.Empty
        };
    }

    /// <summary>
    /// Shows at most three code/label pairs from the set found in ValueLabelsById: a lookup of 1 =
    /// Yes, 2 = No, 3 = Maybe, 4 = Refused becomes "1 = Yes, 2 = No, 3 = Maybe, ...", while a
    /// two-entry lookup gives "1 = Yes, 2 = No".
    /// </summary>
    private string GetDisplayTextForValueLabels(Guid? valueLabelsIdentifier)
    {
        if (valueLabelsIdentifier is null)
        {
            return string.Empty;
        }

        EntityResponse? valueLabelEntity = null;
        // The null-conditional makes found a nullable bool, so a null dictionary and a missing key
        // both lead to the empty result below.
        var found = ValueLabelsById?.TryGetValue(valueLabelsIdentifier.Value, out valueLabelEntity);
        if (found != true)
        {
            return string.Empty;
        }

        if (valueLabelEntity == null)
        {
            return "";
        }
        var lookup = valueLabelEntity.GetValueLabelLookup(DatasetInfo.MetadataContext, null);

        const int maxDisplayItems = 3;
        var labelsToDisplay = lookup.Take(maxDisplayItems).ToList();
        var result = new System.Text.StringBuilder();

        for (int i = 0; i < labelsToDisplay.Count; i++)
        {
            var kvp = labelsToDisplay[i];
            result.Append(kvp.Key);
            result.Append(" = ");
            result.Append(kvp.Value);
            
            if (i < labelsToDisplay.Count - 1)
            {
                result.Append(", ");
            }
        }

        // The full lookup count is compared, not the taken list, so the ellipsis appears only when
        // pairs were cut off.
        if (lookup.Count > maxDisplayItems)
        {
            result.Append(", ...");
        }

        return result.ToString();
    }

    public CellValue[][] GetData(IRegion region)
    {
        // Each local index is offset by the region's top-left corner: a 2-row, 3-column region at
        // row 2, column 1 reads Get(2,1) through Get(3,3).
        var result = new CellValue[region.Height][];
        for (int row = 0; row < region.Height; row++)
        {
            result[row] = new CellValue[region.Width];
            for (int col = 0; col < region.Width; col++)
            {
                result[row][col] = Get(region.Top + row, region.Left + col);
            }
        }
        return result;
    }

    /// <summary>
    /// Navigation helpers return 0 for any input rather than scanning the grid.
    /// </summary>
    public int GetNextNonBlankRow(int row, int col)
    {
        return 0;
    }

    public IEnumerable<(int, int, CellValue)> GetNonEmptyData(IRegion region)
    {
        throw new NotSupportedException();
    }

    public IEnumerable<CellPosition> GetNonEmptyPositions(int r0, int r1, int c0, int c1)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The public structural methods do nothing, while the explicit interface versions below throw;
    /// which one runs depends on the static type of the caller's reference.
    /// </summary>
    public void InsertColAt(int col, int nCols)
    {

    }

    public void InsertRowAt(int row, int nRows)
    {

    }

    public MatrixRestoreData<CellValue> RemoveColAt(int col, int nCols)
    {
        throw new NotSupportedException();
    }

    public MatrixRestoreData<CellValue> RemoveRowAt(int row, int nRows)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// No member here ever returns restore data, so there is nothing to restore.
    /// </summary>
    public void Restore(MatrixRestoreData<CellValue> restoreData)
    {

    }

    public MatrixRestoreData<CellValue> Set(int row, int col, CellValue value)
    {
        throw new NotSupportedException();
    }

    public int GetNextNonBlankColumn(int row, int col)
    {
        return 0;
    }

    public RowDataCollection<CellValue> GetNonEmptyRowData(IRegion region)
    {
        throw new NotSupportedException();
    }

    public RowDataCollection<CellValue> GetRowData(IRegion region)
    {
        throw new NotSupportedException();
    }

    public IMatrixDataStore<CellValue> GetSubStore(IRegion region, bool newStoreResetsOffsets = true)
    {
        throw new NotSupportedException();
    }

    MatrixRestoreData<CellValue> IStore<CellValue, MatrixRestoreData<CellValue>>.InsertRowAt(int row, int count)
    {
        throw new NotSupportedException();
    }

    MatrixRestoreData<CellValue> IStore<CellValue, MatrixRestoreData<CellValue>>.InsertColAt(int col, int count)
    {
        throw new NotSupportedException();
    }

    public int GetNextNonEmptyIndex(int index)
    {
        throw new NotSupportedException();
    }

    public int GetNextNonEmptyIndexInRow(int row, int col, int colDir = 1)
    {
        throw new NotSupportedException();
    }
}
