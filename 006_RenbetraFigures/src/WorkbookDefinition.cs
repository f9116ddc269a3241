namespace Renbetra.Figures;

/// <summary>
/// Persisted body of a workbook: the ordered narrative blocks and the canvas tiles.
/// </summary>
public sealed class WorkbookDefinition
{
    /// <summary>Format version of the workbook.</summary>
    public int Version { get; set; } = 1;

    public List<WorkbookBlock> Blocks { get; set; } = new();

    public List<WorkbookTile> Tiles { get; set; } = new();

    /// <summary>
    /// Left at the enum's default value unless set.
    /// </summary>
    public WorkbookLayout Layout { get; set; }

    /// <summary>
    /// Produces a new workbook with one level-1 heading carrying the title, one empty Markdown
    /// block and one empty note tile at the grid origin.
    /// </summary>
    public static WorkbookDefinition CreateSeed(string title) => new()
    {
        Blocks = new List<WorkbookBlock>
        {
            new()
            {
                // Version 7 GUIDs are time-ordered, so IDs created later sort after earlier ones.
                Id = Guid.CreateVersion7(),
                Type = WorkbookBlockType.Heading,
                Level = 1,
                Text = title,
            },
            new()
            {
                Id = Guid.CreateVersion7(),
                Type = WorkbookBlockType.Markdown,
                Text = "",
            },
        },
        Tiles = new List<WorkbookTile>
        {
            new()
            {
                // The seed tile is 5 wide and 4 high, larger than the 4 by 3 default of a new
                // tile.
                Id = Guid.CreateVersion7(),
                Type = WorkbookTileType.Note,
                X = 0,
                Y = 0,
                W = 5,
                H = 4,
                Title = "Note",
                Body = "",
            },
        },
    };
}

/// <summary>
/// A narrative block of a workbook, its kind and fields meaningful per <see cref="Type"/>.
/// </summary>
public sealed class WorkbookBlock
{
    public Guid Id { get; set; }

    /// <summary>
    /// A block created without a type is Markdown.
    /// </summary>
    public WorkbookBlockType Type { get; set; } = WorkbookBlockType.Markdown;

    /// <summary>Heading depth.</summary>
    public int Level { get; set; } = 2;

    /// <summary>Markdown or heading text.</summary>
    public string? Text { get; set; }

    public string? Eyebrow { get; set; }

    public string? Meta { get; set; }

    public Guid? FigureId { get; set; }

    public WorkbookFigureWidth Width { get; set; }

    public string? Caption { get; set; }
}

/// <summary>
/// A canvas tile on the workbook grid, placed by column and row with a per-kind body and an
/// optional linked figure.
/// </summary>
public sealed class WorkbookTile
{
    public Guid Id { get; set; }

    public WorkbookTileType Type { get; set; } = WorkbookTileType.Note;

    /// <summary>
    /// Grid column and row of the tile's top-left cell; the seed tile sits at 0, 0.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }

    /// <summary>
    /// Width and height are in grid cells, not pixels.
    /// </summary>
    public int W { get; set; } = 4;
    public int H { get; set; } = 3;

    public string? Title { get; set; }

    /// <summary>A note's body text.</summary>
    public string? Body { get; set; }

    public Guid? FigureId { get; set; }

    public string? Caption { get; set; }
}
