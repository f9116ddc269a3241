// Stand-in for BlazorDatasheet (spreadsheet component): the cell-store contracts a caller's store
// implements, with only the members that store is read or changed through.
using BlazorDatasheet.DataStructures.Geometry;

namespace BlazorDatasheet.DataStructures.Store;

public interface IStore<T, TRestoreData>
{
    TRestoreData InsertRowAt(int row, int count);
    TRestoreData InsertColAt(int col, int count);
}

public interface IMatrixDataStore<T> : IStore<T, MatrixRestoreData<T>>
{
    bool Contains(int row, int col);
    T Get(int row, int col);
    T[][] GetData(IRegion region);
}

/// <summary>What an edit of a matrix store replaced, to undo it.</summary>
public class MatrixRestoreData<T>
{
}

/// <summary>The non-empty values of a store, row by row.</summary>
public class RowDataCollection<T>
{
}
