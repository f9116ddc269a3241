namespace Renbetra.Figures;

/// <summary>
/// The workbook dashboard grid (charter §5): 12 columns, unit-square tiles with
/// column position and size as signed integers (§7) and no row count — the canvas
/// grows as tiles are added. Pure, deterministic functions on immutable inputs; the
/// front end owns the pointer input and the animation that rides on top.
/// </summary>
public static class WorkbookGridLayout {
    public const int Columns = 12;
    public const int MinTileWidth = 2;
    public const int MinTileHeight = 2;

    /// <summary>
    /// Applies one completed gesture (drag → move, resize → resize): a swap when a
    /// still-settled neighbour covers at least half the moved tile, otherwise
    /// collider preemption; then pinned-first resolution of everyone else. Mutates
    /// the tiles of <paramref name="tiles"/> in place.
    /// </summary>
    /// <param name="tileId">The moved or resized tile.</param>
    /// <param name="x">The target column (clamped onto the grid).</param>
    /// <param name="y">The target row (clamped to the top).</param>
    /// <param name="w">The target width (clamped to the grid).</param>
    /// <param name="h">The target height.</param>
    /// <param name="isResize">When set, no swap or preemption is sought.</param>
    public static void ApplyGesture(List<WorkbookTile> tiles, Guid tileId, int x, int y, int w, int h, bool isResize) {
        // An unknown id leaves the list untouched.
        var moved = tiles.FirstOrDefault(t => t.Id == tileId);
        if (moved is null) return;
        int originX = moved.X, originY = moved.Y;

        // Width is clamped before X because X's upper bound, Columns - W, depends on it; a width
        // of 20 becomes 12 and forces X to 0.
        moved.W = Math.Clamp(w, MinTileWidth, Columns);
        moved.H = Math.Max(h, MinTileHeight);
        moved.X = Math.Clamp(x, 0, Columns - moved.W);
        moved.Y = Math.Max(y, 0);

        // A resize never swaps or preempts; a move swaps first and only preempts when no swap
        // applies.
        if (!isResize && !TrySwap(tiles, moved, originX, originY))
            MoveCollidersAbove(tiles, moved);

        // The first pass keeps the gesture's tile fixed; the second then lets it fall by gravity
        // like any other tile.
        ResolvePinned(tiles, moved);
        ResolvePinned(tiles, null);
    }

    /// <summary>
    /// The pass run after the data snapshot reopens (§5): gravity and collisions but
    /// no swaps — nothing is "moved", so nothing displaced chases a destination.
    /// </summary>
    public static void Compact(List<WorkbookTile> tiles) => ResolvePinned(tiles, null);

    /// <summary>
    /// Where a newly added tile of the given size goes (§5): the first position, in
    /// reading order (top row first, left to right), whose rectangle is free of
    /// every existing tile. Existing tiles are not moved to make the space.
    /// </summary>
    public static (int X, int Y) PlaceNew(List<WorkbookTile> tiles, int w, int h) {
        w = Math.Clamp(w, MinTileWidth, Columns);
        h = Math.Max(h, MinTileHeight);
        // Row "bottom" is always empty, so the scan finds a spot there at the latest; the final
        // return only covers the loop never matching.
        int bottom = tiles.Count == 0 ? 0 : tiles.Max(t => t.Y + t.H);
        for (int y = 0; y <= bottom; y++)
        for (int x = 0; x <= Columns - w; x++)
            if (!tiles.Any(t => Overlaps(x, y, w, h, t))) return (x, y);
        return (0, bottom);
    }

    /// <summary>True when every tile is within the grid and no two tiles overlap.</summary>
    public static bool IsValid(IReadOnlyList<WorkbookTile> tiles) {
        for (int i = 0; i < tiles.Count; i++) {
            var t = tiles[i];
            // Same bounds ApplyGesture clamps to, so a gesture's output passes this check for the
            // moved tile.
            if (t.X < 0 || t.Y < 0 || t.W < MinTileWidth || t.H < MinTileHeight || t.X + t.W > Columns) return false;
            for (int j = i + 1; j < tiles.Count; j++)
                if (Overlaps(t.X, t.Y, t.W, t.H, tiles[j])) return false;
        }
        return true;
    }

