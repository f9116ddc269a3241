/*
 * Provides a Blazor component that edits a workbook entity in one of two layouts: a reading-order
 * list of blocks or a twelve-column tile grid. When a figure is opened, the component swaps to
 * that child figure's builder. The definition is loaded into _wb once per entity id, and every
 * committed edit mutates _wb and saves it back through the edit history. Blocks and tiles point at
 * child figures by id, and each referenced id gets a FigureSlot holding its parsed definition,
 * boundary geometry and computed result. RefreshSlotsAsync and RecomputeSlotAsync fill the slots
 * and share one compute cache, FigureSvg turns a slot into cached SVG during rendering, and a JS
 * module reports dashboard drags, resizes and column width back through the JSInvokable methods.
 */
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Figures;
using Renbetra.Figures.Rendering;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;
using System.Text.Json;
using System.Threading;

namespace ZentaNex.Blazor.Components.Workbook;

/// <summary>
/// Edits a workbook: a datadoc:Workbook entity whose datadoc:definition property holds the
/// document. Serves both the document layout (reading flow: heading, text, figure, image and
/// divider blocks) and the dashboard layout (a tile grid with drag/resize).
///
/// Child figures are datadoc:Figure entities, persisted on the owning catalog record and
/// handed to this component through the ChildFigures parameter so the figure builder can
/// edit their definitions with the normal property helpers. Blocks and tiles refer to
/// children by id; a child with no reference left is removed when its block or tile is deleted.
///
/// Two phases: the workbook surface (blocks or tiles with their server-rendered charts) and
/// the child figure's full builder. Going back from the builder returns to the surface
/// without reloading it.
///
/// Rendering. Every chart is server-rendered inline as SVG.
/// </summary>
public class WorkbookEditor : ComponentBase, IAsyncDisposable, IActiveEditor
{
    // datadoc: property URIs read and written on workbook and figure entities.
    private const string DefinitionUri = "https://datadocumentation.org/ns/datadoc#definition";
    /// <summary>
    /// Label, description, footnote, source, byline and alt-text URIs are read from each figure
    /// entity by FigureSvg as annotations; LabelUri also names the workbook's own title.
    /// </summary>
    private const string LabelUri = "https://datadocumentation.org/ns/datadoc#label";
    private const string DescriptionUri = "https://datadocumentation.org/ns/datadoc#description";
    private const string FootnoteUri = "https://datadocumentation.org/ns/datadoc#footnote";
    private const string SourceUri = "https://datadocumentation.org/ns/datadoc#source";
    private const string BylineUri = "https://datadocumentation.org/ns/datadoc#byline";
    private const string AltTextUri = "https://datadocumentation.org/ns/datadoc#altText";

    /// <summary>
    /// Built once and shared by every instance. DisableHtml keeps raw HTML typed into a text block
    /// from passing through as markup, and UseAdvancedExtensions turns on Markdig's bundle of
    /// extensions such as tables.
    /// </summary>
    private static readonly MarkdownPipeline MarkdownPipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    /// <summary>
    /// Grid geometry shared with the dashboard script: 12 columns, 64px rows,
    /// 14px gap, and the tile head above the figure. Kept identical so the
    /// pixel size a tile's figure is rendered at matches its laid-out bounds.
    /// </summary>
    private const int GridColumns = 12;
    /// <summary>
    /// A tile H rows tall spans H*64 + (H-1)*14 pixels: for H = 4 that is 256 + 42 = 298, and
    /// TilePixelHeight takes off the 34-pixel head to give a 264-pixel figure, with a floor of 90.
    /// </summary>
    private const int GridRowHeight = 64;
    /// <summary>
    /// Tile width is W columns plus W-1 gaps: W = 6 with the default 90-pixel column gives 540 + 70
    /// = 610 pixels, rounded and floored at 120 by TilePixelWidth.
    /// </summary>
    private const int GridGap = 14;
    private const int TileHeaderHeight = 34;

    // --- Public surface -------------------------------------------------------------------

    [Parameter, EditorRequired]
    public EntityResponse Entity { get; set; } = null!;

    /// <summary>
    /// Passed to every FigureData and value-label call and on to FigureBuilder.
    /// </summary>
    [Parameter, EditorRequired]
    public Guid OrgId { get; set; }

    /// <summary>
    /// Only handed on to FigureBuilder; this component reads no data with it.
    /// </summary>
    [Parameter, EditorRequired]
    public Guid CatalogRecordId { get; set; }

    /// <summary>
    /// The owning record's datadoc:Figure entities. Figures created here are added to it,
    /// and a figure no block or tile refers to any more is removed from it.
    /// </summary>
    [Parameter, EditorRequired]
    public IList<EntityResponse> ChildFigures { get; set; } = null!;

    /// <summary>
    /// When set, handed to the figure builder as the data source every figure uses.
    /// </summary>
    [Parameter]
    public FigureDataSource? FixedDataSource { get; set; }

    /// <summary>
    /// Raised with the new name when the workbook's title is edited.
    /// </summary>
    [Parameter] public EventCallback<string> TitleChanged { get; set; }

    /// <summary>
    /// Cascaded from an ancestor; FigureSvg passes it with each slot's definition to
    /// FigureCitations.For, and the resulting citation text becomes part of the SVG cache key.
    /// </summary>
    [CascadingParameter] public DatasetsLicense License { get; set; } = null!;
    /// <summary>
    /// Loads GeoJSON text for map boundaries and computes figure results; both calls here are made
    /// with CancellationToken.None, so they are never cancelled from this component.
    /// </summary>
    [Inject] private IFigureDataService FigureData { get; set; } = null!;
    /// <summary>
    /// Passed to FigureRequestValueLabels.ApplyAsync for each built request before that request's
    /// cache key is taken.
    /// </summary>
    [Inject] private ValueLabelCache ValueLabels { get; set; } = null!;
    /// <summary>
    /// EditService builds the property edit and History.Execute runs it, so each definition save
    /// and title change goes through the shared edit history.
    /// </summary>
    [Inject] private IEditMetadataPropertyService EditService { get; set; } = null!;
    [Inject] private EditService History { get; set; } = null!;
    [Inject] private MetadataContext MetadataContext { get; set; } = null!;
    /// <summary>
    /// Used only to import the dashboard module in OnAfterRenderAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// The component registers itself here while a markdown draft is open, and unregisters on
    /// commit, cancel or disposal.
    /// </summary>
    [Inject] private ActiveEditorRegistry ActiveEditors { get; set; } = null!;

    // --- State ----------------------------------------------------------------------------

    private WorkbookDefinition _wb = new();
    /// <summary>
    /// Id of the entity whose definition is in _wb. OnParametersSetAsync compares against it, so a
    /// parent re-render with the same entity keeps the open menu, the markdown draft, the slots and
    /// the caches.
    /// </summary>
    private Guid _loadedEntityId;
    /// <summary>
    /// A non-null value puts the component in the figure phase, but BuildRenderTree shows the
    /// builder only while this id still matches an entity in ChildFigures.
    /// </summary>
    private Guid? _editingFigureId;
    /// <summary>
    /// Says which insert menu is open: "topbar" for the top bar's add button, or a block id string
    /// for the pill under that block; null closes them all. Only one menu can be open at a time
    /// because they all share this field.
    /// </summary>
    private string? _openMenu;
    /// <summary>
    /// Id of the one Markdown block shown as a textarea. While it is set, typing changes only
    /// _markdownDraft and never the block or the saved definition.
    /// </summary>
    private Guid? _editingMarkdownId;
    private string _markdownDraft = string.Empty;
    /// <summary>
    /// Set when editing starts so that OnAfterRenderAsync focuses the textarea once it exists in
    /// the DOM, then cleared so focus is moved only once.
    /// </summary>
    private bool _markdownNeedsFocus;
    private ElementReference _markdownElement;
    /// <summary>
    /// Captured in RenderDashboard and handed to the script's initDashboard as the grid container.
    /// </summary>
    private ElementReference _gridElement;

    // Dashboard drag/resize JS module.
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Created once and passed to the script so it can call OnTileGeometryChanged and
    /// OnGridWidthChanged; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<WorkbookEditor>? _selfReference;
    /// <summary>
    /// True after initDashboard has succeeded. It lets OnAfterRenderAsync call disposeDashboard
    /// once when the grid leaves the screen, either because the document layout is chosen or
    /// because a figure is opened.
    /// </summary>
    private bool _dashboardJsActive;

