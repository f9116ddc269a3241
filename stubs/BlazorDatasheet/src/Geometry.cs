// Stand-in for BlazorDatasheet (spreadsheet component): cell regions, as the callers build them.
namespace BlazorDatasheet.DataStructures.Geometry;

/// <summary>A rectangle of cells; every bound inclusive.</summary>
public interface IRegion
{
    int Top { get; }
    int Bottom { get; }
    int Left { get; }
    int Right { get; }
    int Height { get; }
    int Width { get; }
}

public class Region(int top, int bottom, int left, int right) : IRegion
{
    public int Top { get; } = top;
    public int Bottom { get; } = bottom;
    public int Left { get; } = left;
    public int Right { get; } = right;
    public int Height => Bottom - Top + 1;
    public int Width => Right - Left + 1;
}

/// <summary>Every cell of a sheet, however large.</summary>
public class AllRegion : IRegion
{
    public int Top => 0;
    public int Bottom => int.MaxValue;
    public int Left => 0;
    public int Right => int.MaxValue;
    public int Height => int.MaxValue;
    public int Width => int.MaxValue;
}

public readonly record struct CellPosition(int row, int col);

internal static class RegionExtensions
{
    internal static bool Contains(this IRegion region, int row, int col)
        => row >= region.Top && row <= region.Bottom && col >= region.Left && col <= region.Right;
}