    private static bool TrySwap(List<WorkbookTile> tiles, WorkbookTile moved, int originX, int originY) {
        var overlapped = tiles.Where(t => t != moved && Overlaps(moved.X, moved.Y, moved.W, moved.H, t)).ToList();
        // Only a single overlapped neighbour of identical size is swapped; two or more neighbours
        // fall through to preemption.
        if (overlapped.Count != 1) return false;
        var neighbour = overlapped[0];
        if (neighbour.W != moved.W || neighbour.H != moved.H) return false;
        int ix = Math.Min(moved.X + moved.W, neighbour.X + neighbour.W) - Math.Max(moved.X, neighbour.X);
        int iy = Math.Min(moved.Y + moved.H, neighbour.Y + neighbour.H) - Math.Max(moved.Y, neighbour.Y);
        // Swap needs at least half the area shared: a 4x2 tile (area 8) overlapping 2x2 = 4
        // qualifies, since 2*4 >= 8.
        if (2 * ix * iy < moved.W * moved.H) return false;
        moved.X = neighbour.X;
        moved.Y = neighbour.Y;
        // The neighbour takes the moved tile's pre-gesture position, not its clamped target.
        neighbour.X = originX;
        neighbour.Y = originY;
        return true;
    }

    /// <summary>
    /// Preemption: each overlapped neighbour, in reading order, yields to the row
    /// directly above the moved tile (clamped to the top) when that rectangle is free
    /// of every other tile; otherwise it stays for the resolution pass.
    /// </summary>
    private static void MoveCollidersAbove(List<WorkbookTile> tiles, WorkbookTile moved) {
        var colliders = tiles
            .Where(t => t != moved && Overlaps(moved.X, moved.Y, moved.W, moved.H, t))
            .OrderBy(t => t.Y).ThenBy(t => t.X).ThenBy(t => t.Id.ToString(), StringComparer.Ordinal)
            .ToList();
        foreach (var collider in colliders) {
            // The collider lands flush above the moved tile, or at row 0 when too tall to fit;
            // e.g. moved.Y 3, collider.H 4 gives 0.
            int candidateY = Math.Max(moved.Y - collider.H, 0);
            // The check covers every other tile, including colliders already lifted earlier in
            // this loop.
            if (!tiles.Any(t => t != collider && Overlaps(collider.X, candidateY, collider.W, collider.H, t)))
                collider.Y = candidateY;
        }
    }

    /// <summary>
    /// The pass after the data reopens and after a gesture (§5): the moved tile (or,
    /// after compaction, nothing) is immovable; tiles below it re-settle by gravity;
    /// tiles it displaces or collides with get minimal displacement, reading order
    /// then id breaking ties. A pass always terminates — each displacement strictly
    /// increases the sum of settled tiles' y, which is bounded.
    /// </summary>
    private static void ResolvePinned(List<WorkbookTile> tiles, WorkbookTile? pinned) {
        // Reading order with ordinal id as the final key makes the result independent of the
        // list's order.
        var queue = tiles.Where(t => t != pinned)
            .OrderBy(t => t.Y).ThenBy(t => t.X).ThenBy(t => t.Id.ToString(), StringComparer.Ordinal)
            .ToList();
        var settled = new List<WorkbookTile>();
        if (pinned is not null) settled.Add(pinned);

        foreach (var tile in queue) {
            // Gravity first: the tile rises until it touches a settled tile or row 0.
            while (tile.Y > 0 && !settled.Any(p => Overlaps(tile.X, tile.Y - 1, tile.W, tile.H, p)))
                tile.Y--;
            // Then it drops below each settled tile it still overlaps, repeating because the new
            // row may hit another one.
            while (settled.FirstOrDefault(p => Overlaps(tile.X, tile.Y, tile.W, tile.H, p)) is { } blocker)
                tile.Y = blocker.Y + blocker.H;
            settled.Add(tile);
        }
    }

    private static bool Overlaps(int x, int y, int w, int h, WorkbookTile other)
        => x < other.X + other.W && other.X < x + w && y < other.Y + other.H && other.Y < y + h;
}
