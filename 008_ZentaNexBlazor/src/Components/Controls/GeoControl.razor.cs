/*
 * Edits one GeoJSON Feature or an ordered list of them, depending on Multiple. Each feature is
 * shown as a row with a JavaScript map thumbnail, a label, a summary, and edit and remove buttons.
 * OnParametersSet copies the bound value into _items. Reorder, add, edit and remove change that
 * copy and then report it through ValueChanged or ValuesChanged. After every render,
 * OnAfterRenderAsync syncs the browser maps with _items. It uses _mapIds for element ids,
 * _initedIds for maps already created and _mapsDirty to decide when geometry is drawn again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GeoJSON.Text.Feature;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZentaNex.Blazor.Components.Controls;

public class GeoControl : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Working copy of the bound value. In single mode it holds zero or one feature. The actions
    /// change this list and then emit it, so the parent's list is never changed in place.
    /// </summary>
    private List<Feature> _items = new();

    // Stable id per Feature reference — used as the map element id.
    private readonly Dictionary<Feature, string> _mapIds = new(ReferenceEqualityComparer.Instance);

    // ---- facets ------------------------------------------------------------

    [Parameter] public bool Multiple { get; set; }
    [Parameter] public bool Required { get; set; }
    [Parameter] public string? FieldLabel { get; set; }

    /// <summary>Single-value: the one GeoJSON Feature (null = not set).</summary>
    [Parameter] public Feature? Value { get; set; }
    [Parameter] public EventCallback<Feature?> ValueChanged { get; set; }

    /// <summary>Array: the complete list, in order.</summary>
    [Parameter] public List<Feature>? Values { get; set; }
    [Parameter] public EventCallback<List<Feature>?> ValuesChanged { get; set; }

    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    /// <summary>
    /// Map ids for which geoControl.init returned true. Only these are passed to
    /// geoControl.destroy.
    /// </summary>
    private readonly HashSet<string> _initedIds = new();
    /// <summary>
    /// Starts true so the first render draws every map. It is set again whenever the items may have
    /// changed, and cleared at the end of each after-render pass.
    /// </summary>
    private bool _mapsDirty = true;

    /// <summary>
    /// Because the dictionary compares by reference, a distinct Feature object with the same
    /// content still gets its own fresh id.
    /// </summary>
    private string RowMapId(Feature feature)
    {
        if (!_mapIds.TryGetValue(feature, out var id))
        {
            id = "georow-" + Guid.NewGuid().ToString("N");
            _mapIds[feature] = id;
        }
        return id;
    }

    protected override void OnParametersSet()
    {
        // A null Values in multiple mode, or a null Value in single mode, gives an empty list.
        _items = Multiple
            ? (Values?.ToList() ?? new List<Feature>())
            : (Value != null ? new List<Feature> { Value } : new List<Feature>());
        // The parent may have passed different features, so every existing map gets its geometry
        // again.
        _mapsDirty = true;
    }

    /// <summary>
    /// Runs after the DOM holds the thumbnail spans. Stale maps are destroyed before new ones are
    /// created, so no id stays live for a row that is gone.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Tear down maps for features that were removed or replaced.
        var currentIds = new HashSet<string>(_items.Select(RowMapId));
        // The ToList snapshot allows removal from _initedIds inside the loop. A failing destroy is
        // ignored and the id is still dropped.
        foreach (var id in _initedIds.Where(id => !currentIds.Contains(id)).ToList())
        {
            try { await JS.InvokeVoidAsync("geoControl.destroy", id); } catch { }
            _initedIds.Remove(id);
        }
        // Prunes ids of features no longer listed, which keeps _mapIds from growing without bound.
        foreach (var feature in _mapIds.Keys.Where(f => !_items.Contains(f)).ToList())
            _mapIds.Remove(feature);

        foreach (var feature in _items)
        {
            var id = RowMapId(feature);
            var isNew = !_initedIds.Contains(id);

            if (isNew)
            {
                // When init fails, the id is not recorded, so the next render tries init again.
                if (!await JS.InvokeAsync<bool>("geoControl.init", id, false, null))
                    continue; // map assets missing — rows still show summaries
                _initedIds.Add(id);
            }

            // New maps always get their geometry. Maps that already exist are drawn again only
            // when _mapsDirty is set.
            if (isNew || _mapsDirty)
                await JS.InvokeVoidAsync("geoControl.render", id, GeoFeatureMapper.ToJsGeometry(feature));
        }

        _mapsDirty = false;
    }

    // ---- actions -----------------------------------------------------------

    private async Task OnReorder(FluentSortableListEventArgs? args)
    {
        // Ignores a missing event, a drop in place, or a source index outside the list.
        if (args == null || args.OldIndex == args.NewIndex) return;
        if (args.OldIndex < 0 || args.OldIndex >= _items.Count) return;

        var moved = _items[args.OldIndex];
        _items.RemoveAt(args.OldIndex);
        // The clamp keeps the insert inside the shortened list. Example: with 3 items, moving
        // index 0 to NewIndex 5 leaves 2 items after removal, so the item is inserted at 2, the
        // end.
        _items.Insert(Math.Clamp(args.NewIndex, 0, _items.Count), moved);
        // Clearing the set makes every row count as new on the next render, so init and render run
        // again for each id.
        _initedIds.Clear();       // re-init maps in the new row positions
        _mapsDirty = true;
        await EmitAsync();
    }

    /// <summary>
    /// A null existing means add, and any other value means edit.
    /// </summary>
    private async Task OpenEditorAsync(Feature? existing)
    {
        var model = new GeoEditorDialog.GeoEditorModel
        {
            Area = existing != null ? GeoFeatureMapper.FromFeature(existing) : new GeoArea(),
            IsEdit = existing != null,
        };

        var options = new DialogOptions
        {
            Modal = true,
            Width = "820px",
            Parameters = { ["Content"] = model },
            Header =
            {
                Title = string.IsNullOrWhiteSpace(FieldLabel)
                    ? (existing == null ? "Add spatial coverage" : "Edit area")
                    : FieldLabel,
            },
            // The editor footer owns its buttons — suppress the dialog's.
            Footer =
            {
                PrimaryAction = { Visible = false },
                SecondaryAction = { Visible = false },
            },
        };

        var result = await DialogService.ShowDialogAsync<GeoEditorDialog>(options);
        // A cancelled dialog or a null result leaves the items unchanged.
        if (result.Cancelled || result.GetValue<GeoArea?>() is not { } area)
            return;

        var feature = GeoFeatureMapper.ToFeature(area);
        if (existing != null)
        {
            // Looks the row up by reference. If that feature is no longer in _items, the edited
            // result is discarded.
            var index = _items.FindIndex(f => ReferenceEquals(f, existing));
            if (index >= 0) _items[index] = feature;
        }
        else
        {
            // In single mode this branch is reached only from the add button, which is shown only
            // while the list is empty.
            _items.Add(feature);
        }
        _mapsDirty = true;
        await EmitAsync();
    }

    private async Task RemoveAsync(Feature feature)
    {
        // Removes by reference, so a different Feature with equal content stays.
        _items.RemoveAll(f => ReferenceEquals(f, feature));
        _mapsDirty = true;
        await EmitAsync();
    }

    private async Task EmitAsync()
    {
        // Multiple mode reports a fresh copy, or null when the list is empty. Single mode reports
        // the first item, or null.
        if (Multiple)
            await ValuesChanged.InvokeAsync(_items.Count == 0 ? null : _items.ToList());
        else
            await ValueChanged.InvokeAsync(_items.FirstOrDefault());
    }

    /// <summary>
    /// Tears down every map that init created. Errors are swallowed so that one failed call does
    /// not stop the rest.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var id in _initedIds)
        {
            try { await JS.InvokeVoidAsync("geoControl.destroy", id); } catch { }
        }
        _initedIds.Clear();
    }

    // ---- markup ------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-geo");

        // The sortable list is rendered only when there is at least one item.
        if (_items.Count > 0)
        {
            builder.OpenComponent<FluentSortableList<Feature>>(2);
            builder.AddComponentParameter(3, "Items", (IEnumerable<Feature>)_items);
            builder.AddComponentParameter(4, "Handle", true);
            builder.AddComponentParameter(5, "OnUpdate", EventCallback.Factory.Create<FluentSortableListEventArgs>(this, OnReorder));
            builder.AddComponentParameter(6, "Style", "--fluent-sortable-list-item-height: auto;");
            builder.AddComponentParameter(7, "ItemTemplate", (RenderFragment<Feature>)(feature => row =>
            {
                var area = GeoFeatureMapper.FromFeature(feature);

                row.OpenElement(8, "div");
                row.AddAttribute(9, "class", "metaform-geo-row");
                // Keying on the feature reference keeps each row's DOM element, and so its map,
                // with its feature when rows move.
                row.SetKey(feature);

                // The drag grip appears only for editable lists.
                if (Multiple && !MetadataReadOnly)
                {
                    row.OpenElement(10, "span");
                    row.AddAttribute(11, "class", "sortable-grab metaform-collection-grip");
                    row.AddAttribute(12, "title", "Drag to reorder");
                    AddIcon(row, 13, new Icons.Regular.Size20.ReOrderDotsVertical(), Color.Neutral);
                    row.CloseElement();
                }

                row.OpenElement(16, "span");
                row.AddAttribute(17, "class", "metaform-geo-thumb");
                // The same id that OnAfterRenderAsync passes to the map calls, which is how
                // JavaScript finds this span.
                row.AddAttribute(18, "id", RowMapId(feature));
                row.CloseElement();
                row.AddMarkupContent(19, " ");

                row.OpenElement(20, "div");
                row.AddAttribute(21, "class", "metaform-ref-body");
                row.OpenElement(22, "div");
                row.AddAttribute(23, "class", "metaform-ref-name");
                row.AddContent(24, string.IsNullOrWhiteSpace(area.Label) ? "Untitled area" : area.Label);
                row.CloseElement();
                row.AddMarkupContent(25, " ");
                row.OpenElement(26, "div");
                row.AddAttribute(27, "class", "metaform-geo-summary");
                row.AddContent(28, GeoFeatureMapper.Summary(area));
                row.CloseElement();
                row.CloseElement();

                if (!MetadataReadOnly)
                {
                    row.OpenElement(29, "button");
                    row.AddAttribute(30, "type", "button");
                    row.AddAttribute(31, "class", "metaform-ref-remove");
                    row.AddAttribute(32, "title", "Edit");
                    row.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(feature)));
                    AddIcon(row, 34, new Icons.Regular.Size16.Edit(), Color.Custom, "color: var(--neutral-foreground-hint);");
                    row.CloseElement();
                    row.AddMarkupContent(38, " ");

                    row.OpenElement(39, "button");
                    row.AddAttribute(40, "type", "button");
                    row.AddAttribute(41, "class", "metaform-ref-remove");
                    row.AddAttribute(42, "title", "Remove");
                    row.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(feature)));
                    AddIcon(row, 44, new Icons.Regular.Size16.Dismiss(), Color.Custom, "color: var(--neutral-foreground-hint);");
                    row.CloseElement();
                }

                row.CloseElement();
            }));
            builder.CloseComponent();
        }

        // Read-only mode has no add button and shows a placeholder only when nothing is set.
        if (MetadataReadOnly)
        {
            if (_items.Count == 0)
                builder.AddMarkupContent(48, "<div class=\"metaform-readonly-empty\">Not set</div>");
        }
        else if (Multiple || _items.Count == 0)
        {
            // Shown for every editable list, and in single mode only while no feature is set.
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "metaform-ref-add");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(null)));
            AddIcon(builder, 53, new Icons.Regular.Size16.Add(), Color.Custom, "color: var(--neutral-foreground-hint);");
            builder.AddMarkupContent(57, " Add area ");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Takes up to four sequence numbers, from sequence to sequence + 3, so callers leave that gap.
    /// For example, the icon at 34 has a style and uses 34 to 37, and the next number used is 38.
    /// </summary>
    private static void AddIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, Color color, string? style = null)
        where TIcon : Icon, new()
    {
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", icon);
        builder.AddComponentParameter(sequence + 2, "Color", color);
        if (style != null)
            builder.AddComponentParameter(sequence + 3, "Style", style);
        builder.CloseComponent();
    }
}