    /// <summary>
    /// Blocks and tiles address a child figure by its id, so the workbook can hold several
    /// blocks over one figure. Each figure's definition is parsed and computed against its own
    /// source once, into its slot.
    /// </summary>
    private readonly Dictionary<Guid, FigureSlot> _slots = new();

    /// <summary>Computed figure results keyed by file and request, shared by every slot.</summary>
    private readonly Dictionary<string, FigureComputeResult> _computeCache = new();

    /// <summary>
    /// Rendered SVG markup keyed by slot, size, chrome, render version, and citation. A
    /// size change (the measured tile width) is a cache miss, so the size-follows-measurement
    /// contract holds while the unchanged figures still skip rendering entirely.
    /// </summary>
    private readonly Dictionary<string, string> _svgCache = new();

    /// <summary>Width of one grid column in CSS pixels, for sizing tile SVGs; reported by the dashboard script.</summary>
    private double _gridColumnWidth = 90;

    /// <summary>
    /// Runs on every parameter set but reloads only when a different entity arrives. In that case
    /// the figure phase, menus and markdown edit are reset, slots and SVGs are dropped, and the
    /// definition is reloaded before the slots are rebuilt and computed. _computeCache is kept,
    /// since its keys depend only on file and request.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Entity.Id == _loadedEntityId) return;
        _loadedEntityId = Entity.Id;
        _editingFigureId = null;
        _openMenu = null;
        _editingMarkdownId = null;
        // Clearing slots here makes RefreshSlotsAsync create every slot anew from the new
        // ChildFigures instead of keeping slots built for the previous entity.
        _slots.Clear();
        _svgCache.Clear();
        LoadDefinition();
        await RefreshSlotsAsync();
    }

    // --- Definition -----------------------------------------------------------------------

    private PropertyWorkbookDefinition DefinitionProperty =>
        Entity.Properties.Select(p => p.Value).OfType<PropertyWorkbookDefinition>()
            .FirstOrDefault(p => p.Uri == DefinitionUri)
        ?? AddProperty(new PropertyWorkbookDefinition(DefinitionUri));

    /// <summary>
    /// Reads the definition from the entity. Reading DefinitionProperty appends an empty definition
    /// property when the entity has none, so after the first load the entity carries one.
    /// </summary>
    private void LoadDefinition()
    {
        var definition = DefinitionProperty.Value;
        // A null value means nothing has been stored yet. A seed definition built from the title,
        // or from "Untitled workbook" when the title is empty, is used instead, and it is not
        // written back until the first SaveDefinition.
        if (definition == null)
        {
            var title = Title;
            definition = WorkbookDefinition.CreateSeed(string.IsNullOrEmpty(title)
                ? "Untitled workbook"
                : title);
        }
        _wb = definition;
    }

        /// <summary>
        /// Appends a new user-editable property with an empty etag and returns it, so callers can
        /// chain it after a failed lookup with ??. DefinitionProperty and SetTitleAsync use it when
        /// the entity lacks the property.
        /// </summary>
        private T AddProperty<T>(T property) where T : MetapropertyBase
        {
            Entity.Properties.Add(new EntityProperty
            {
                Etag = string.Empty,
                UserEditable = true,
                Value = property
            });
            return property;
        }


    /// <summary>
    /// Persists the definition property. Called once per committed edit (a text blur, a drag
    /// release, a select change), never per keystroke.
    /// </summary>
    private void SaveDefinition()
    {
        // DefinitionProperty is resolved before the edit is built, so the setter lambda assigns
        // _wb to the same property object the edit service was handed.
        var property = DefinitionProperty;
        History.Execute(EditService.EditPropertyValue(Entity, property, () => property.Value = _wb));
    }

    // --- Title ----------------------------------------------------------------------------

    /// <summary>
    /// The workbook's name, the entity's label. Edited in the top bar and reported
    /// through TitleChanged.
    /// </summary>
    private string Title => GetEntityText(Entity, LabelUri);

    /// <summary>
    /// Replaces the English entry of the label. The existing language map is copied first, so the
    /// property's current dictionary is not touched before the edit runs, and other languages are
    /// kept.
    /// </summary>
    private async Task SetTitleAsync(string value)
    {
        var property = Entity.Properties.Select(p => p.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(p => p.Uri == LabelUri)
            ?? AddProperty(new PropertyLangStringCollection(LabelUri));
        var values = property.Values != null
            ? new Dictionary<string, string>(property.Values)
            : new Dictionary<string, string>();
        // An empty title removes the "en" key instead of storing an empty string; GetEntityText
        // then shows the first remaining language, or "" if none remain.
        if (string.IsNullOrEmpty(value))
            values.Remove("en");
        else
            values["en"] = value;
        History.Execute(EditService.EditPropertyLangStringCollection(Entity, property, values));
        // Raised after the edit with the raw value, including an empty string.
        await TitleChanged.InvokeAsync(value);
    }

    /// <summary>
    /// Finds the first property with the URI, whatever its type. A plain string is returned
    /// directly; a language map gives its first value in dictionary order rather than a chosen
    /// language. Any other property type, or no property, gives an empty string.
    /// </summary>
    private static string GetEntityText(EntityResponse entity, string uri)
    {
        var property = entity.Properties.Select(p => p.Value).FirstOrDefault(p => p.Uri == uri);
        return property switch
        {
            PropertyString s => s.Value ?? "",
            PropertyLangStringCollection l => l.Values?.Values.FirstOrDefault() ?? "",
            _ => ""
        };
    }

    // --- Layout and blocks ----------------------------------------------------------------

    private void SetLayout(WorkbookLayout layout)
    {
        // Choosing the layout that is already active returns without saving. Blocks and tiles both
        // stay in the definition; switching changes only which list is rendered and edited.
        if (_wb.Layout == layout) return;
        _wb.Layout = layout;
        _openMenu = null;
        SaveDefinition();
    }

    /// <summary>
    /// Each Commit method receives a value from an InlineEditText ValueChanged callback, writes it
    /// to the block and saves at once. Unlike SetBlockWidth, these setters save without comparing
    /// the old and new values.
    /// </summary>
    private void CommitBlockText(WorkbookBlock block, string value)
    {
        block.Text = value;
        SaveDefinition();
    }

    private void CommitBlockEyebrow(WorkbookBlock block, string value)
    {
        block.Eyebrow = value;
        SaveDefinition();
    }

    private void CommitBlockMeta(WorkbookBlock block, string value)
    {
        block.Meta = value;
        SaveDefinition();
    }

    private void CommitBlockCaption(WorkbookBlock block, string value)
    {
        block.Caption = value;
        SaveDefinition();
    }

    /// <summary>
    /// An unchanged width returns early, so clicking the active Inset or Full-bleed button again
    /// records nothing.
    /// </summary>
    private void SetBlockWidth(WorkbookBlock block, WorkbookFigureWidth width)
    {
        if (block.Width == width) return;
        block.Width = width;
        SaveDefinition();
    }

    /// <summary>
    /// Creates a block with a time-ordered version 7 id and type-specific defaults: headings get
    /// level 2 and placeholder text, markdown starts empty, and a figure block gets a freshly
    /// created child figure. Divider blocks need no defaults.
    /// </summary>
    private async Task InsertBlockAsync(Guid? afterBlockId, WorkbookBlockType type)
    {
        var block = new WorkbookBlock { Id = Guid.CreateVersion7(), Type = type };
        if (type == WorkbookBlockType.Heading)
        {
            block.Level = 2;
            block.Text = "New section heading";
        }
        else if (type == WorkbookBlockType.Markdown)
        {
            block.Text = "";
        }
        else if (type == WorkbookBlockType.Figure)
        {
            // The child entity joins ChildFigures here, before the block is inserted, so the later
            // RefreshSlotsAsync finds it when it builds the new slot.
            block.FigureId = CreateChildFigure().Id;
        }

        // The block goes after the given block, or at the end when no id is given. For blocks
        // [A,B,C], inserting after B finds index 1 and inserts at 2. With no id, index Count-1
        // plus one is Count, the end. An unknown id gives -1, which also falls back to the end; an
        // empty list gives -1 and inserts at 0.
        var index = afterBlockId is { } afterId
            ? _wb.Blocks.FindIndex(b => b.Id == afterId)
            : _wb.Blocks.Count - 1;
        _wb.Blocks.Insert(index < 0 ? _wb.Blocks.Count : index + 1, block);
        _openMenu = null;
        SaveDefinition();

        // The new figure's slot is built and computed first, then the builder opens on it. Because
        // the fresh entity has no definition property, its slot starts from an empty
        // FigureDefinition.
        if (type == WorkbookBlockType.Figure && block.FigureId is { } figureId)
        {
            await RefreshSlotsAsync();
            EditFigure(figureId);
        }
        else if (type == WorkbookBlockType.Markdown)
        {
            // Markdown blocks open straight into a focused textarea; headings and dividers simply
            // appear with their defaults.
            BeginMarkdownEdit(block);
        }
    }

    /// <summary>
    /// Order matters. The block is removed first so RemoveChildFigureIfOrphaned no longer counts
    /// it; if another block or a tile still points at the same figure, the entity stays.
    /// RefreshSlotsAsync then drops the slot only when no reference remains.
    /// </summary>
    private async Task DeleteBlockAsync(WorkbookBlock block)
    {
        _wb.Blocks.Remove(block);
        RemoveChildFigureIfOrphaned(block.FigureId);
        _openMenu = null;
        SaveDefinition();
        await RefreshSlotsAsync();
    }

    /// <summary>
    /// Moves a block after a grip-handle drag in the sortable list.
    /// </summary>
    private void OnBlocksReordered(FluentSortableListEventArgs args)
    {
        // Ignores null args, moves to the same index and an old index outside the list. The new
        // index is clamped after the removal: with 4 blocks, moving index 0 to 3 removes it,
        // leaving 3, and inserts at 3, which is the end.
        if (args == null || args.OldIndex == args.NewIndex
            || args.OldIndex < 0 || args.OldIndex >= _wb.Blocks.Count)
            return;
        var block = _wb.Blocks[args.OldIndex];
        _wb.Blocks.RemoveAt(args.OldIndex);
        _wb.Blocks.Insert(Math.Clamp(args.NewIndex, 0, _wb.Blocks.Count), block);
        SaveDefinition();
    }

    /// <summary>
    /// Markdown renders server-side: raw HTML is disabled at the pipeline, so the output
    /// contains only Markdig's own markup.
    /// </summary>
    private static MarkupString RenderMarkdown(string? text)
        => new(Markdig.Markdown.ToHtml(text ?? string.Empty, MarkdownPipeline));

    /// <summary>
    /// Copies the block's text into the draft, treating null as empty, asks for focus after the
    /// next render and registers with ActiveEditors so FlushAsync can reach the draft.
    /// </summary>
    private void BeginMarkdownEdit(WorkbookBlock block)
    {
        _editingMarkdownId = block.Id;
        _markdownDraft = block.Text ?? string.Empty;
        _markdownNeedsFocus = true;
        ActiveEditors.Register(this);
    }

    /// <summary>
    /// The block is looked up by id because it may have been deleted while the draft was open; the
    /// edit state and registration are cleared even then. The definition is saved only when the
    /// draft differs from the stored text (null counts as empty), so a blur with no change records
    /// nothing.
    /// </summary>
    private void CommitMarkdownEdit()
    {
        if (_editingMarkdownId is not { } blockId) return;
        var block = _wb.Blocks.FirstOrDefault(b => b.Id == blockId);
        _editingMarkdownId = null;
        ActiveEditors.Unregister(this);
        if (block != null && (block.Text ?? string.Empty) != _markdownDraft)
        {
            block.Text = _markdownDraft;
            SaveDefinition();
        }
    }

    /// <summary>
    /// Discards the draft; _markdownDraft keeps its old text until the next BeginMarkdownEdit
    /// overwrites it.
    /// </summary>
    private void CancelMarkdownEdit()
    {
        _editingMarkdownId = null;
        ActiveEditors.Unregister(this);
    }

    /// <summary>
    /// Commits an open markdown block so a save does not lose its draft.
    /// </summary>
    public Task FlushAsync()
    {
        // StateHasChanged is called because a call that does not come from one of this component's
        // own UI events gets no automatic re-render, and the textarea must turn back into rendered
        // markdown.
        if (_editingMarkdownId != null)
        {
            CommitMarkdownEdit();
            StateHasChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Escape discards the draft and Ctrl+Enter commits it; plain Enter is left to the textarea for
    /// a new line.
    /// </summary>
    private void OnMarkdownKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") CancelMarkdownEdit();
        else if (e.Key == "Enter" && e.CtrlKey) CommitMarkdownEdit();
    }

    // --- Tiles (dashboard) ----------------------------------------------------------------

    private void CommitTileTitle(WorkbookTile tile, string value)
    {
        // A figure tile keeps its heading in Caption, while note and image tiles use Title,
        // matching the Value that RenderDashboard reads for each type.
        if (tile.Type == WorkbookTileType.Figure) tile.Caption = value;
        else tile.Title = value;
        SaveDefinition();
    }

    private void CommitTileBody(WorkbookTile tile, string value)
    {
        tile.Body = value;
        SaveDefinition();
    }

    /// <summary>
    /// Figure tiles start 6 columns wide and other tiles 4, all 4 rows tall.
    /// WorkbookGridLayout.PlaceNew picks an x,y for that size among the existing tiles, and Compact
    /// is then applied to the whole set after the add.
    /// </summary>
    private async Task AddTileAsync(WorkbookTileType type)
    {
        var width = type == WorkbookTileType.Figure ? 6 : 4;
        var (x, y) = WorkbookGridLayout.PlaceNew(_wb.Tiles, width, 4);
        var tile = new WorkbookTile { Id = Guid.CreateVersion7(), Type = type, X = x, Y = y, W = width, H = 4 };
        if (type == WorkbookTileType.Figure)
        {
            tile.Caption = "New figure";
            // Figure tiles get a child figure just as figure blocks do, and open in the builder
            // once the slot has been refreshed.
            tile.FigureId = CreateChildFigure().Id;
        }
        else if (type == WorkbookTileType.Note)
        {
            tile.Title = "Note";
            tile.Body = "";
        }
        else
        {
            // The remaining tile type is an image placeholder that carries only a title.
            tile.Title = "Image";
        }
        _wb.Tiles.Add(tile);
        WorkbookGridLayout.Compact(_wb.Tiles);
        _openMenu = null;
        SaveDefinition();
        if (type == WorkbookTileType.Figure && tile.FigureId is { } figureId)
        {
            await RefreshSlotsAsync();
            EditFigure(figureId);
        }
    }

    /// <summary>
    /// Compact runs after the removal so the freed cells are reused; orphan cleanup and the slot
    /// refresh then follow in the same order as in DeleteBlockAsync.
    /// </summary>
    private async Task DeleteTileAsync(WorkbookTile tile)
    {
        _wb.Tiles.Remove(tile);
        WorkbookGridLayout.Compact(_wb.Tiles);
        RemoveChildFigureIfOrphaned(tile.FigureId);
        _openMenu = null;
        SaveDefinition();
        await RefreshSlotsAsync();
    }

    /// <summary>
    /// Persists a dashboard drag/resize reported by the JS module; WorkbookGridLayout applies
    /// the gesture to the tile set before the definition is saved.
    /// </summary>
    [JSInvokable]
    public void OnTileGeometryChanged(string tileId, int x, int y, int w, int h, bool isResize)
    {
        // The script passes the id as text. An id that does not parse, or one no longer in the
        // tile list, is ignored rather than throwing back into JS.
        if (!Guid.TryParse(tileId, out var id)) return;
        if (_wb.Tiles.All(t => t.Id != id)) return;
        // ApplyGesture receives the whole tile list rather than the one tile, and the save that
        // follows stores every tile's resulting position.
        WorkbookGridLayout.ApplyGesture(_wb.Tiles, id, x, y, w, h, isResize);
        SaveDefinition();
        // This is invoked from JS, outside Blazor's event handling, so the re-render has to be
        // requested explicitly.
        StateHasChanged();
    }

    /// <summary>Grid column width reported by the dashboard JS; drives tile SVG sizing.</summary>
    [JSInvokable]
    public void OnGridWidthChanged(double columnWidth)
    {
        // Zero or negative widths and changes under half a pixel are ignored, so small jitter
        // neither re-renders nor misses the SVG cache. A change from 90 to 90.3 is ignored; 90 to
        // 96 re-renders, and every figure tile's width, and so its cache key, changes.
        if (columnWidth > 0 && Math.Abs(columnWidth - _gridColumnWidth) > 0.5)
        {
            _gridColumnWidth = columnWidth;
            StateHasChanged();
        }
    }

    /// <summary>Pixel width of a tile as currently laid out, computed from grid columns.</summary>
    private int TilePixelWidth(WorkbookTile tile)
        => (int)Math.Max(120, Math.Round(tile.W * _gridColumnWidth + (tile.W - 1) * (double)GridGap));

    /// <summary>Pixel height of a tile's SVG: rows minus the gaps and the card's head.</summary>
    private static int TilePixelHeight(WorkbookTile tile)
        => Math.Max(90, tile.H * GridRowHeight + (tile.H - 1) * GridGap - TileHeaderHeight);

    // --- Child figures --------------------------------------------------------------------

    /// <summary>
    /// A fresh datadoc:Figure entity labelled "Untitled figure", added to ChildFigures.
    /// </summary>
    private EntityResponse CreateChildFigure()
    {
        // One captured UTC value is used for both timestamps so they match. The entity starts at
        // version 1 with only an English label and no definition property, so ParseSlotDefinition
        // gives its slot an empty FigureDefinition.
        var now = DateTime.UtcNow;
        var figure = new EntityResponse
        {
            Id = Guid.CreateVersion7(),
            ShapeUri = "https://datadocumentation.org/ns/datadoc#Figure",
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
            Properties =
            [
                new EntityProperty
                {
                    CreatedAt = now,
                    UpdatedAt = now,
                    Etag = string.Empty,
                    UserEditable = true,
                    Value = new PropertyLangStringCollection(LabelUri)
                    {
                        Values = new Dictionary<string, string> { ["en"] = "Untitled figure" }
                    }
                }
            ]
        };
        // Adding to the shared list makes the figure findable by RefreshSlotsAsync,
        // EditingFigureEntity and later orphan checks.
        ChildFigures.Add(figure);
        return figure;
    }

    /// <summary>
    /// Drops a child figure's entity once no block or tile references it.
    /// </summary>
    private void RemoveChildFigureIfOrphaned(Guid? figureId)
    {
        // A null id, from a block or tile with no figure, returns at once. Both blocks and tiles
        // are checked because either list can reference a figure, including the list for the
        // layout that is not on screen.
        if (figureId is not { } id) return;
        if (_wb.Blocks.Any(b => b.FigureId == id) || _wb.Tiles.Any(t => t.FigureId == id)) return;
        var figure = ChildFigures.FirstOrDefault(e => e.Id == id);
        if (figure != null) ChildFigures.Remove(figure);
    }


    // --- Figure editing ---------------------------------------------------------------------

    /// <summary>
    /// The child figure currently open in the builder, a live object from ChildFigures
    /// so FigureBuilder's property edits land on the instance that gets persisted.
    /// </summary>
    private EntityResponse? EditingFigureEntity
    {
        // The id is looked up on each read, so a figure missing from ChildFigures yields null and
        // BuildRenderTree shows the workbook surface.
        get
        {
            if (_editingFigureId is not { } id) return null;
            return ChildFigures.FirstOrDefault(e => e.Id == id);
        }
    }

    /// <summary>
    /// Only switches the phase. The next render shows FigureBuilder for the entity, and nothing is
    /// recomputed until BackToWorkbookAsync.
    /// </summary>
    private void EditFigure(Guid figureId)
    {
        _editingFigureId = figureId;
        _openMenu = null;
    }

    /// <summary>
    /// Back to the workbook. Clears the phase, then re-reads the edited figure's definition
    /// and recomputes its slot so the surface does not keep showing a stale chart.
    /// </summary>
    private async Task BackToWorkbookAsync()
    {
        // The id is captured before it is cleared so the slot can still be found. The definition
        // is re-parsed because the builder edited the entity's property, and RenderVersion is
        // bumped so the old SVG is not reused even if the compute request turns out unchanged, for
        // example after only a label edit.
        var figureId = _editingFigureId;
        _editingFigureId = null;
        // A figure with no slot, because its references were removed meanwhile, simply returns to
        // the surface with nothing recomputed.
        if (figureId is { } id && _slots.TryGetValue(id, out var slot))
        {
            ParseSlotDefinition(slot);
            slot.RenderVersion++;
            await RecomputeSlotAsync(slot);
        }
    }

    // --- Figure slots ---------------------------------------------------------------------

    /// <summary>Figure ids referenced by blocks and tiles, in first-use order.</summary>
    private IEnumerable<Guid> ReferencedFigureIds =>
        _wb.Blocks.Where(b => b.FigureId != null).Select(b => b.FigureId!.Value)
            .Concat(_wb.Tiles.Where(t => t.FigureId != null).Select(t => t.FigureId!.Value))
            .Distinct();

    /// <summary>
    /// Returns null for a null id or an id with no slot; the render methods then draw no chart for
    /// that block or tile.
    /// </summary>
    private WorkbookEditor.FigureSlot? SlotOf(Guid? figureId)
        => figureId is { } id && _slots.TryGetValue(id, out var slot) ? slot : null;

    /// <summary>
    /// Rebuilds the slot set to match every block's and tile's FigureId, reusing surviving
    /// slots: a figure already on screen keeps its result until RecomputeSlotAsync replaces it,
    /// so swapping one figure never blanks the rest.
    /// </summary>
    private async Task RefreshSlotsAsync()
    {
        // The ids are collected into a set once, so the membership checks below do not re-walk
        // blocks and tiles.
        var ids = ReferencedFigureIds.ToHashSet();

        // ToList copies the stale keys first, because removing entries from a dictionary while
        // enumerating its Keys would throw.
        foreach (var id in _slots.Keys.Where(id => !ids.Contains(id)).ToList())
            _slots.Remove(id);

        foreach (var id in ids)
        {
            // Existing slots keep their entity, definition and result, and only new ids are
            // parsed. A new slot whose id is missing from ChildFigures gets a null Entity, which
            // RecomputeSlotAsync reports as unavailable.
            if (_slots.ContainsKey(id)) continue;
            var slot = new FigureSlot { FigureId = id, Entity = ChildFigures.FirstOrDefault(e => e.Id == id) };
            ParseSlotDefinition(slot);
            _slots[id] = slot;
        }

        // Every slot is recomputed concurrently, not just the new ones. Unchanged slots reach the
        // matching request key and return without a compute call, though geometry and value-label
        // steps still run for each.
        await Task.WhenAll(_slots.Values.Select(RecomputeSlotAsync));
    }

    /// <summary>Reads the figure's definition property into its slot, or an empty definition.</summary>
    private static void ParseSlotDefinition(FigureSlot slot)
    {
        // Looks for a figure-definition property under the same definition URI the workbook uses.
        // A missing entity or property gives a new empty FigureDefinition, never null.
        var property = slot.Entity?.Properties.Select(p => p.Value)
            .OfType<PropertyFigureDefinition>()
            .FirstOrDefault(p => p.Uri == DefinitionUri);
        slot.Definition = property?.Value ?? new FigureDefinition();
    }

    /// <summary>
    /// Keeps a map figure's boundary geometry joined to its definition. A file or join
    /// change reloads the geometry; a figure that is not a bound map has none.
    /// </summary>
    private async Task RefreshSlotGeometryAsync(WorkbookEditor.FigureSlot slot)
    {
        // Geometry applies only to the map family with both a GeoJSON file id and a record id.
        // Otherwise any geometry held is dropped and RenderVersion is bumped so the SVG re-renders
        // without boundaries; with none held, nothing changes.
        var def = slot.Definition;
        if (FigureTypes.FamilyOf(def.Type) != "map"
            || def.GeoJsonFileId is not { } fileId
            || def.GeoJsonRecordId is not { } recordId)
        {
            if (slot.Geometry != null)
            {
                slot.Geometry = null;
                slot.GeometryKey = null;
                slot.RenderVersion++;
            }
            return;
        }

        // The key joins the file id and the join property, so changing either one reloads. File F
        // with join property "code" gives "F|code". The record id is not in the key.
        var key = $"{fileId}|{def.GeoJoinProperty}";
        if (key == slot.GeometryKey) return;

        // A failed load is logged and leaves no geometry, but the key is still recorded below. The
        // same file and join are therefore not retried on every recompute; changing either one
        // tries again.
        try
        {
            var text = await FigureData.LoadGeoJsonTextAsync(OrgId, recordId, fileId, CancellationToken.None);
            slot.Geometry = GeoJsonParser.Parse(text, def.GeoJoinProperty ?? "");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Workbook could not load boundary geometry for figure {FigureId}", slot.FigureId);
            slot.Geometry = null;
        }
        slot.GeometryKey = key;
        slot.RenderVersion++;
    }

    /// <summary>
    /// Computes a slot's figure against its own data source. An unchanged request keeps the
    /// slot's result, and results already computed for another slot are reused.
    /// </summary>
    private async Task RecomputeSlotAsync(WorkbookEditor.FigureSlot slot)
    {
        // A slot whose entity is gone gets a failure result without any call to the data services.
        if (slot.Entity == null)
        {
            slot.Result = FigureComputeResult.Failed(slot.Definition.Type,
                "This figure is unavailable.");
            slot.RenderVersion++;
            return;
        }

        // Geometry is refreshed before the request checks, so a map's boundaries follow its
        // definition even before a data source is set.
        await RefreshSlotGeometryAsync(slot);
        var def = slot.Definition;
        var dataSource = def.DataSource;
        // A usable data source needs both a file id and a frame id. Without them the slot shows a
        // prompt to open the builder and RequestKey is cleared, so the next valid request cannot
        // match an old key and is computed.
        if (dataSource?.FileId is not { } fileId || dataSource.FrameId == null)
        {
            slot.Result = FigureComputeResult.Failed(def.Type, "Open this figure to pick its variables.");
            slot.RequestKey = null;
            slot.RenderVersion++;
            return;
        }

        // Build returns null when the definition cannot form a request, and this case gets the
        // same prompt as a missing data source.
        var request = FigureRequestBuilder.Build(def);
        if (request == null)
        {
            slot.Result = FigureComputeResult.Failed(def.Type, "Open this figure to pick its variables.");
            slot.RequestKey = null;
            slot.RenderVersion++;
            return;
        }

        // The key below is taken from the request after this value-label step, not before it.
        await FigureRequestValueLabels.ApplyAsync(ValueLabels, OrgId, dataSource, request, CancellationToken.None);
        // The key is the file id, a bar, and the request serialised as JSON. Two slots asking the
        // same thing of the same file share one compute-cache entry; the data source's RecordId is
        // not part of the key.
        var key = fileId.ToString() + "|" + JsonSerializer.Serialize(request);
        // The same request with a result already present returns without bumping RenderVersion, so
        // the cached SVG stays valid.
        if (key == slot.RequestKey && slot.Result != null) return;

        // On a hit, from another slot or an earlier compute, the result is reused with no service
        // call, and RenderVersion is bumped so this slot's SVG is rendered from it.
        if (_computeCache.TryGetValue(key, out var cached))
        {
            slot.Result = cached;
            slot.RequestKey = key;
            slot.RenderVersion++;
            StateHasChanged();
            return;
        }

        // Each compute takes a new token. A result that arrives after a newer compute for this
        // slot has started is discarded, so overlapping recomputes cannot leave the older result
        // on screen.
        var token = ++slot.ComputeToken;
        slot.Computing = true;
        // Re-render now so the spinner shows while the compute runs.
        StateHasChanged();
        try
        {
            var result = await FigureData.ComputeAsync(OrgId, dataSource.RecordId, fileId, request, CancellationToken.None);
            // Returning here still runs finally, which bumps RenderVersion and re-renders but
            // leaves Computing alone, because the newer compute holds the token.
            if (token != slot.ComputeToken) return;
            slot.Result = result;
            slot.RequestKey = key;
            if (result != null)
            {
                // The shared cache is bounded at 32 entries by emptying it whole when it is full;
                // a null result is never cached.
                if (_computeCache.Count >= 32) _computeCache.Clear();
                _computeCache[key] = result;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation sets a failure only for the latest compute and only when nothing was
            // shown before, so a chart already on screen stays visible.
            if (token == slot.ComputeToken && slot.Result == null)
                slot.Result = FigureComputeResult.Failed(def.Type,
                    "The computation was interrupted. Open the figure to try again.");
        }
        catch (Exception ex)
        {
            // Any other failure is logged and the slot shows a generic failure result; RequestKey
            // keeps its previous value.
            Log.Error(ex, "Workbook figure compute failed for {FigureId}", slot.FigureId);
            slot.Result = FigureComputeResult.Failed(def.Type, "Could not compute this figure.");
        }
        finally
        {
            // Computing is cleared only by the latest compute, while the render-version bump and
            // re-render happen on every path.
            if (token == slot.ComputeToken) slot.Computing = false;
            slot.RenderVersion++;
            StateHasChanged();
        }
    }

    // --- Rendering caches -----------------------------------------------------------------

    /// <summary>
    /// Renders the slot's SVG once per (size, chrome, render version, citation) combination,
    /// with the figure entity's label, description, footnote, source, byline and alt text.
    /// </summary>
    private MarkupString FigureSvg(WorkbookEditor.FigureSlot slot, int width, int height, bool chromeless)
    {
        // The citation text is part of the key, so a change in the citation gives a new SVG even
        // without a render-version bump.
        var citation = FigureCitations.For(License, slot.Definition);
        // A sample key is the figure id, "880x580", "False", render version 3 and the citation
        // text, joined by bars. A document block and a dashboard tile for the same figure differ
        // in size and chrome, so each keeps its own entry.
        var cacheKey = $"{slot.FigureId}|{width}x{height}|{chromeless}|{slot.RenderVersion}|{citation?.Text}";
        if (!_svgCache.TryGetValue(cacheKey, out var svg))
        {
            // Bounded at 64 entries by clearing it whole when full, before the new entry is added.
            if (_svgCache.Count >= 64) _svgCache.Clear();
            // Annotations are read from the entity only when a render happens and are not in the
            // key, so label or footnote edits show once RenderVersion changes, as it does in
            // BackToWorkbookAsync.
            var input = new FigureRenderInput
            {
                Definition = slot.Definition,
                Data = slot.Result,
                Annotations = slot.Entity is { } entity
                    ? new FigureAnnotations
                    {
                        Title = GetEntityText(entity, LabelUri),
                        Description = GetEntityText(entity, DescriptionUri),
                        Footnote = GetEntityText(entity, FootnoteUri),
                        Source = GetEntityText(entity, SourceUri),
                        Byline = GetEntityText(entity, BylineUri),
                        Alt = GetEntityText(entity, AltTextUri)
                    }
                    : new FigureAnnotations(),
                Weighted = slot.Definition.WeightVar != null && FigureTypes.SupportsWeighting(slot.Definition.Type),
                WeightLabel = slot.Definition.WeightVar,
                Width = width,
                Height = height,
                Chromeless = chromeless,
                Geometry = slot.Geometry,
                Citation = citation
            };
            svg = FigureRenderer.Render(input);
            _svgCache[cacheKey] = svg;
        }
        return new MarkupString(svg);
    }

    // --- Rendering lifecycle --------------------------------------------------------------

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus has to wait until after rendering, because the textarea exists only once the
        // render that shows it has been applied.
        if (_markdownNeedsFocus)
        {
            _markdownNeedsFocus = false;
            await _markdownElement.FocusAsync();
        }

            // The script runs only while the grid is on screen: dashboard layout with no figure
            // open. initDashboard is called after each such render with the current grid element,
            // not only the first time.
            var dashboard = _wb.Layout == WorkbookLayout.Dashboard && _editingFigureId == null;
            if (dashboard)
            {
                try
                {
                    // The module and the .NET reference are created on first use and reused. A
                    // failure is logged and leaves _dashboardJsActive as it was.
                    _jsModule ??= await JS.InvokeAsync<IJSObjectReference>("import",
                        "./_content/ZentaNex.Blazor/js/workbookEditor.js?v=2");
                    _selfReference ??= DotNetObjectReference.Create(this);
                    // The options carry the same grid constants used by TilePixelWidth and
                    // TilePixelHeight, so the script's layout and the rendered SVG sizes stay in
                    // step.
                    await _jsModule.InvokeVoidAsync("initDashboard",
                        _gridElement, _selfReference, new
                        {
                            columns = GridColumns,
                            rowHeight = GridRowHeight,
                            gap = GridGap,
                            defaultW = 2,
                            defaultH = 2
                        });
                    _dashboardJsActive = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "WorkbookEditor failed to initialize the dashboard module");
                }
            }
            else if (_dashboardJsActive && _jsModule != null)
        {
            // Leaving the dashboard tears the script down once. Errors are swallowed because the
            // circuit may already be closing.
            _dashboardJsActive = false;
            try { await _jsModule.InvokeVoidAsync("disposeDashboard"); }
            catch { /* circuit may be gone */ }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unregisters unconditionally, so a component disposed during a markdown edit drops its
        // registration; the draft itself is not committed here.
        ActiveEditors.Unregister(this);
        if (_jsModule != null)
        {
            try
            {
                // disposeDashboard runs before the module reference is released. A disconnected
                // circuit is expected during teardown and ignored; any other error is only logged
                // at debug level.
                await _jsModule.InvokeVoidAsync("disposeDashboard");
                await _jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException) { /* circuit already gone */ }
            catch (Exception ex) { Log.Debug(ex, "WorkbookEditor JS dispose failed"); }
        }
        // The .NET reference is disposed last, once the script has been told to stop calling back.
        _selfReference?.Dispose();
    }

    // --- Render tree: layout and figure phases --------------------------------------------

    private const string BackIconMarkup =
        "<svg width=\"12\" height=\"12\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"m15 18-6-6 6-6\"></path></svg>";

    /// <summary>
    /// The figure phase replaces the whole surface: the back bar and FigureBuilder render instead
    /// of the top bar and layout, so blocks, tiles and their components leave the render tree while
    /// a figure is open.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "workbook-editor");

        var editingFigure = EditingFigureEntity;
        if (editingFigure != null)
        {
            // Figure phase: the child figure's full builder.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "wb-back-bar");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "wb-back-btn");
            // Back runs BackToWorkbookAsync, which re-parses and recomputes the edited slot before
            // the surface shows it again.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToWorkbookAsync));
            builder.AddMarkupContent(8, BackIconMarkup + " Back to workbook");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "wb-builder-host");
            builder.OpenComponent<FigureBuilder>(11);
            // The builder gets the live entity from ChildFigures, so its edits land on the object
            // this component re-parses on the way back.
            builder.AddComponentParameter(12, "Entity", editingFigure);
            builder.AddComponentParameter(13, "OrgId", OrgId);
            builder.AddComponentParameter(14, "CatalogRecordId", CatalogRecordId);
            builder.AddComponentParameter(15, "FixedDataSource", FixedDataSource);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            RenderTopBar(builder);
            // Each layout renders in its own region, so its frames are never diffed against the
            // other layout's frames that carry the same sequence numbers.
            builder.OpenRegion(_wb.Layout == WorkbookLayout.Document ? 16 : 17);
            if (_wb.Layout == WorkbookLayout.Document)
                RenderDocument(builder);
            else
                RenderDashboard(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderTopBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wb-topbar");
        builder.AddMarkupContent(2, "<span class=\"wb-eyebrow\">Workbook</span>");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "wb-title-host");
        builder.OpenComponent<InlineEditText>(5);
        builder.AddComponentParameter(6, "Class", "wb-title");
        // Title is read from the entity label on each render, so after SetTitleAsync's edit the
        // field shows the stored value.
        builder.AddComponentParameter(7, "Value", Title);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, SetTitleAsync));
        builder.AddComponentParameter(9, "Placeholder", "Untitled workbook");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, "<span class=\"wb-spacer\"></span>");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "wb-seg");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "wb-seg-btn " + (_wb.Layout == WorkbookLayout.Document ? "active" : ""));
        // Each layout button calls SetLayout, which ignores a click on the active layout; the
        // active one carries the "active" class.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(WorkbookLayout.Document)));
        builder.AddContent(17, "Document");
        builder.CloseElement();
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "wb-seg-btn " + (_wb.Layout == WorkbookLayout.Dashboard ? "active" : ""));
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(WorkbookLayout.Dashboard)));
        builder.AddContent(22, "Dashboard");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "wb-menu-anchor");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "wb-add-btn");
        // Toggles the topbar menu. Opening it closes any block menu, since _openMenu holds a
        // single key.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => _openMenu = _openMenu == "topbar" ? null : "topbar"));
        builder.AddContent(29, Icon("plus", 13));
        builder.AddContent(30, _wb.Layout == WorkbookLayout.Dashboard ? " Add tile" : " Add block");
        builder.CloseElement();
        // In the dashboard the top bar adds tiles; in the document it inserts blocks, and the null
        // block id means append at the end.
        if (_openMenu == "topbar")
        {
            if (_wb.Layout == WorkbookLayout.Dashboard)
                builder.AddContent(31, TileMenu);
            else
                builder.AddContent(32, InsertMenu(null));
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Blocks render through FluentSortableList with Handle set, so only the element with the
    /// sortable-grab class starts a drag, and OnUpdate reports the old and new indices to
    /// OnBlocksReordered.
    /// </summary>
    private void RenderDocument(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wb-doc-stage");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "wb-page");
        builder.OpenComponent<FluentSortableList<WorkbookBlock>>(4);
        builder.AddComponentParameter(5, "Items", (IEnumerable<WorkbookBlock>)_wb.Blocks);
        builder.AddComponentParameter(6, "Handle", true);
        builder.AddComponentParameter(7, "OnUpdate",
            EventCallback.Factory.Create<FluentSortableListEventArgs>(this, OnBlocksReordered));
        // An automatic item height lets blocks of different heights sit in the same list.
        builder.AddComponentParameter(8, "Style", "--fluent-sortable-list-item-height: auto;");
        // The item template routes each block to RenderBlock with the builder the list provides.
        builder.AddComponentParameter(9, "ItemTemplate", (RenderFragment<WorkbookBlock>)(block => item => RenderBlock(item, block)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBlock(RenderTreeBuilder builder, WorkbookBlock block)
    {
        // The block id string is this block's menu key, so its pill menu opens independently of
        // the topbar key and of other blocks.
        var menuKey = block.Id.ToString();
        // Full-bleed figure blocks add on-bleed to the grip and toolbar classes.
        var bleedClass = IsBleed(block) ? "on-bleed" : "";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wb-block " + (_openMenu == menuKey ? "menu-open" : ""));

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "sortable-grab wb-grip " + bleedClass);
        builder.AddAttribute(4, "title", "Drag to reorder");
        builder.AddContent(5, Icon("grip", 13));
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "wb-block-toolbar " + bleedClass);
        if (block.Type == WorkbookBlockType.Figure)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "wb-seg wb-seg-mini");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "wb-seg-btn " + (block.Width == WorkbookFigureWidth.Inset ? "active" : ""));
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => SetBlockWidth(block, WorkbookFigureWidth.Inset)));
            builder.AddContent(14, "Inset");
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "wb-seg-btn " + (block.Width == WorkbookFigureWidth.Bleed ? "active" : ""));
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => SetBlockWidth(block, WorkbookFigureWidth.Bleed)));
            builder.AddContent(19, "Full-bleed");
            builder.CloseElement();
            builder.CloseElement();

            // Edit figure appears only when the block has a figure id; the width toggle shows for
            // every figure block.
            if (block.FigureId is { } figureId)
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "class", "wb-tool-accent");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditFigure(figureId)));
                builder.AddContent(24, Icon("edit", 12));
                builder.AddContent(25, " Edit figure");
                builder.CloseElement();
            }
        }
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "wb-tool-delete");
        builder.AddAttribute(29, "title", "Delete block");
        // Deleting is immediate, with no confirmation step, and may also remove the child figure
        // if nothing else refers to it.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBlockAsync(block)));
        builder.AddContent(31, Icon("trash", 13));
        builder.CloseElement();
        builder.CloseElement();

        // The type-specific body comes from BlockContent as a separate fragment, so its sequence
        // numbers are independent of this method's.
        builder.AddContent(32, BlockContent(block));

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "wb-add-pill-row");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "wb-menu-anchor");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "wb-add-pill");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => _openMenu = _openMenu == menuKey ? null : menuKey));
        builder.AddContent(41, Icon("plus", 11));
        builder.AddContent(42, " Add block");
        builder.CloseElement();
        if (_openMenu == menuKey)
        {
            // This block's id makes the chosen type insert right after it.
            builder.AddContent(43, InsertMenu(block.Id));
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each tile is placed with CSS grid from X, Y, W and H, and the same values are written to
    /// data attributes for the script.
    /// </summary>
    private void RenderDashboard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wb-dash-stage");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "wb-grid");
        // The capture refreshes _gridElement on each render so OnAfterRenderAsync hands the
        // current element to initDashboard.
        builder.AddElementReferenceCapture(4, reference => _gridElement = reference);

        foreach (var tile in _wb.Tiles)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "wb-tile");
            builder.AddAttribute(7, "data-wb-tile", tile.Id);
            builder.AddAttribute(8, "data-x", tile.X);
            builder.AddAttribute(9, "data-y", tile.Y);
            builder.AddAttribute(10, "data-w", tile.W);
            builder.AddAttribute(11, "data-h", tile.H);
            // X and Y are zero-based while CSS grid lines start at 1: X = 0, Y = 2, W = 6, H = 4
            // gives grid-column: 1 / span 6; grid-row: 3 / span 4.
            builder.AddAttribute(12, "style",
                $"grid-column: {tile.X + 1} / span {tile.W}; grid-row: {tile.Y + 1} / span {tile.H};");
            // Keying by tile id lets Blazor keep each tile's element and child components matched
            // to that tile when tiles are removed or reordered, rather than matching them by
            // position.
            builder.SetKey(tile.Id);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "wb-tile-head");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "wb-grip-tile");
            // Marker attribute for the dashboard script; this markup attaches no handler of its
            // own to it.
            builder.AddAttribute(17, "data-wb-grip");
            builder.AddAttribute(18, "title", "Drag to move");
            builder.AddContent(19, Icon("grip", 13));
            builder.CloseElement();

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "wb-tile-title");
            builder.OpenComponent<InlineEditText>(22);
            builder.AddComponentParameter(23, "Class", "wb-tile-title-text");
            // Figure tiles show and edit Caption; note and image tiles show and edit Title, as
            // CommitTileTitle writes.
            builder.AddComponentParameter(24, "Value", tile.Type == WorkbookTileType.Figure ? tile.Caption : tile.Title);
            builder.AddComponentParameter(25, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => CommitTileTitle(tile, v)));
            builder.AddComponentParameter(26, "Placeholder", "Title");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "wb-tile-actions");
            // Edit appears only for figure tiles that have a figure id.
            if (tile.Type == WorkbookTileType.Figure && tile.FigureId is { } tileFigureId)
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                builder.AddAttribute(31, "class", "wb-tile-edit");
                builder.AddAttribute(32, "title", "Edit figure");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditFigure(tileFigureId)));
                builder.AddContent(34, Icon("edit", 12));
                builder.CloseElement();
            }
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "wb-tile-delete");
            builder.AddAttribute(38, "title", "Remove tile");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTileAsync(tile)));
            builder.AddContent(40, Icon("trash", 12));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "wb-tile-body");
            if (tile.Type == WorkbookTileType.Figure)
            {
                // A figure tile with no slot renders an empty body.
                var slot = SlotOf(tile.FigureId);
                if (slot != null)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "wb-tile-fig");
                    // Chromeless SVG sized from the tile's current grid width and height, so a
                    // resize or column-width change yields a new cache key and a fresh render.
                    builder.AddContent(45, FigureSvg(slot, TilePixelWidth(tile), TilePixelHeight(tile), true));
                    builder.CloseElement();
                    if (slot.Computing)
                    {
                        builder.OpenElement(46, "div");
                        builder.AddAttribute(47, "class", "wb-fig-spin");
                        builder.OpenComponent<FluentSpinner>(48);
                        builder.AddComponentParameter(49, "Style", "width:14px;height:14px;");
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                }
            }
            else if (tile.Type == WorkbookTileType.Note)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "wb-note-body");
                // Note tiles edit Body inline as a four-row multiline field, committed through
                // CommitTileBody.
                builder.OpenComponent<InlineEditText>(52);
                builder.AddComponentParameter(53, "Class", "wb-note-text");
                builder.AddComponentParameter(54, "Multiline", true);
                builder.AddComponentParameter(55, "Rows", 4);
                builder.AddComponentParameter(56, "Value", tile.Body);
                builder.AddComponentParameter(57, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitTileBody(tile, v)));
                builder.AddComponentParameter(58, "Placeholder", "Write a note...");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "wb-image-drop");
                builder.AddContent(61, Icon("image", 24));
                builder.AddMarkupContent(62, "<span>Images are not supported yet</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Resize handle marker for the script; the new size comes back through
            // OnTileGeometryChanged.
            builder.AddMarkupContent(63, "<span class=\"wb-resize\" data-wb-resize title=\"Drag to resize\"></span>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Only figure blocks can bleed; a Bleed width stored on another block type is ignored.
    /// </summary>
    private bool IsBleed(WorkbookBlock block)
        => block.Type == WorkbookBlockType.Figure && block.Width == WorkbookFigureWidth.Bleed;

    /// <summary>
    /// Deferred fragment with its own sequence space. Each switch arm uses distinct numbers, so
    /// arms never share a sequence.
    /// </summary>
    private RenderFragment BlockContent(WorkbookBlock block) => builder =>
    {
        switch (block.Type)
        {
            // Level 1 headings get the eyebrow, heading and subtitle fields. Every other level,
            // including the level 2 set on inserted headings, falls to the plain arm below.
            case WorkbookBlockType.Heading when block.Level == 1:
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "wb-block-pad");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "wb-h1-eyebrow-row");
                builder.OpenComponent<InlineEditText>(4);
                builder.AddComponentParameter(5, "Class", "wb-h1-eyebrow");
                builder.AddComponentParameter(6, "Value", block.Eyebrow);
                builder.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitBlockEyebrow(block, v)));
                builder.AddComponentParameter(8, "Placeholder", "Eyebrow (optional)");
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenComponent<InlineEditText>(9);
                builder.AddComponentParameter(10, "Class", "wb-h1");
                builder.AddComponentParameter(11, "Value", block.Text);
                builder.AddComponentParameter(12, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitBlockText(block, v)));
                builder.AddComponentParameter(13, "Placeholder", "Heading");
                builder.CloseComponent();
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "wb-h1-meta-row");
                builder.OpenComponent<InlineEditText>(16);
                builder.AddComponentParameter(17, "Class", "wb-h1-meta");
                builder.AddComponentParameter(18, "Value", block.Meta);
                builder.AddComponentParameter(19, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitBlockMeta(block, v)));
                builder.AddComponentParameter(20, "Placeholder", "Subtitle (optional)");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case WorkbookBlockType.Heading:
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "wb-block-pad");
                builder.OpenComponent<InlineEditText>(23);
                builder.AddComponentParameter(24, "Class", "wb-h2");
                builder.AddComponentParameter(25, "Value", block.Text);
                builder.AddComponentParameter(26, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitBlockText(block, v)));
                builder.AddComponentParameter(27, "Placeholder", "Heading");
                builder.CloseComponent();
                builder.CloseElement();
                break;

            case WorkbookBlockType.Markdown:
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "wb-block-pad");
                // Only the block whose id matches _editingMarkdownId shows the textarea; the
                // others show rendered markdown and open the editor on click.
                if (_editingMarkdownId == block.Id)
                {
                    builder.OpenElement(30, "textarea");
                    builder.AddAttribute(31, "class", "wb-md-edit");
                    // Rows grow with the draft: length/72 + 2, with a minimum of 3. A
                    // 300-character draft gives 4 + 2 = 6 rows; 50 characters gives 0 + 2 = 2,
                    // raised to 3.
                    builder.AddAttribute(32, "rows", Math.Max(3, _markdownDraft.Length / 72 + 2));
                    builder.AddAttribute(33, "value", _markdownDraft);
                    // Input updates only the draft; nothing is saved until blur or Ctrl+Enter.
                    builder.AddAttribute(34, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => _markdownDraft = e.Value?.ToString() ?? string.Empty));
                    builder.AddAttribute(35, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnMarkdownKeyDown));
                    // Blur commits, so clicking anywhere else saves a changed draft.
                    builder.AddAttribute(36, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitMarkdownEdit));
                    builder.AddElementReferenceCapture(37, reference => _markdownElement = reference);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "wb-md");
                    builder.AddAttribute(40, "title", "Click to edit");
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginMarkdownEdit(block)));
                    // Empty or whitespace-only text shows a placeholder instead of an empty
                    // rendered block.
                    if (string.IsNullOrWhiteSpace(block.Text))
                        builder.AddMarkupContent(42, "<span class=\"wb-md-empty\">Write text...</span>");
                    else
                        builder.AddContent(43, RenderMarkdown(block.Text));
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            case WorkbookBlockType.Figure:
                var slot = SlotOf(block.FigureId);
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "wb-fig " + (IsBleed(block) ? "bleed" : ""));
                if (slot != null)
                {
                    // Document figures render at a fixed 880 or 1100 pixels wide by 580 tall with
                    // chrome, whatever the page width.
                    builder.AddContent(46, FigureSvg(slot, IsBleed(block) ? 1100 : 880, 580, false));
                    if (slot.Computing)
                    {
                        builder.OpenElement(47, "div");
                        builder.AddAttribute(48, "class", "wb-fig-spin");
                        builder.OpenComponent<FluentSpinner>(49);
                        builder.AddComponentParameter(50, "Style", "width:16px;height:16px;");
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "wb-block-pad wb-caption-row");
                builder.OpenComponent<InlineEditText>(53);
                builder.AddComponentParameter(54, "Class", "wb-caption");
                builder.AddComponentParameter(55, "Value", block.Caption);
                builder.AddComponentParameter(56, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitBlockCaption(block, v)));
                builder.AddComponentParameter(57, "Placeholder", "Caption (optional)");
                builder.CloseComponent();
                builder.CloseElement();
                break;

            // Dividers have no editable fields, so static markup is enough.
            case WorkbookBlockType.Divider:
                builder.AddMarkupContent(58, "<div class=\"wb-block-pad\"><div class=\"wb-hr\"></div></div>");
                break;

            // Image blocks render a placeholder plus an editable caption, saved through
            // CommitBlockCaption.
            case WorkbookBlockType.Image:
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "wb-block-pad");
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "wb-image-drop tall");
                builder.AddContent(63, Icon("image", 26));
                builder.AddMarkupContent(64, "<span>Images are not supported yet</span>");
                builder.CloseElement();
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "wb-caption-row");
                builder.OpenComponent<InlineEditText>(67);
                builder.AddComponentParameter(68, "Class", "wb-caption");
                builder.AddComponentParameter(69, "Value", block.Caption);
                builder.AddComponentParameter(70, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => CommitBlockCaption(block, v)));
                builder.AddComponentParameter(71, "Placeholder", "Caption (optional)");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;
        }
    };

    /// <summary>
    /// The backdrop element closes the menu on click. Each row calls InsertBlockAsync with the
    /// block id the menu was opened for; image blocks are rendered when present but have no row
    /// here.
    /// </summary>
    private RenderFragment InsertMenu(Guid? afterBlockId) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wb-menu-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _openMenu = null));
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "wb-menu");
        builder.AddMarkupContent(5, "<div class=\"wb-menu-header\">Insert block</div>");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "wb-menu-row");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => InsertBlockAsync(afterBlockId, WorkbookBlockType.Heading)));
        builder.AddContent(10, Icon("heading", 15));
        builder.AddContent(11, " Heading");
        builder.CloseElement();

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "wb-menu-row");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => InsertBlockAsync(afterBlockId, WorkbookBlockType.Markdown)));
        builder.AddContent(16, Icon("text", 15));
        builder.AddContent(17, " Text");
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "wb-menu-row");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => InsertBlockAsync(afterBlockId, WorkbookBlockType.Figure)));
        builder.AddContent(22, Icon("chart", 15));
        builder.AddContent(23, " Figure");
        builder.CloseElement();

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "wb-menu-row");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => InsertBlockAsync(afterBlockId, WorkbookBlockType.Divider)));
        builder.AddContent(28, Icon("divider", 15));
        builder.AddContent(29, " Divider");
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Offers figure and note tiles. AddTileAsync and RenderDashboard also handle image tiles,
    /// which have no row here.
    /// </summary>
    private RenderFragment TileMenu => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wb-menu-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _openMenu = null));
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "wb-menu");
        builder.AddMarkupContent(5, "<div class=\"wb-menu-header\">Add tile</div>");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "wb-menu-row");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => AddTileAsync(WorkbookTileType.Figure)));
        builder.AddContent(10, Icon("chart", 15));
        builder.AddContent(11, " Figure");
        builder.CloseElement();

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "wb-menu-row");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => AddTileAsync(WorkbookTileType.Note)));
        builder.AddContent(16, Icon("text", 15));
        builder.AddContent(17, " Text note");
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Looks the name up in IconPaths and wraps it in a fixed 24-unit viewBox; an unknown name
    /// throws KeyNotFoundException during rendering.
    /// </summary>
    private static MarkupString Icon(string name, int size)
        => new($"<svg width='{size}' height='{size}' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='1.85' stroke-linecap='round' stroke-linejoin='round' style='flex:none;display:block'>{IconPaths[name]}</svg>");

    /// <summary>
    /// Inner SVG content for each icon name, inserted by Icon.
    /// </summary>
    private static readonly Dictionary<string, string> IconPaths = new()
    {
        ["plus"] = "<line x1='12' y1='5' x2='12' y2='19'/><line x1='5' y1='12' x2='19' y2='12'/>",
        ["grip"] = "<circle cx='9' cy='6' r='1.25' fill='currentColor' stroke='none'/><circle cx='15' cy='6' r='1.25' fill='currentColor' stroke='none'/><circle cx='9' cy='12' r='1.25' fill='currentColor' stroke='none'/><circle cx='15' cy='12' r='1.25' fill='currentColor' stroke='none'/><circle cx='9' cy='18' r='1.25' fill='currentColor' stroke='none'/><circle cx='15' cy='18' r='1.25' fill='currentColor' stroke='none'/>",
        ["edit"] = "<path d='M12 20h9'/><path d='M16.5 3.5a2.1 2.1 0 0 1 3 3L7 19l-4 1 1-4Z'/>",
        ["trash"] = "<path d='M4 7h16M9 7V5h6v2M6 7l1 13h10l1-13'/>",
        ["heading"] = "<path d='M6 4v16M18 4v16M6 12h12'/>",
        ["text"] = "<path d='M5 6h14M5 11h14M5 16h9'/>",
        ["chart"] = "<rect x='4' y='10' width='3.6' height='9' rx='1' fill='currentColor' stroke='none'/><rect x='10.2' y='5' width='3.6' height='14' rx='1' fill='currentColor' stroke='none'/><rect x='16.4' y='13' width='3.6' height='6' rx='1' fill='currentColor' stroke='none'/>",
        ["divider"] = "<line x1='4' y1='12' x2='20' y2='12' stroke-dasharray='3 3'/>",
        ["image"] = "<rect x='3' y='5' width='18' height='14' rx='2'/><circle cx='8.5' cy='10' r='1.5' fill='currentColor' stroke='none'/><path d='M5 18l5-5 4 4 2-2 4 4'/>"
    };

    /// <summary>One child figure's parsed definition, computed result and render state.</summary>
    private sealed class FigureSlot
    {
        /// <summary>
        /// Set once when the slot is created; it is also the slot's key in _slots.
        /// </summary>
        public Guid FigureId { get; init; }
        /// <summary>
        /// Null when ChildFigures had no entity with this id when the slot was created; an existing
        /// slot is never looked up again.
        /// </summary>
        public EntityResponse? Entity { get; set; }
        /// <summary>
        /// Key of the request behind Result; null after a prompt result, which forces the next
        /// valid request to compute.
        /// </summary>
        public string? RequestKey { get; set; }
        public FigureComputeResult? Result { get; set; }
        /// <summary>
        /// True while a service compute is in flight; it drives the spinner in blocks and tiles.
        /// </summary>
        public bool Computing { get; set; }
        /// <summary>
        /// Incremented for each compute; only the compute holding the current value may store its
        /// result or clear Computing.
        /// </summary>
        public int ComputeToken { get; set; }
        public FigureGeometry? Geometry { get; set; }
        /// <summary>
        /// File and join key of the loaded geometry, kept even after a failed load so the same pair
        /// is not retried.
        /// </summary>
        public string? GeometryKey { get; set; }
        /// <summary>
        /// Part of the SVG cache key; each change to the result, geometry or definition bumps it so
        /// an older SVG is not reused.
        /// </summary>
        public int RenderVersion { get; set; }
        /// <summary>
        /// Never null: starts empty and is replaced by ParseSlotDefinition.
        /// </summary>
        public FigureDefinition Definition { get; set; } = new();
    }
}
