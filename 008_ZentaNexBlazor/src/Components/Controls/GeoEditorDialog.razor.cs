/*
 * Provides a dialog component that edits one geographic area in four modes: place search, bounding
 * box, single point and pasted GeoJSON. Every input writes straight into Content.Area, so the
 * caller's GeoArea object changes as the user edits. OnInitializedAsync loads the recent-places
 * list or the GeoJSON status. After the first render, the map is created in JavaScript with a
 * DotNetObjectReference so that map clicks can call back into OnMapPick. Each edit path (mode
 * switch, number field, place choice, GeoJSON text, map click) updates Area and then calls
 * RenderMapAsync, which does nothing until the map has reported ready. Save closes the dialog with
 * Area as its result, and DisposeAsync tears down the map and releases the reference.
 */
using System.Linq.Expressions;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZentaNex.Blazor.Components.Controls;

public class GeoEditorDialog : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public GeoEditorModel Content { get; set; } = default!;

    [CascadingParameter]
    public IDialogInstance Dialog { get; set; } = default!;

    [Inject]
    private IGazetteerService Gazetteer { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Each tuple's mode string is what gets stored in Area.Mode and compared throughout the class;
    /// the label is the button text, and the array order is the button order.
    /// </summary>
    private static readonly (string mode, string label)[] Modes =
    {
        ("place", "Place"),
        ("bbox", "Box"),
        ("point", "Point"),
        ("geojson", "GeoJSON"),
    };

    /// <summary>
    /// Each instance gets its own id, so two open editors never share a map element; the same id
    /// keys every geoControl call.
    /// </summary>
    private readonly string _mapId = "geomap-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Created in OnInitializedAsync, handed to JavaScript in geoControl.init, and disposed in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<GeoEditorDialog>? _ref;
    /// <summary>
    /// Stays false until geoControl.init returns true; it gates both RenderMapAsync and the destroy
    /// call.
    /// </summary>
    private bool _mapReady;

    private string _query = string.Empty;
    private List<GazetteerPlace> _results = new();
    private bool _searching;
    /// <summary>
    /// Each SearchAsync call takes the next number, and a finished call applies its results only if
    /// no newer call has started. For example, typing "Par" then "Paris" gives versions 1 and 2;
    /// when version 1's results arrive, _searchVersion is already 2, so they are dropped.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// True when _results holds recent places rather than query matches; it picks the empty-list
    /// text and shows the "Recent" header.
    /// </summary>
    private bool _isRecentView;
    private string _geoJsonStatus = "Paste a GeoJSON geometry, feature, or feature collection.";
    private bool _geoJsonOk;

    private GeoArea Area => Content.Area;

    protected override async Task OnInitializedAsync()
    {
        _ref = DotNetObjectReference.Create(this);

        // Place mode opens on the recent list instead of running a search, since _query starts
        // empty.
        if (Area.Mode == "place")
        {
            var recent = await Gazetteer.GetRecentAsync();
            _results = recent.ToList();
            _isRecentView = true;
        }

        if (Area.Mode == "geojson")
        {
            UpdateGeoJsonStatus();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The map can only start after the first render, because the element with _mapId must
            // already exist in the DOM. The RenderMapAsync call that follows then draws whatever
            // area the dialog opened with.
            _mapReady = await JS.InvokeAsync<bool>("geoControl.init", _mapId, true, _ref);
            await RenderMapAsync();
        }
    }

    /// <summary>
    /// The render tree is built by hand with fixed sequence numbers per source position. The
    /// mode-button loop reuses 8 to 12 for every button, and each variable panel is wrapped in a
    /// region by its helper so its numbers do not clash with these.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-geoeditor");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "metaform-geoeditor-cols");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "metaform-geoeditor-left");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "metaform-geoeditor-modes");
        foreach (var (mode, label) in Modes)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "metaform-geoeditor-mode " + (Area.Mode == mode ? "active" : ""));
            // C# foreach creates a fresh mode variable on each pass, so every button's lambda
            // switches to its own mode.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetModeAsync(mode)));
            builder.AddContent(12, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Area.Mode == "place")
        {
            BuildPlacePanel(builder, 13);
        }
        else if (Area.Mode == "bbox")
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "metaform-geoeditor-grid");
            // Each field receives the current value to display, a setter that writes back into
            // Area, and an expression for ValueExpression.
            BuildNumberField(builder, 16, "North (lat)", Area.North, value => Area.North = value, () => Area.North);
            BuildNumberField(builder, 17, "South (lat)", Area.South, value => Area.South = value, () => Area.South);
            BuildNumberField(builder, 18, "West (lng)", Area.West, value => Area.West = value, () => Area.West);
            BuildNumberField(builder, 19, "East (lng)", Area.East, value => Area.East = value, () => Area.East);
            builder.CloseElement();
        }
        else if (Area.Mode == "point")
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "metaform-geoeditor-grid");
            BuildNumberField(builder, 22, "Latitude", Area.Lat, value => Area.Lat = value, () => Area.Lat);
            BuildNumberField(builder, 23, "Longitude", Area.Lng, value => Area.Lng = value, () => Area.Lng);
            builder.CloseElement();
            builder.AddMarkupContent(24, "<div class=\"metaform-geoeditor-hint\">Click the map to set the point.</div>");
        }
        else
        {
            // Any mode other than place, bbox or point falls through to the GeoJSON panel.
            BuildGeoJsonPanel(builder, 25);
        }
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "metaform-geoeditor-right");
        builder.AddMarkupContent(28, "<div class=\"metaform-datepop-microlabel\">Label</div>");
        builder.OpenComponent<FluentTextInput>(29);
        builder.AddComponentParameter(30, "Placeholder", "Name this area");
        builder.AddComponentParameter(31, "Style", "width: 100%; margin-bottom: 12px;");
        builder.AddComponentParameter(32, "Value", Area.Label);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Area.Label = value));
        builder.AddComponentParameter(34, "ValueExpression", (Expression<Func<string>>)(() => Area.Label));
        builder.CloseComponent();
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "metaform-geoeditor-map");
        builder.AddAttribute(37, "id", _mapId);
        builder.CloseElement();
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "metaform-geoeditor-summary");
        // The summary is recomputed from Area on every render, so it follows each edit.
        builder.AddContent(40, GeoFeatureMapper.Summary(Area));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "metaform-geoeditor-footer");
        builder.AddMarkupContent(43, "<span style=\"flex: 1; font-size: 11.5px; color: var(--neutral-foreground-hint);\">Spatial coverage in WGS 84 decimal degrees</span>");
        builder.OpenComponent<FluentButton>(44);
        builder.AddComponentParameter(45, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // IsEdit only changes the primary button's caption.
        builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(content => content.AddContent(48, Content.IsEdit ? "Update area" : "Add area")));
        builder.CloseComponent();
        builder.OpenComponent<FluentButton>(49);
        builder.AddComponentParameter(50, "Appearance", ButtonAppearance.Default);
        builder.AddComponentParameter(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddComponentParameter(52, "ChildContent", (RenderFragment)(content => content.AddContent(53, "Cancel")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The search box fires ValueChanged 200 ms after typing pauses, and each change reruns
    /// SearchAsync. The results area then shows one of three states: a spinner while searching, an
    /// empty message, or one button per place.
    /// </summary>
    private void BuildPlacePanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenComponent<FluentTextInput>(0);
        builder.AddComponentParameter(1, "TextInputType", TextInputType.Search);
        builder.AddComponentParameter(2, "Immediate", true);
        builder.AddComponentParameter(3, "ImmediateDelay", 200);
        builder.AddComponentParameter(4, "Placeholder", "Search places worldwide…");
        builder.AddComponentParameter(5, "Style", "width: 100%;");
        builder.AddComponentParameter(6, "Value", _query);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            _query = value;
            await SearchAsync();
        }));
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => _query));
        builder.CloseComponent();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "metaform-geoeditor-results");
        if (_searching)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "metaform-geoeditor-empty");
            builder.OpenComponent<FluentSpinner>(13);
            builder.AddComponentParameter(14, "Style", "width: 20px; height: 20px;");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_results.Count == 0)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "metaform-geoeditor-empty");
            builder.AddContent(17, _isRecentView ? "No recent places" : "No matching places");
            builder.CloseElement();
        }
        else
        {
            if (_isRecentView)
            {
                builder.AddMarkupContent(18, "<div class=\"metaform-datepop-microlabel\" style=\"padding: 4px 10px 6px;\">Recent</div>");
            }

            foreach (var place in _results)
            {
                // A row counts as selected when both the label and the kind match Area, so typing
                // a different label in the right-hand field removes the highlight.
                var selected = Area.Label == place.Name && Area.Kind == place.Kind;
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "type", "button");
                builder.AddAttribute(21, "class", "metaform-geoeditor-result " + (selected ? "selected" : ""));
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPlaceAsync(place)));
                builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Location>>(23);
                builder.AddComponentParameter(24, "Value", new Icons.Regular.Size16.Location());
                builder.AddComponentParameter(25, "Color", selected ? Color.Accent : Color.Neutral);
                builder.CloseComponent();
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "metaform-ref-body");
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "metaform-ref-name");
                builder.AddContent(30, place.Name);
                builder.CloseElement();
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "metaform-ref-kind");
                builder.AddContent(33, place.Kind);
                // Context is appended only when non-empty; for example, Kind "city" with Context
                // "France" renders "city, France", while an empty Context renders just "city".
                builder.AddContent(34, string.IsNullOrEmpty(place.Context) ? "" : ", " + place.Context);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The region gives each field its own numbering space starting at 0. A change writes the value
    /// through assign and then redraws the map, so the box or point on the map follows the typed
    /// numbers.
    /// </summary>
    private void BuildNumberField(RenderTreeBuilder builder, int sequence, string label, double? value,
        Action<double?> assign, Expression<Func<double?>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddMarkupContent(1, "<div class=\"metaform-datepop-microlabel\">" + label + "</div>");
        builder.OpenComponent<FluentNumberInput<double?>>(2);
        builder.AddComponentParameter(3, "Style", "width: 100%;");
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<double?>(this, async newValue =>
        {
            assign(newValue);
            await RenderMapAsync();
        }));
        builder.AddComponentParameter(6, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildGeoJsonPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<div class=\"metaform-datepop-microlabel\">GeoJSON geometry</div>");
        builder.OpenComponent<FluentTextArea>(1);
        builder.AddComponentParameter(2, "Height", "100px");
        builder.AddComponentParameter(3, "Style", "width: 100%; font-family: var(--font-monospace, monospace);");
        builder.AddComponentParameter(4, "Placeholder", "Paste a GeoJSON geometry, Feature, or FeatureCollection");
        builder.AddComponentParameter(5, "Value", Area.GeoJsonText);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            Area.GeoJsonText = value;
            await OnGeoJsonChangedAsync();
        }));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<string>>)(() => Area.GeoJsonText));
        builder.CloseComponent();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "metaform-geoeditor-hint " + (_geoJsonOk ? "ok" : ""));
        builder.AddContent(10, _geoJsonStatus);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Switching mode leaves the other coordinates in Area untouched. Entering place mode reruns
    /// the search with the current query (the recent list if it is blank), and entering GeoJSON
    /// mode refreshes the parse status before the map is redrawn.
    /// </summary>
    private async Task SetModeAsync(string mode)
    {
        Area.Mode = mode;
        if (mode == "place")
        {
            await SearchAsync();
        }
        if (mode == "geojson")
        {
            UpdateGeoJsonStatus();
        }
        await RenderMapAsync();
    }

    private async Task SearchAsync()
    {
        var version = ++_searchVersion;
        // A blank or whitespace query shows recent places without the spinner. The version check
        // still applies, so a slower earlier query cannot overwrite this list.
        if (string.IsNullOrWhiteSpace(_query))
        {
            var recent = await Gazetteer.GetRecentAsync();
            if (version != _searchVersion) return;
            _results = recent.ToList();
            _isRecentView = true;
            _searching = false;
            StateHasChanged();
            return;
        }

        // StateHasChanged is called here so the spinner renders before the await; the final render
        // happens only once results arrive.
        _searching = true;
        StateHasChanged();
        var result = await Gazetteer.SearchAsync(_query, 8);
        // A newer search has started, so this result is stale. Returning here leaves _searching
        // set for the newer call to clear.
        if (version != _searchVersion) return;
        _results = result.ToList();
        _isRecentView = false;
        _searching = false;
        StateHasChanged();
    }

    /// <summary>
    /// Picking a place forces place mode and copies its name and kind. A place with a bounding box
    /// clears the point, and one without a box clears all four box edges, so Area ends up holding
    /// only one shape.
    /// </summary>
    private async Task SelectPlaceAsync(GazetteerPlace place)
    {
        Area.Mode = "place";
        Area.Label = place.Name;
        Area.Kind = place.Kind;
        if (place.HasBbox)
        {
            Area.West = place.West;
            Area.South = place.South;
            Area.East = place.East;
            Area.North = place.North;
            Area.Lat = null;
            Area.Lng = null;
        }
        else
        {
            Area.Lat = place.Lat;
            Area.Lng = place.Lng;
            Area.West = Area.South = Area.East = Area.North = null;
        }

        // The place joins the recent list only after Area has been updated; the map is redrawn
        // last.
        await Gazetteer.AddRecentAsync(place);
        await RenderMapAsync();
    }

    private async Task OnGeoJsonChangedAsync()
    {
        UpdateGeoJsonStatus();
        await RenderMapAsync();
    }

    /// <summary>
    /// Blank text resets the status to the prompt. Otherwise, only the parse success and the
    /// coordinate count from TryParseGeoJson are used to build the message.
    /// </summary>
    private void UpdateGeoJsonStatus()
    {
        if (string.IsNullOrWhiteSpace(Area.GeoJsonText))
        {
            _geoJsonOk = false;
            _geoJsonStatus = "Paste a GeoJSON geometry, feature, or feature collection.";
            return;
        }

        var ok = GeoFeatureMapper.TryParseGeoJson(Area.GeoJsonText!, out _,
            out _, out var coords);
        _geoJsonOk = ok;
        _geoJsonStatus = ok ? $"Parsed geometry with {coords.Count} coordinates" : "Waiting for valid GeoJSON…";
    }

    /// <summary>
    /// Called from JavaScript through _ref when the map is clicked, and ignored outside point mode.
    /// Coordinates are rounded to five decimals, so 48.8566143 becomes 48.85661. StateHasChanged
    /// goes through InvokeAsync because this call comes from JavaScript, not from a Blazor event
    /// handler.
    /// </summary>
    [JSInvokable]
    public async Task OnMapPick(double lat, double lng)
    {
        if (Area.Mode != "point") return;
        Area.Lat = Math.Round(lat, 5);
        Area.Lng = Math.Round(lng, 5);
        await InvokeAsync(StateHasChanged);
        await RenderMapAsync();
    }

    /// <summary>
    /// Before init succeeds, this returns silently. After that, it sends the current area as
    /// converted by GeoFeatureMapper.ToJsGeometry.
    /// </summary>
    private async Task RenderMapAsync()
    {
        if (!_mapReady) return;
        await JS.InvokeVoidAsync("geoControl.render", _mapId, GeoFeatureMapper.ToJsGeometry(Area));
    }

    private async Task SaveAsync()
    {
        // The dialog result carries the same Area object that the inputs have been editing.
        await Dialog.CloseAsync(DialogResult<object>.Ok(Area));
    }

    private async Task CancelAsync()
    {
        await Dialog.CancelAsync();
    }

    /// <summary>
    /// Destroy is attempted only if the map was created. Any exception from it is swallowed, so
    /// _ref is still disposed afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_mapReady)
        {
            try { await JS.InvokeVoidAsync("geoControl.destroy", _mapId); }
            catch { }
        }

        _ref?.Dispose();
    }

    /// <summary>
    /// Area must be set at creation and is edited in place by the dialog; IsEdit only switches the
    /// save button's caption.
    /// </summary>
    public class GeoEditorModel
    {
        public required GeoArea Area { get; init; }
        public bool IsEdit { get; init; }
    }
}
