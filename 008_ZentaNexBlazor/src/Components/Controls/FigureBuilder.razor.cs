/*
 * Edits a figure definition that is stored as a property on the supplied entity, and shows a live
 * preview of it. On a change of entity, OnParametersSetAsync reloads the definition into _def,
 * applies any fixed data source, resolves the frame and file ids, loads the boundary GeoJSON and
 * computes. After that, each author action mutates _def, saves it through SaveDefinition and, when
 * the data request changes, calls ComputeAsync. ComputeAsync tags each request with _computeToken
 * so a slower, older response cannot overwrite a newer one. RenderCurrent turns the last result
 * plus live annotations into SVG. After each render, a lazily imported JS module either draws a
 * Leaflet map for real-map previews or handles SVG/PNG export.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Components.Dialogs;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using Renbetra.Figures;
using Renbetra.Figures.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;
using System.ComponentModel;
using Regular20 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20;
using Regular24 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size24;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Authoring workbench for a <c>datadoc:FigureDefinition</c>: pick a data source, choose columns
/// and a figure type, see a live preview, and save.
/// </summary>
public partial class FigureBuilder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Property URIs looked up on Entity. The definition URI holds the serialized figure, and the
    /// others hold the annotations that RenderCurrent draws as title, description, footnote,
    /// source, byline and alt text.
    /// </summary>
    private const string DefinitionUri = "https://datadocumentation.org/ns/datadoc#definition";
    private const string LabelUri = "https://datadocumentation.org/ns/datadoc#label";
    private const string DescriptionUri = "https://datadocumentation.org/ns/datadoc#description";
    private const string FootnoteUri = "https://datadocumentation.org/ns/datadoc#footnote";
    private const string SourceUri = "https://datadocumentation.org/ns/datadoc#source";
    private const string BylineUri = "https://datadocumentation.org/ns/datadoc#byline";
    private const string AltTextUri = "https://datadocumentation.org/ns/datadoc#altText";
    /// <summary>
    /// The same element id is passed to renderMap and to every destroyMap call, so a map drawn by
    /// SyncLeafletAsync can later be torn down by SetRepresentationAsync or DisposeAsync.
    /// </summary>
    private const string MapElementId = "fb-leaflet-map";

    /// <summary>
    /// The entity is edited in place: DefinitionProperty and SetAnnotation add missing properties
    /// to its Properties list and read existing ones from it.
    /// </summary>
    [Parameter, EditorRequired] public EntityResponse Entity { get; set; } = null!;
    [Parameter, EditorRequired] public Guid OrgId { get; set; }
    [Parameter, EditorRequired] public Guid CatalogRecordId { get; set; }
    /// <summary>A data source the figure is locked to; when set, the author cannot pick another.</summary>
    [Parameter] public FigureDataSource? FixedDataSource { get; set; }
    /// <summary>
    /// When true, edits are assigned straight onto the property values instead of going through
    /// EditService and History, and LabelChanged is not raised.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public EventCallback LabelChanged { get; set; }
    /// <summary>The license this organization holds (null when it has none). Surfaces the citation
    /// option or the edition's citation notice.</summary>
    [CascadingParameter] public DatasetsLicense? License { get; set; }

    /// <summary>
    /// The data service supplies data source frame and file ids, GeoJSON text, optional local file
    /// picking, and the figure computation itself.
    /// </summary>
    [Inject] private IFigureDataService FigureData { get; set; } = null!;
    [Inject] private ValueLabelCache ValueLabels { get; set; } = null!;
    [Inject] private MetadataContext MetadataContext { get; set; } = null!;
    [Inject] private IEditMetadataPropertyService EditService { get; set; } = null!;
    /// <summary>
    /// Executes the edit commands built by EditService, so each non-read-only change passes through
    /// a single command path.
    /// </summary>
    [Inject] private EditService History { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The working definition that every setter mutates; LoadDefinition replaces it with the
    /// entity's stored value, or with a new empty definition when none is stored.
    /// </summary>
    private FigureDefinition _def = new();
    /// <summary>
    /// The id of the entity whose definition is loaded; OnParametersSetAsync compares against it to
    /// tell a real navigation from a plain re-render.
    /// </summary>
    private Guid _loadedEntityId;
    /// <summary>
    /// The license in effect at the last RenderCurrent call; comparing it with License shows
    /// whether the preview still lacks a newly arrived citation.
    /// </summary>
    private DatasetsLicense? _renderedLicense;

    /// <summary>
    /// The JS module reference, null until imported. _exportModuleLoadAttempted stays true after a
    /// failed import, so the import is tried once and not on every render.
    /// </summary>
    private IJSObjectReference? _exportModule;
    private bool _exportModuleLoadAttempted;
    /// <summary>
    /// Tracks whether a Leaflet map currently occupies the map element, so the map is destroyed
    /// exactly when switching away or disposing.
    /// </summary>
    private bool _leafletActive;
    private string? _svg;
    /// <summary>
    /// True while the newest compute request is in flight; only the request holding the current
    /// token clears it.
    /// </summary>
    private bool _computing;
    private string? _statusMessage;
    private List<string> _geoProperties = [];
    /// <summary>
    /// Incremented at the start of every ComputeAsync call. A response is applied only if its
    /// captured token still equals this value. For example, requests 3 and 4 overlap; request 3
    /// returns last and is dropped.
    /// </summary>
    private int _computeToken;
    /// <summary>
    /// The last successful computation. Annotation, overlay and citation changes re-render from it
    /// without calling the service again.
    /// </summary>
    private FigureComputeResult? _lastResult;
    /// <summary>
    /// Polygons parsed from _geoText for the selected join property. _geoText keeps the raw file,
    /// so changing the join property re-parses without fetching the file again.
    /// </summary>
    private FigureGeometry? _geometry;
    private string? _geoText;
    private string? _geoStatus;

    /// <summary>
    /// True only when a data source is set and its entity id is not Guid.Empty; a source object
    /// holding an empty id counts as no source.
    /// </summary>
    private bool HasDataSource => _def.DataSource is { EntityId: var id } && id != Guid.Empty;
    private bool FrameResolved => _def.DataSource?.FrameId is not null;
    private bool IsMapType => FigureTypes.FamilyOf(_def.Type) == "map";

    /// <summary>Whether the chosen figure lets the author switch between a plain SVG map and a
    /// real Leaflet basemap. Only choropleth and symbol maps can sit on a tiled basemap.</summary>
    private bool SupportsRealMap => _def.Type is "choropleth" or "symbol";

    /// <summary>
    /// An unset Geo value is treated as Tiles, so Real must be chosen explicitly before a Leaflet
    /// map is shown.
    /// </summary>
    private MapRepresentation Representation => _def.Geo ?? MapRepresentation.Tiles;

    /// <summary>Whether the preview should be the Leaflet map rather than the server SVG.</summary>
    private bool ShowLeaflet =>
        SupportsRealMap && Representation == MapRepresentation.Real
            && _geometry is { Features.Count: > 0 };

    /// <summary>
    /// OnParametersSetAsync can run many times for one entity, so the loading below runs only when
    /// the entity id differs from the one already loaded.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // OnParametersSet also fires when an ancestor re-renders and passes the same entity object
        // again (e.g. after an unrelated property edit); reloading on those would discard the
        // author's unsaved work, so only actual navigation to a different entity reloads.
        if (Entity.Id == _loadedEntityId)
        {
            // The license loads asynchronously after the page, so the first render can carry no
            // citation; re-render once it arrives instead of waiting for the next compute.
            if (License != _renderedLicense && _svg is not null)
                _svg = RenderCurrent(_lastResult);
            // Same entity: everything else is kept, including _def with any unsaved edits.
            return;
        }
        // The id is recorded before the awaits, so a re-render that arrives while loading is in
        // progress does not start a second load.
        _loadedEntityId = Entity.Id;

        // The order matters. The stored definition is loaded first so a fixed source can override
        // it. The frame and file ids must be resolved before ComputeAsync, which returns early
        // without them. The geometry must exist before rendering so map types can draw it.
        LoadDefinition();
        ApplyFixedDataSource();
        await LoadDataSourceAsync();
        await LoadGeoJsonAsync();
        await ComputeAsync();
    }

    /// <summary>
    /// Runs after every render because the map element and the JS module are only usable once
    /// rendering has happened.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_exportModule is null && !_exportModuleLoadAttempted)
        {
            // The flag is set before the await, so a render that completes during the import does
            // not start a second import.
            _exportModuleLoadAttempted = true;
            try { _exportModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZentaNex.Blazor/js/figureBuilder.js"); }
            catch (Exception ex) { Log.Error(ex, "FigureBuilder failed to load the export module"); }
        }
        // Called on every render so the Leaflet map follows each new result and each
        // representation switch.
        await SyncLeafletAsync();
    }

    /// <summary>Makes the on-screen map match the latest computation. Only while the Leaflet map
    /// is showing; otherwise an active map is torn down.</summary>
    private async Task SyncLeafletAsync()
    {
        if (_exportModule is null)
            return;

        // Needs both a Real-map preview with polygons and a map-shaped result; missing either one
        // falls through to tearing down any active map.
        if (ShowLeaflet && _lastResult?.Map is not null)
        {
            // renderMap is called again on every render while the map is shown, with the payload
            // rebuilt from the latest result. A failure is only logged, and _leafletActive keeps
            // its previous value.
            try { await _exportModule.InvokeAsync<bool>("renderMap", MapElementId, BuildMapPayload()); _leafletActive = true; }
            catch (Exception ex) { Log.Error(ex, "FigureBuilder Leaflet render failed"); }
            return;
        }

        // The map is destroyed only if one was drawn. A teardown error is ignored because the
        // element may already be gone, and the flag is cleared either way.
        if (_leafletActive)
        {
            try { await _exportModule.InvokeVoidAsync("destroyMap", MapElementId); }
            catch { /* the element may already be gone */ }
            _leafletActive = false;
        }
    }

    /// <summary>
    /// Joins the computed values to the loaded polygons by key for the Leaflet script. For example,
    /// results A=2 and B=8 give min 2 and max 8. A polygon C with no result gets value 0 and
    /// has=false, so it can be told apart from a real zero.
    /// </summary>
    private object BuildMapPayload()
    {
        var values = new Dictionary<string, double>();
        // Keys are trimmed here and on the polygon side, so " A" in the data matches "A" in the
        // GeoJSON. Two keys that are equal after trimming keep the later value.
        if (_lastResult?.Map is { } m)
            foreach (var fv in m.Features)
                values[fv.Key.Trim()] = fv.Value;
        // With no values the range falls back to 0..1, so the script never receives an empty or
        // zero-width range.
        var min = values.Count > 0 ? values.Values.Min() : 0d;
        var max = values.Count > 0 ? values.Values.Max() : 1d;

        // _geometry is non-null here because the only caller reaches this method through
        // ShowLeaflet, which requires at least one feature.
        var features = _geometry!.Features.Select(f =>
        {
            var k = f.Key.Trim();
            return new
            {
                value = values.TryGetValue(k, out var v) ? v : 0d,
                has = values.ContainsKey(k),
                rings = f.Rings
            };
        }).ToArray();

        // Only the symbol type sets the symbol flag; choropleth, the other real-map type, sends
        // false.
        return new { symbol = _def.Type == "symbol", min, max, features };
    }

    /// <summary>
    /// Switches between tile and real map previews. It saves and re-renders without recomputing,
    /// because the data request does not depend on the representation.
    /// </summary>
    private async Task SetRepresentationAsync(MapRepresentation rep)
    {
        if (Representation == rep)
            return;

        // An active map is destroyed before the switch. If Real is chosen again, the next
        // OnAfterRenderAsync draws a fresh map through SyncLeafletAsync.
        if (_leafletActive && _exportModule is not null)
        {
            try { await _exportModule.InvokeVoidAsync("destroyMap", MapElementId); }
            catch { /* already gone */ }
            _leafletActive = false;
        }

        _def.Geo = rep;
        SaveDefinition();
        StateHasChanged();
    }

    /// <summary>
    /// Finds the definition property by URI. If it is missing, one is added to Entity.Properties,
    /// so the first read on a bare entity also creates the property and later reads find that same
    /// object.
    /// </summary>
    private PropertyFigureDefinition DefinitionProperty =>
        Entity.Properties.Select(p => p.Value).OfType<PropertyFigureDefinition>().FirstOrDefault(p => p.Uri == DefinitionUri)
        ?? AddProperty(new PropertyFigureDefinition(DefinitionUri));

    private void LoadDefinition() => _def = DefinitionProperty.Value ?? new FigureDefinition();

    /// <summary>
    /// Wraps a new metaproperty in an EntityProperty with an empty Etag, marked user-editable,
    /// appends it to the entity and returns the metaproperty so callers can chain off it.
    /// </summary>
    private T AddProperty<T>(T property) where T : MetapropertyBase
    {
        Entity.Properties.Add(new EntityProperty { Etag = string.Empty, UserEditable = true, Value = property });
        return property;
    }

    /// <summary>
    /// A read-only builder assigns _def directly. Otherwise the assignment runs inside an
    /// EditPropertyValue command executed by History, so edits go through the normal edit path.
    /// </summary>
    private void SaveDefinition()
    {
        var prop = DefinitionProperty;
        if (ReadOnly)
            prop.Value = _def;
        else
            History.Execute(EditService.EditPropertyValue(Entity, prop, () => prop.Value = _def));
    }

    /// <summary>
    /// Pins the definition to FixedDataSource by copying its fields into a new FigureDataSource
    /// rather than sharing the parameter object. LoadDataSourceAsync mutates the source later, so
    /// sharing would change the caller's object.
    /// </summary>
    private void ApplyFixedDataSource()
    {
        var fixedSource = FixedDataSource;
        if (fixedSource is null)
            return;
        // A stored source with the same entity id is kept as is, along with its saved fields, and
        // no save is issued.
        if (_def.DataSource is not null && _def.DataSource.EntityId == fixedSource.EntityId)
            return;

        _def.DataSource = new FigureDataSource
        {
            EntityId = fixedSource.EntityId,
            ShapeUri = fixedSource.ShapeUri,
            RecordId = fixedSource.RecordId,
            FrameId = fixedSource.FrameId,
            FileId = fixedSource.FileId,
            Name = fixedSource.Name
        };
        SaveDefinition();
    }

    /// <summary>
    /// Fills in FrameId, FileId and the display name for the current source by mutating it in
    /// place. Nothing is saved here; callers save afterwards where needed.
    /// </summary>
    private async Task LoadDataSourceAsync()
    {
        var ds = _def.DataSource;
        if (ds is null || ds.EntityId == Guid.Empty)
            return;

        try
        {
            var info = await FigureData.LoadDataSourceAsync(OrgId, ds.RecordId, ds.EntityId);
            // ComputeAsync needs both of these ids; until they are set it clears the preview
            // instead of computing.
            ds.FrameId = info.FrameId;
            ds.FileId = info.FileId;
            // An empty name from the service keeps the name already stored on the source.
            if (!string.IsNullOrEmpty(info.Name))
                ds.Name = info.Name;
        }
        catch (Exception ex)
        {
            // On failure the ids keep whatever they held before, so a source that never resolved
            // stays unable to compute and shows this message.
            _statusMessage = "Could not load the data source.";
            Log.Error(ex, "FigureBuilder failed to load data source {FileId} in record {RecordId}", ds.EntityId, ds.RecordId);
        }
    }

    private async Task OpenDataSourceDialogAsync()
    {
        // Changing the source is blocked while a fixed source is set, even if the UI offers the
        // action.
        if (FixedDataSource is not null)
            return;

        var model = new EntityReferencePickerDialog.Model
        {
            OrgId = OrgId,
            Multiple = false,
            FieldLabel = "Data source",
            AllowedShapeUris = ["http://www.w3.org/ns/dcat#Distribution"],
            Selected = []
        };
        var picked = await ShowPickerAsync(model);
        if (picked?.FirstOrDefault() is { } ds)
            await SelectDataSourceAsync(ds.Id, ds.ShapeUri, ds.Name, ds.CatalogRecordId);
    }

    /// <summary>
    /// Roles, channel overrides and column labels all refer to columns of the previous source, so
    /// they are reset. Loading comes before saving so the saved definition carries the resolved
    /// frame and file ids.
    /// </summary>
    private async Task SelectDataSourceAsync(Guid id, string shapeUri, string name, Guid recordId)
    {
        _def.DataSource = new FigureDataSource { EntityId = id, ShapeUri = shapeUri, RecordId = recordId, Name = name };
        _def.Roles = new FigureRoleSelections();
        _def.Enc = new Dictionary<string, FigureChannelOverride>();
        _def.ColumnLabels = new Dictionary<string, string>();
        await LoadDataSourceAsync();
        SaveDefinition();
        await ComputeAsync();
    }

    /// <summary>
    /// Switching mode picks the first figure type of that mode, or keeps the current type when the
    /// mode lists none. Channel overrides are cleared, while role assignments are kept.
    /// </summary>
    private async Task SetModeAsync(AnalysisMode mode)
    {
        if (_def.Mode == mode)
            return;
        _def.Mode = mode;
        _def.Type = FigureTypes.FirstTypeForMode(mode) ?? _def.Type;
        _def.Enc = new Dictionary<string, FigureChannelOverride>();
        SaveDefinition();
        await ComputeAsync();
    }

    /// <summary>
    /// Overrides are keyed by channel ids that belong to the previous type, so they are cleared;
    /// role columns carry over to the new type.
    /// </summary>
    private async Task SetTypeAsync(string type)
    {
        if (_def.Type == type)
            return;
        _def.Type = type;
        _def.Enc = new Dictionary<string, FigureChannelOverride>();
        SaveDefinition();
        await ComputeAsync();
    }

    /// <summary>Selects a family from the catalog tiles: the first of its variants.</summary>
    private async Task SetFamilyAsync(string familyId)
    {
        // Uses the current mode to choose among the family's variants. A family with no variant in
        // this mode changes nothing.
        var variant = FigureTypes.TypesForFamilyInMode(familyId, _def.Mode).Select(t => t.Id).FirstOrDefault();
        if (variant is not null)
            await SetTypeAsync(variant);
    }

    /// <summary>
    /// Open state of the mode dropdown; PickModeAsync closes it before applying the mode.
    /// </summary>
    private bool _modeMenuOpen;

    private string? CurrentFamily => FigureTypes.FamilyOf(_def.Type);
    /// <summary>
    /// With no known family for the current type, the empty family id is passed, and the resulting
    /// list is whatever FigureTypes returns for it.
    /// </summary>
    private List<FigureTypeInfo> VariantTypes =>
        FigureTypes.TypesForFamilyInMode(CurrentFamily ?? "", _def.Mode).ToList();

    private void ToggleModeMenu() => _modeMenuOpen = !_modeMenuOpen;
    private void CloseModeMenu() => _modeMenuOpen = false;

    private async Task PickModeAsync(AnalysisMode mode)
    {
        _modeMenuOpen = false;
        await SetModeAsync(mode);
    }

    /// <summary>
    /// The role sections shown depend on both mode and type. RoleSection.Key selects the list used
    /// in RoleNames, AddColumnToRole and RemoveFromRoleAsync.
    /// </summary>
    private IReadOnlyList<RoleSection> ModeRoles => FigureRequestBuilder.RolesForMode(_def.Mode, _def.Type);

    /// <summary>Columns currently assigned to a role, in chip order.</summary>
    private List<string> RoleNames(RoleSection role) => role.Key switch
    {
        "dims" => _def.Roles.Dims,
        "vars" => _def.Roles.Vars,
        "cvars" => _def.Roles.Cvars,
        "grp" => _def.Roles.Grp,
        "nodes" => _def.Roles.Nodes,
        "lat" => _def.Roles.Lat,
        "lon" => _def.Roles.Lon,
        "feature" => _def.Roles.Feature,
        "measures" => _def.Roles.Measures.Select(m => m.Column).ToList(),
        "weights" => _def.Roles.Weights.Select(m => m.Column).ToList(),
        _ => []
    };

    /// <summary>Assigned columns show their variable's human label (Comment/Label) with the
    /// machine name on hover — engineered names are rarely readable on their own, and an author
    /// should recognize Age, not cTTT0001. The name shows only when no label exists.</summary>
    private string ColumnDisplay(string name) =>
        _def.ColumnLabels.TryGetValue(name, out var l) && !string.IsNullOrWhiteSpace(l) ? l : name;

    /// <summary>
    /// Every aggregation value, in enum order, offered in the aggregation selector for measures and
    /// weights.
    /// </summary>
    private static readonly FigureAggregation[] AggOptions = Enum.GetValues<FigureAggregation>();

    /// <summary>
    /// Column picking needs a resolved frame; without one the dialog does not open. The picker is
    /// limited to the frame's columns and to numeric or categorical columns according to the role.
    /// </summary>
    private async Task OpenColumnPickerAsync(RoleSection role)
    {
        if (_def.DataSource?.FrameId is not { } frameId)
            return;

        var model = new EntityReferencePickerDialog.Model
        {
            OrgId = OrgId,
            Multiple = true,
            FieldLabel = role.Label,
            AllowedShapeUris = ["https://datadocumentation.org/ns/datadoc#DataColumn"],
            Selected = [],
            DataFrameId = frameId,
            CatalogRecordId = _def.DataSource?.RecordId,
            MeasureGroup = role.Numeric ? MeasureGroup.Numeric : MeasureGroup.Categorical
        };
        var picked = await ShowPickerAsync(model);
        // A cancelled dialog returns null and an empty selection returns no items; both leave the
        // roles and the preview untouched.
        if (picked is null or { Count: 0 })
            return;

        foreach (var ds in picked)
            AddColumnToRole(role, ds.Name, ds.Label ?? ds.Name);
        // A single save and recompute runs after all picked columns are added, not one per column.
        await RolesChangedAsync();
    }

    /// <summary>Adds a column to a role, skipping columns already in the role and keeping
    /// single-column roles to one column.</summary>
    private void AddColumnToRole(RoleSection role, string name, string label)
    {
        _def.ColumnLabels[name] = label;  // assigned columns show their Comment/Label, not their name
        // The label above is overwritten even for a column already in the role, while list roles
        // skip duplicates. For example, adding "age" twice to dims keeps one entry and the latest
        // label.
        switch (role.Key)
        {
            case "dims":
                if (!_def.Roles.Dims.Contains(name))
                    _def.Roles.Dims.Add(name);
                break;
            case "vars":
                if (!_def.Roles.Vars.Contains(name))
                    _def.Roles.Vars.Add(name);
                break;
            case "cvars":
                if (!_def.Roles.Cvars.Contains(name))
                    _def.Roles.Cvars.Add(name);
                break;
            case "grp":
                if (!_def.Roles.Grp.Contains(name))
                    _def.Roles.Grp.Add(name);
                break;
            case "nodes":
                if (!_def.Roles.Nodes.Contains(name))
                    _def.Roles.Nodes.Add(name);
                break;
            // Lat, lon and feature hold at most one column; a new pick replaces the old one. If
            // the multi-select dialog returns x then y for lat, only y remains.
            case "lat":
                _def.Roles.Lat.Clear();
                _def.Roles.Lat.Add(name);
                break;
            case "lon":
                _def.Roles.Lon.Clear();
                _def.Roles.Lon.Add(name);
                break;
            case "feature":
                _def.Roles.Feature.Clear();
                _def.Roles.Feature.Add(name);
                break;
            // New measures start with Avg and new weights with Sum. Existing entries keep their
            // aggregation because duplicates are skipped.
            case "measures":
                if (_def.Roles.Measures.All(m => m.Column != name))
                    _def.Roles.Measures.Add(new FigureMeasure { Column = name, Agg = FigureAggregation.Avg });
                break;
            case "weights":
                if (_def.Roles.Weights.All(m => m.Column != name))
                    _def.Roles.Weights.Add(new FigureMeasure { Column = name, Agg = FigureAggregation.Sum });
                break;
        }
    }

    /// <summary>
    /// Removes every entry for the column. A name that is not in the role leaves the lists
    /// unchanged but still triggers a save and recompute.
    /// </summary>
    private async Task RemoveFromRoleAsync(RoleSection role, string name)
    {
        switch (role.Key)
        {
            case "dims": _def.Roles.Dims.Remove(name); break;
            case "vars": _def.Roles.Vars.Remove(name); break;
            case "cvars": _def.Roles.Cvars.Remove(name); break;
            case "grp": _def.Roles.Grp.Remove(name); break;
            case "nodes": _def.Roles.Nodes.Remove(name); break;
            case "lat": _def.Roles.Lat.Remove(name); break;
            case "lon": _def.Roles.Lon.Remove(name); break;
            case "feature": _def.Roles.Feature.Remove(name); break;
            case "measures": _def.Roles.Measures.RemoveAll(m => m.Column == name); break;
            case "weights": _def.Roles.Weights.RemoveAll(m => m.Column == name); break;
        }
        await RolesChangedAsync();
    }

    /// <summary>
    /// Any role other than "weights" reads from the measures list. A column with no entry reports
    /// Avg, the same default a new measure gets.
    /// </summary>
    private FigureAggregation AggFor(RoleSection role, string name)
    {
        var list = role.Key == "weights" ? _def.Roles.Weights : _def.Roles.Measures;
        return list.FirstOrDefault(m => m.Column == name)?.Agg ?? FigureAggregation.Avg;
    }

    private async Task SetAggAsync(RoleSection role, string name, FigureAggregation agg)
    {
        var list = role.Key == "weights" ? _def.Roles.Weights : _def.Roles.Measures;
        // Nothing is saved or recomputed when the column is absent or already has this
        // aggregation.
        if (list.FirstOrDefault(m => m.Column == name) is { } m && m.Agg != agg)
        {
            m.Agg = agg;
            await RolesChangedAsync();
        }
    }

    /// <summary>
    /// Saving before computing means the stored definition always matches the request being
    /// computed, even if the computation fails.
    /// </summary>
    private async Task RolesChangedAsync()
    {
        SaveDefinition();
        await ComputeAsync();
    }

    private IReadOnlyList<FigureRequestBuilder.ChannelInfo> MappingChannels =>
        FigureRequestBuilder.ChannelsForType(_def.Mode, _def.Type);

    private IReadOnlyList<(string Column, string Variable)> ChannelChoices(FigureRequestBuilder.ChannelInfo ch) =>
        FigureRequestBuilder.PoolVariables(_def, ch.Pool);

    /// <summary>
    /// Resolves every channel of the definition on each call and returns this channel's columns, or
    /// a new empty list when the channel resolves to nothing.
    /// </summary>
    private List<string> ResolvedChannel(string channelId) =>
        FigureRequestBuilder.ResolveChannels(_def).TryGetValue(channelId, out var l) ? l : [];

    // Single-variable select: "Auto", a concrete variable, or None (the channel is omitted).
    private const string AutoToken = "__auto__";
    private const string NoneToken = "__none__";

    /// <summary>
    /// A Cleared override reports NoneToken before its VariableId is considered. An override with
    /// neither flag nor variable reports AutoToken.
    /// </summary>
    private string ChannelSingleValue(string channelId)
    {
        if (_def.Enc.TryGetValue(channelId, out var o))
            return o.Cleared ? NoneToken : (o.VariableId ?? AutoToken);
        return AutoToken;
    }

    private string ResolvedChannelHint(string channelId)
    {
        var resolved = ResolvedChannel(channelId);
        // Shows the resolved columns by their labels, for example "Age, Income", or "none" when
        // nothing resolves.
        return resolved.Count == 0 ? "none" : string.Join(", ", resolved.Select(ColumnDisplay));
    }

    /// <summary>
    /// Auto removes the override so the channel resolves on its own; None and concrete values
    /// replace any previous override completely.
    /// </summary>
    private async Task SetChannelSingleAsync(string channelId, string value)
    {
        if (value == AutoToken)
            _def.Enc.Remove(channelId);
        else if (value == NoneToken)
            _def.Enc[channelId] = new FigureChannelOverride { Cleared = true };
        else
            _def.Enc[channelId] = new FigureChannelOverride { VariableId = value };
        await RolesChangedAsync();
    }

    private bool ChannelHasVar(string channelId, string name) =>
        ResolvedChannel(channelId).Contains(name);

    /// <summary>Toggles one shared variable on or off for a multi channel. The first toggle
    /// materializes the channel override from the current resolved value, so the author starts
    /// from what the preview shows.</summary>
    private async Task ToggleChannelMultiAsync(string channelId, string name, bool on)
    {
        // An existing VariableIds list is copied, so the stored override is never edited in place.
        // Without one, the list starts from the resolved columns. For example, resolved [a, b]
        // with c toggled on becomes the override [a, b, c]; toggling a off then gives [b, c].
        var list = _def.Enc.TryGetValue(channelId, out var o) && o.VariableIds is { } ids
            ? new List<string>(ids)
            : ResolvedChannel(channelId);
        if (on)
        {
            if (!list.Contains(name))
                list.Add(name);
        }
        else
            list.Remove(name);
        // The override is always rewritten, even when the toggle changed nothing. Removing the
        // last variable stores an empty list rather than falling back to Auto.
        _def.Enc[channelId] = new FigureChannelOverride { VariableIds = list };
        await RolesChangedAsync();
    }

    /// <summary>
    /// Only these two types expose the extra options (bins and clusters).
    /// </summary>
    private bool HasOptions => _def.Type is "histogram" or "cluster-scatter";

    /// <summary>
    /// Input that parses is clamped to 2..100, so "150" becomes 100 and "1" becomes 2. Empty or
    /// non-numeric input sets Bins to null.
    /// </summary>
    private async Task SetBinsAsync(string? value)
    {
        int? bins = int.TryParse(value, out var b) ? Math.Clamp(b, 2, 100) : null;
        if (_def.Options.Bins == bins)
            return;
        _def.Options.Bins = bins;
        await RolesChangedAsync();
    }

    /// <summary>
    /// The normal overlay only changes drawing, so the last result is re-rendered without calling
    /// the service.
    /// </summary>
    private void SetNormalOverlay(bool on)
    {
        if (_def.Options.NormalOverlay == on)
            return;
        _def.Options.NormalOverlay = on;
        SaveDefinition();
        _svg = RenderCurrent(_lastResult);
        StateHasChanged();
    }

    private void SetShowCitation(bool on)
    {
        // Ignored unless the license makes the citation optional; otherwise the citation is
        // decided by FigureCitations alone.
        if (_def.Options.ShowCitation == on || !FigureCitations.IsOptional(License))
            return;
        _def.Options.ShowCitation = on;
        SaveDefinition();
        _svg = RenderCurrent(_lastResult);
        StateHasChanged();
    }

    /// <summary>
    /// Unlike bins, unparseable input is ignored here rather than clearing the value. Parsed values
    /// are clamped to 2..8, so "12" gives 8.
    /// </summary>
    private async Task SetClusterCountAsync(string? value)
    {
        if (!int.TryParse(value, out var k))
            return;
        k = Math.Clamp(k, 2, 8);
        if (_def.Options.ClusterCount == k)
            return;
        _def.Options.ClusterCount = k;
        await RolesChangedAsync();
    }

    /// <summary>Picks the column whose survey weights compute this figure.</summary>
    private async Task OpenWeightPickerAsync()
    {
        // Requires a resolved frame, like the column picker, and offers only numeric columns.
        if (_def.DataSource?.FrameId is not { } frameId)
            return;

        var model = new EntityReferencePickerDialog.Model
        {
            OrgId = OrgId,
            Multiple = false,
            FieldLabel = "Survey weight",
            AllowedShapeUris = ["https://datadocumentation.org/ns/datadoc#DataColumn"],
            Selected = [],
            DataFrameId = frameId,
            CatalogRecordId = _def.DataSource?.RecordId,
            MeasureGroup = MeasureGroup.Numeric
        };
        var picked = await ShowPickerAsync(model);
        if (picked?.FirstOrDefault() is { } ds)
        {
            // The label is recorded so the weight column displays by its label, like role columns
            // do.
            _def.ColumnLabels[ds.Name] = ds.Label ?? ds.Name;
            _def.WeightVar = ds.Name;
            await RolesChangedAsync();
        }
    }

    /// <summary>
    /// A stored weight column applies only to types that support weighting; the column stays in the
    /// definition when the author switches to a type that does not.
    /// </summary>
    private bool IsWeighted => _def.WeightVar is not null && FigureTypes.SupportsWeighting(_def.Type);

    private async Task ClearWeightAsync()
    {
        // No save or recompute when no weight is set.
        if (_def.WeightVar is null)
            return;
        _def.WeightVar = null;
        await RolesChangedAsync();
    }

    /// <summary>Picks a region-polygon GeoJSON file for a map figure — a repository
    /// distribution, or a local file when the data service supports picking one.</summary>
    private async Task OpenGeoJsonPickerAsync()
    {
        // When local picking is available, the repository dialog is never shown. A locally picked
        // file is recorded against this component's CatalogRecordId.
        if (FigureData.CanPickLocalGeoJson)
        {
            try
            {
                var pick = await FigureData.PickLocalGeoJsonAsync();
                if (pick is not null)
                    await SelectGeoJsonAsync(pick.FileId, CatalogRecordId, pick.Name);
            }
            catch (Exception ex)
            {
                // An InvalidOperationException message is shown to the author as is; any other
                // error shows a generic message.
                _geoStatus = ex is InvalidOperationException ? ex.Message : "Could not open the GeoJSON file.";
                Log.Error(ex, "FigureBuilder local GeoJSON pick failed");
                StateHasChanged();
            }
            return;
        }
        var model = new EntityReferencePickerDialog.Model
        {
            OrgId = OrgId,
            Multiple = false,
            FieldLabel = "GeoJSON boundary file",
            AllowedShapeUris = ["http://www.w3.org/ns/dcat#Distribution"],
            Selected = []
        };
        var picked = await ShowPickerAsync(model);
        if (picked?.FirstOrDefault() is { } ds)
            await SelectGeoJsonAsync(ds.Id, ds.CatalogRecordId, ds.Name);
    }

    /// <summary>
    /// The join property is cleared so LoadGeoJsonAsync defaults it to the new file's first
    /// property. The file loads before saving, so the saved definition includes that default.
    /// </summary>
    private async Task SelectGeoJsonAsync(Guid fileId, Guid recordId, string? name)
    {
        _def.GeoJsonFileId = fileId;
        _def.GeoJsonRecordId = recordId;
        _def.GeoJsonName = name;
        _def.GeoJoinProperty = null;
        await LoadGeoJsonAsync();
        SaveDefinition();
        await ComputeAsync();
    }

    /// <summary>Loads the boundary file and its property names; the selected join property's
    /// polygons become the geometry the backend joins frame rows against.</summary>
    private async Task LoadGeoJsonAsync()
    {
        // All derived map state is reset first, so a missing id or a failed load leaves no
        // geometry from a previous file.
        _geometry = null;
        _geoProperties = [];
        _geoText = null;
        _geoStatus = null;
        if (_def.GeoJsonFileId is not { } fileId || _def.GeoJsonRecordId is not { } recordId)
            return;

        try
        {
            var text = await FigureData.LoadGeoJsonTextAsync(OrgId, recordId, fileId);
            _geoText = text;
            _geoProperties = GeoJsonParser.PropertyNames(text);
            // A saved join property is kept; only an empty one falls back to the file's first
            // property name.
            if (string.IsNullOrEmpty(_def.GeoJoinProperty) && _geoProperties.Count > 0)
                _def.GeoJoinProperty = _geoProperties[0];
            RebuildGeometry();
        }
        catch (Exception ex)
        {
            _geoStatus = "Could not load the GeoJSON file.";
            Log.Error(ex, "FigureBuilder failed to load GeoJSON {FileId}", fileId);
        }
    }

    /// <summary>Re-derives the join geometry from the loaded text and the selected property —
    /// done whenever either changes, without re-fetching the frame.</summary>
    private void RebuildGeometry()
    {
        // Either the file text or a join property is missing, so there is nothing to join against.
        if (_geoText is null || string.IsNullOrEmpty(_def.GeoJoinProperty))
        {
            _geometry = null;
            return;
        }
        try
        {
            _geometry = GeoJsonParser.Parse(_geoText, _def.GeoJoinProperty);
            // A parse that yields no polygons is kept as an empty geometry with a hint.
            // ShowLeaflet then stays false and the real map is not drawn.
            _geoStatus = _geometry.Features.Count == 0
                ? "No polygons matched; check the join property."
                : null;
        }
        catch (Exception ex)
        {
            _geometry = null;
            _geoStatus = "Could not parse the GeoJSON file.";
            Log.Error(ex, "FigureBuilder failed to parse GeoJSON");
        }
    }

    /// <summary>
    /// Re-parses the already loaded text; unlike SelectGeoJsonAsync, it does not fetch the file
    /// again.
    /// </summary>
    private async Task SetJoinPropertyAsync(string property)
    {
        _def.GeoJoinProperty = property;
        RebuildGeometry();
        SaveDefinition();
        await ComputeAsync();
    }

    /// <summary>
    /// Opens the shared reference picker as a modal dialog with the model as its content. Returns
    /// null when cancelled, otherwise the selected items.
    /// </summary>
    private async Task<List<EntityReferenceItem>?> ShowPickerAsync(EntityReferencePickerDialog.Model model)
    {
        var options = new DialogOptions
        {
            Class = "lib-dialog",
            Modal = true,
            Width = "560px",
            Parameters = { ["Content"] = model }
        };
        var result = await DialogService.ShowDialogAsync<EntityReferencePickerDialog>(options);
        return result.Cancelled ? null : result.GetValue<List<EntityReferenceItem>>();
    }

    private string GetAnnotation(string uri)
    {
        // Takes the first property with the URI, whatever its type. Types other than plain or
        // language strings read as an empty string.
        var value = Entity.Properties.Select(x => x.Value).FirstOrDefault(x => x.Uri == uri);
        return value switch
        {
            PropertyString s => s.Value ?? "",
            PropertyLangStringCollection l => l.Values?.Values.FirstOrDefault() ?? "",
            _ => ""
        };
    }

    /// <summary>
    /// Writes a title or other annotation, creating the property if needed, then re-renders the
    /// preview from the last result without recomputing.
    /// </summary>
    private void SetAnnotation(string uri, bool lang, string value)
    {
        if (lang)
        {
            var prop = Entity.Properties.Select(p => p.Value)
                .OfType<PropertyLangStringCollection>()
                .FirstOrDefault(p => p.Uri == uri)
               ?? AddProperty(new PropertyLangStringCollection(uri));
            // The language values are copied into a new dictionary, so the edit command receives a
            // new value instead of a mutation of the current one. An empty string removes the "en"
            // entry.
            var d = prop.Values is not null ? new Dictionary<string, string>(prop.Values) : [];
            if (string.IsNullOrEmpty(value)) d.Remove("en"); else d["en"] = value;
            if (ReadOnly)
                prop.Values = d;
            else
                History.Execute(EditService.EditPropertyLangStringCollection(Entity, prop, d));
        }
        else
        {
            var prop = Entity.Properties.Select(p => p.Value).OfType<PropertyString>().FirstOrDefault(p => p.Uri == uri)
                ?? AddProperty(new PropertyString(uri));
            if (ReadOnly)
                prop.Value = value;
            else
                History.Execute(EditService.EditPropertyString(Entity, prop, value));
        }
        _svg = RenderCurrent(_lastResult);
        StateHasChanged();
        // Only title edits raise LabelChanged, and not while read-only. The callback is not
        // awaited.
        if (uri == LabelUri && !ReadOnly)
            _ = LabelChanged.InvokeAsync();
    }

    /// <summary>
    /// Annotations are read fresh from the entity on every render, so edits show up without
    /// changing _def.
    /// </summary>
    private FigureAnnotations CurrentAnnotations() => new()
    {
        Title = GetAnnotation(LabelUri),
        Description = GetAnnotation(DescriptionUri),
        Footnote = GetAnnotation(FootnoteUri),
        Source = GetAnnotation(SourceUri),
        Byline = GetAnnotation(BylineUri),
        Alt = GetAnnotation(AltTextUri)
    };

    /// <summary>
    /// Computes the figure for the current definition and stores the result and its SVG. It can be
    /// re-entered while a previous call is still awaiting, and the token decides which call's
    /// result is kept.
    /// </summary>
    private async Task ComputeAsync()
    {
        var token = ++_computeToken;
        _statusMessage = null;

        var ds = _def.DataSource;
        // With no resolved file or frame, the preview and result are cleared and nothing is sent
        // to the service.
        if (ds?.FileId is not { } fileId || ds.FrameId is null)
        {
            _lastResult = null;
            _svg = null;
            _computing = false;
            return;
        }

        // A null request means the assigned roles cannot form this figure type. A placeholder
        // figure asking for variables is rendered instead of calling the service.
        var request = FigureRequestBuilder.Build(_def);
        if (request is null)
        {
            _lastResult = null;
            _svg = RenderCurrent(FigureComputeResult.Failed(_def.Type, "Pick variables to build this figure."));
            _computing = false;
            return;
        }

        // Coded values show as their labels.
        await FigureRequestValueLabels.ApplyAsync(ValueLabels, OrgId, ds, request);

        // The busy state and a render are triggered only after value labels are applied, right
        // before the service call.
        _computing = true;
        StateHasChanged();
        try
        {
            var result = await FigureData.ComputeAsync(OrgId, ds.RecordId, fileId, request);
            // A newer call has started since this one, so this result is discarded. The finally
            // block still runs.
            if (token != _computeToken)
                return;
            _lastResult = result;
            _svg = RenderCurrent(result);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer request; its computation produces the rendering.
            if (token == _computeToken && _lastResult is null)
                _svg = RenderCurrent(FigureComputeResult.Failed(_def.Type, "The computation was interrupted. Change a setting to try again."));
        }
        catch (Exception ex)
        {
            // Any other failure replaces the preview with an error figure but keeps _lastResult,
            // so later annotation edits re-render the older result.
            Log.Error(ex, "FigureBuilder compute failed for type {Type}", _def.Type);
            _svg = RenderCurrent(FigureComputeResult.Failed(_def.Type, "Could not compute this figure."));
        }
        finally
        {
            // Only the newest request clears the busy flag; a stale request finishing first leaves
            // the newer one shown as running.
            if (token == _computeToken)
                _computing = false;
            StateHasChanged();
        }
    }

    /// <summary>Renders a result with the live annotations, weighting and citation.</summary>
    private string RenderCurrent(FigureComputeResult? result)
    {
        // The license is recorded here so OnParametersSetAsync can detect one that arrives after
        // this render. Geometry is passed only for map-family types.
        _renderedLicense = License;
        return FigureRenderer.Render(new FigureRenderInput
        {
            Definition = _def,
            Data = result,
            Annotations = CurrentAnnotations(),
            Weighted = IsWeighted,
            WeightLabel = _def.WeightVar,
            Geometry = IsMapType ? _geometry : null,
            Citation = FigureCitations.For(License, _def)
        });
    }

    /// <summary>File-name base for an export: the figure's title, or plain "figure".</summary>
    private string ExportBaseName()
    {
        // The title is used as it stands for the file name; a blank or whitespace title falls back
        // to "figure".
        var title = GetAnnotation(LabelUri);
        return string.IsNullOrWhiteSpace(title) ? "figure" : title;
    }

    private async Task DownloadSvgAsync()
    {
        // No export happens without a rendered preview or the JS module, for example before the
        // first compute or after a failed import.
        if (string.IsNullOrEmpty(_svg) || _exportModule is null)
            return;
        await _exportModule.InvokeVoidAsync("downloadSvg", _svg, ExportBaseName() + ".svg");
    }

    private async Task DownloadPngAsync()
    {
        if (string.IsNullOrEmpty(_svg) || _exportModule is null)
            return;
        // The trailing 2 is passed to the script as the PNG scale argument, the same value
        // CopyPngAsync uses.
        await _exportModule.InvokeVoidAsync("downloadPng", _svg, ExportBaseName() + ".png", 2);
    }

    private async Task CopyPngAsync()
    {
        if (string.IsNullOrEmpty(_svg) || _exportModule is null)
            return;
        try
        {
            // A false return means the browser cannot copy images; the status message says so
            // instead of reporting an error.
            var ok = await _exportModule.InvokeAsync<bool>("copyPng", _svg, 2);
            _statusMessage = ok ? null : "Copying images is not supported in this browser.";
        }
        catch (Exception ex)
        {
            _statusMessage = "Could not copy the figure.";
            Log.Error(ex, "FigureBuilder copy-to-clipboard failed");
        }
        StateHasChanged();
    }

    /// <summary>
    /// Tears down any Leaflet map before disposing the module that owns it. JSDisconnectedException
    /// is swallowed because JS calls cannot succeed once the connection is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_exportModule is not null)
        {
            try
            {
                if (_leafletActive)
                {
                    try { await _exportModule.InvokeVoidAsync("destroyMap", MapElementId); }
                    catch (JSException) { /* the element may already be gone */ }
                }
                await _exportModule.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            _leafletActive = false;
            _exportModule = null;
        }
    }

    /// <summary>
    /// Maps a family icon key to a 24-pixel icon. Unknown keys get the vertical bar icon; "point"
    /// and "cluster" share the scatter icon.
    /// </summary>
    private static Icon FamilyIcon(string iconKey) => iconKey switch
    {
        "column" => new Regular24.DataBarVertical(),
        "bar" => new Regular24.DataBarHorizontal(),
        "line" => new Regular24.DataLine(),
        "dist" => new Regular24.DataHistogram(),
        "point" => new Regular24.DataScatter(),
        "compare" => new Regular24.ArrowSort(),
        "part" => new Regular24.DataPie(),
        "matrix" => new Regular24.Grid(),
        "stats" => new Regular24.MathFormula(),
        "network" => new Regular24.Share(),
        "metrics" => new Regular24.Flowchart(),
        "map" => new Regular24.Map(),
        "table" => new Regular24.Table(),
        "summary" => new Regular24.DocumentTable(),
        "trend" => new Regular24.DataTrending(),
        "ineq" => new Regular24.DataArea(),
        "quantile" => new Regular24.DataWhisker(),
        "pca" => new Regular24.Beaker(),
        "cluster" => new Regular24.DataScatter(),
        "spatial" => new Regular24.Globe(),
        _ => new Regular24.DataBarVertical()
    };

    /// <summary>
    /// Mode icons use the 20-pixel set; any mode not listed falls back to the vertical bar icon.
    /// </summary>
    private static Icon ModeIcon(AnalysisMode mode) => mode switch
    {
        AnalysisMode.Tab => new Regular20.DataBarVertical(),
        AnalysisMode.Rel => new Regular20.DataScatter(),
        AnalysisMode.Net => new Regular20.Share(),
        AnalysisMode.Trend => new Regular20.DataTrending(),
        AnalysisMode.Ineq => new Regular20.DataArea(),
        AnalysisMode.Multi => new Regular20.DataPie(),
        AnalysisMode.Spatial => new Regular20.Map(),
        _ => new Regular20.DataBarVertical()
    };
}
