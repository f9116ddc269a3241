/*
 * Renders an editable list of entity references and keeps it in step with the ids bound by the
 * parent. On each parameter set the ids are joined into a key, and only when that key differs from
 * the last one does ResolveAsync query the catalog and turn each id into a display item. An id
 * that is not found, or any id when the search throws, gets a placeholder. Opening the dialog,
 * removing a row and dragging a row each change the item list and then report the whole list
 * through ValueChanged. BuildRenderTree draws rows, grips, remove buttons and the add button from
 * that same list and the read-only flag.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Multi-valued reference editor: a mockup-shaped list (avatar block for people,
/// icon + stacked name/kind for entities) with drag-to-reorder and remove, plus
/// an Add button that opens <see cref="EntityReferencePickerDialog"/>.
/// </summary>
public class EntityReferencePicker : ComponentBase
{
    [Inject] public required ICatalogClient CatalogClient { get; set; }
    [Inject] public required IDialogService DialogService { get; set; }
    [Inject] public required MetadataContext MetadataContext { get; set; }
    [CascadingParameter(Name = "OrgId")] public Guid OrgId { get; set; }
    /// <summary>
    /// Defaults to true, so when no ancestor cascades this value the dialog is allowed to create
    /// entities.
    /// </summary>
    [CascadingParameter(Name = "CanCreateSharedEntities")] public bool CanCreateSharedEntities { get; set; } = true;

    [Parameter] public bool Multiple { get; set; }
    /// <summary>
    /// Entries whose Value is null are skipped throughout: they add nothing to the key, are not
    /// searched and get no row.
    /// </summary>
    [Parameter] public List<EntityRef> SelectedReferences { get; set; } = [];
    [Parameter] public List<string> ReferenceShapeUris { get; set; } = [];
    [Parameter] public bool Required { get; set; }
    [Parameter] public string? FieldLabel { get; set; }
    [Parameter] public IReadOnlyList<string> Languages { get; set; } = [];
    /// <summary>
    /// Receives the full list after every add, remove or reorder, not a delta; each entry carries
    /// only Id and ShapeUri, with empty Properties.
    /// </summary>
    [Parameter] public EventCallback<List<EntityResponse>> ValueChanged { get; set; }

    [CascadingParameter(Name = "MetadataReadOnly")] public bool MetadataReadOnly { get; set; }

    private List<EntityReferenceItem> _items = new();

    protected override async Task OnParametersSetAsync()
    {
        // Re-resolve when the bound ids change.
        var incomingKey = string.Join(",",
            SelectedReferences.Where(r => r.Value is not null).Select(r => r.Value!.Value));
        // Example: references with ids A and B give the key "A,B"; if the parent passes those same
        // ids again, no search runs and the current items stay as they are.
        if (incomingKey == _resolvedKey)
            return;
        _resolvedKey = incomingKey;
        await ResolveAsync();
    }

    /// <summary>
    /// Last id key this component has shown. OpenPickerAsync and RemoveAsync also set it from their
    /// new items, so the parent echoing those ids back does not trigger another search.
    /// </summary>
    private string? _resolvedKey;

    private async Task ResolveAsync()
    {
        var ids = SelectedReferences.Where(r => r.Value is not null).Select(r => r.Value!.Value).ToList();
        // With no ids the list is cleared without calling the catalog.
        if (ids.Count == 0)
        {
            _items = [];
            return;
        }

        try
        {
            // A wildcard query narrowed to the given ids and allowed shapes; PerPage equals the id
            // count so all hits fit on one page.
            var result = await CatalogClient.SearchMetadataEntitiesAsync(OrgId, new SearchMetadataEntitiesRequest
            {
                Query = "*",
                ShapeUris = ReferenceShapeUris,
                EntityIds = ids.Select(i => i.ToString()).ToList(),
                PerPage = Math.Max(ids.Count, 1)
            });
            // GroupBy keeps only the first hit per id, so duplicate hits cannot make ToDictionary
            // throw.
            var byId = result.Hits.GroupBy(h => h.Id).ToDictionary(g => g.Key, g => g.First());
            // Items follow the order of SelectedReferences, not the order of the hits. An id with
            // no hit still gets a row named "Unknown reference", using the reference's own shape,
            // or an empty shape when that is null.
            _items = SelectedReferences.Where(r => r.Value is not null).Select(r =>
            {
                var id = r.Value!.Value;
                return byId.TryGetValue(id, out var hit)
                    ? new EntityReferenceItem { Id = id, Name = DisplayName(hit), ShapeUri = hit.ShapeUri, CatalogRecordId = hit.CatalogRecordId, Label = hit.Label }
                    : new EntityReferenceItem { Id = id, Name = "Unknown reference", ShapeUri = r.ShapeUri ?? string.Empty };
            }).ToList();
        }
        catch
        {
            // Any exception from the search leaves every id as a placeholder row instead of
            // dropping it.
            _items = SelectedReferences.Where(r => r.Value is not null)
                .Select(r => new EntityReferenceItem { Id = r.Value!.Value, Name = "Unknown reference", ShapeUri = r.ShapeUri ?? string.Empty })
                .ToList();
        }
    }

    private async Task OpenPickerAsync()
    {
        // Selected is a new list built from the current items, so the dialog cannot add to or
        // remove from _items directly.
        var model = new EntityReferencePickerDialog.Model
        {
            OrgId = OrgId,
            AllowCreate = CanCreateSharedEntities,
            Multiple = Multiple,
            FieldLabel = FieldLabel,
            AllowedShapeUris = ReferenceShapeUris,
            Selected = [.. _items],
            Languages = Languages
        };

        var result = await DialogService.ShowDialogAsync<EntityReferencePickerDialog>(new DialogOptions
        {
            Class = "lib-dialog",
            Modal = true,
            Width = "560px",
            Parameters = { ["Content"] = model }
        });

        // A cancelled dialog, or a result that is not a list of items, leaves the selection and
        // the parent unchanged.
        if (result.Cancelled || result.GetValue<List<EntityReferenceItem>>() is not { } picked)
            return;

        // The picked list replaces every current item, in the order the dialog returns.
        _items = picked;
        _resolvedKey = string.Join(",", _items.Select(i => i.Id));
        await EmitAsync();
    }

    private async Task RemoveAsync(EntityReferenceItem item)
    {
        _items = _items.Where(i => i.Id != item.Id).ToList();
        _resolvedKey = string.Join(",", _items.Select(i => i.Id));
        await EmitAsync();
    }

    private Task EmitAsync() => ValueChanged.InvokeAsync(_items.Select(i => new EntityResponse
    {
        Id = i.Id,
        ShapeUri = i.ShapeUri,
        Properties = []
    }).ToList());

    /// <summary>
    /// Example: Name "  " with Label "Sales" gives "Sales"; when both are blank the result is
    /// "Unnamed".
    /// </summary>
    private static string DisplayName(SearchMetadataEntityHit hit)
    {
        if (!string.IsNullOrWhiteSpace(hit.Name))
            return hit.Name!;
        return !string.IsNullOrWhiteSpace(hit.Label) ? hit.Label : "Unnamed";
    }

    /// <summary>
    /// Exact string match; only this shape is drawn with an initials avatar instead of an icon.
    /// </summary>
    internal static bool IsPersonShape(string shapeUri) => shapeUri == "https://datadocumentation.org/ns/datadoc#Person";

    /// <summary>
    /// Any other URI, including the empty shape of a placeholder row, shows "Entity".
    /// </summary>
    internal static string KindLabel(string shapeUri) => shapeUri switch
    {
        "https://datadocumentation.org/ns/datadoc#Person" => "Person",
        "https://datadocumentation.org/ns/datadoc#Organization" => "Organization",
        "http://www.w3.org/ns/dcat#Dataset" => "Dataset",
        "http://www.w3.org/ns/dcat#DatasetSeries" => "Dataset series",
        "http://www.w3.org/ns/dcat#Distribution" => "File",
        _ => "Entity"
    };

    /// <summary>
    /// Commas count as spaces, so "Alpha, Beta" splits into two words and gives "AB". A single word
    /// gives its first two letters upper-cased, so "alpha" gives "AL", and a one-letter word gives
    /// just that letter.
    /// </summary>
    internal static string Initials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "?";
        var comma = name.Replace(",", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return comma.Length == 1
            ? comma[0][..Math.Min(2, comma[0].Length)].ToUpperInvariant()
            : (comma[0][..1] + comma[^1][..1]).ToUpperInvariant();
    }

    private string AddLabel
    {
        get
        {
            // Example: FieldLabel "Creator" gives "Add creator" in multiple mode, and in single
            // mode "Set creator" while empty or "Replace creator" once a value exists.
            var noun = string.IsNullOrWhiteSpace(FieldLabel) ? "reference" : FieldLabel.ToLowerInvariant();
            return Multiple ? $"Add {noun}" : _items.Count == 0 ? $"Set {noun}" : $"Replace {noun}";
        }
    }

    private async Task OnReorder(FluentSortableListEventArgs args)
    {
        // An unchanged index means nothing moved, and an old index outside the list is ignored
        // rather than throwing.
        if (args is null || args.OldIndex == args.NewIndex)
            return;
        if (args.OldIndex < 0 || args.OldIndex >= _items.Count)
            return;
        var moved = _items[args.OldIndex];
        _items.RemoveAt(args.OldIndex);
        // NewIndex is clamped to the shortened list, so a target past the end appends. Example:
        // for [A,B,C], moving index 0 to 2 removes A to give [B,C], then inserts at 2 to give
        // [B,C,A].
        _items.Insert(Math.Clamp(args.NewIndex, 0, _items.Count), moved);
        await EmitAsync();
    }

    /// <summary>
    /// Person has no case here because person rows draw initials instead of an icon.
    /// </summary>
    private static Icon ShapeIcon(string shapeUri) => shapeUri switch
    {
        "https://datadocumentation.org/ns/datadoc#Organization" => new Icons.Regular.Size20.Building(),
        "http://www.w3.org/ns/dcat#Dataset" => new Icons.Regular.Size20.Database(),
        "http://www.w3.org/ns/dcat#DatasetSeries" => new Icons.Regular.Size20.Stack(),
        "http://www.w3.org/ns/dcat#Distribution" => new Icons.Regular.Size20.Document(),
        _ => new Icons.Regular.Size20.Box()
    };

    /// <summary>
    /// Sequence numbers are fixed constants that stay distinct across all branches, so the renderer
    /// can match frames between renders. The sortable list is built only when there is at least one
    /// item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-ref");

        if (_items.Count > 0)
        {
            builder.OpenComponent<FluentSortableList<EntityReferenceItem>>(2);
            builder.AddComponentParameter(3, "Items", (IEnumerable<EntityReferenceItem>)_items);
            // With Handle set, rows drag only by the element with the sortable-grab class. That
            // grip is drawn only in multiple, editable mode, so single or read-only rows cannot be
            // reordered.
            builder.AddComponentParameter(4, "Handle", true);
            builder.AddComponentParameter(5, "OnUpdate",
                EventCallback.Factory.Create<FluentSortableListEventArgs>(this, OnReorder));
            // Lets each row take the height of its content rather than a fixed item height.
            builder.AddComponentParameter(6, "Style", "--fluent-sortable-list-item-height: auto;");
            builder.AddAttribute(7, "ItemTemplate", (RenderFragment<EntityReferenceItem>)(item => row =>
            {
                row.OpenElement(8, "div");
                row.AddAttribute(9, "class", "metaform-ref-row");

                // A single reference has nothing to reorder, and a read-only form must not allow
                // moves, so the grip is shown only when both allow it.
                if (Multiple && !MetadataReadOnly)
                {
                    row.OpenElement(10, "span");
                    row.AddAttribute(11, "class", "sortable-grab metaform-collection-grip");
                    row.AddAttribute(12, "title", "Drag to reorder");
                    row.OpenComponent<FluentIcon<Icons.Regular.Size20.ReOrderDotsVertical>>(13);
                    row.AddComponentParameter(14, "Value", new Icons.Regular.Size20.ReOrderDotsVertical());
                    row.AddComponentParameter(15, "Color", (Color?)Color.Neutral);
                    row.CloseComponent();
                    row.CloseElement();
                }

                if (IsPersonShape(item.ShapeUri))
                {
                    row.OpenElement(16, "span");
                    row.AddAttribute(17, "class", "metaform-avatar metaform-ref-lead");
                    row.AddContent(18, Initials(item.Name));
                    row.CloseElement();
                }
                else
                {
                    row.OpenElement(19, "span");
                    row.AddAttribute(20, "class", "metaform-ref-lead metaform-ref-icon");
                    row.OpenComponent<FluentIcon<Icon>>(21);
                    row.AddComponentParameter(22, "Value", ShapeIcon(item.ShapeUri));
                    row.AddComponentParameter(23, "Color", (Color?)Color.Accent);
                    row.CloseComponent();
                    row.CloseElement();
                }

                row.OpenElement(24, "div");
                row.AddAttribute(25, "class", "metaform-ref-body");
                row.OpenElement(26, "div");
                row.AddAttribute(27, "class", "metaform-ref-name");
                row.AddContent(28, item.Name);
                row.CloseElement();
                // Keeps a space between name and kind in the text content, for example when the
                // text is copied.
                row.AddMarkupContent(29, " ");
                row.OpenElement(30, "div");
                row.AddAttribute(31, "class", "metaform-ref-kind");
                row.AddContent(32, KindLabel(item.ShapeUri));
                row.CloseElement();
                row.CloseElement();

                if (!MetadataReadOnly)
                {
                    row.OpenElement(33, "button");
                    row.AddAttribute(34, "type", "button");
                    row.AddAttribute(35, "class", "metaform-ref-remove");
                    row.AddAttribute(36, "title", "Remove");
                    row.AddAttribute(37, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
                    row.OpenComponent<FluentIcon<Icons.Regular.Size16.Dismiss>>(38);
                    row.AddComponentParameter(39, "Value", new Icons.Regular.Size16.Dismiss());
                    row.AddComponentParameter(40, "Color", (Color?)Color.Custom);
                    row.AddComponentParameter(41, "Style", "color: var(--neutral-foreground-hint);");
                    row.CloseComponent();
                    row.CloseElement();
                }

                row.CloseElement();
            }));
            builder.CloseComponent();
        }

        // In read-only mode there is no add button, and the "Not set" text appears only when the
        // list is also empty.
        if (!MetadataReadOnly)
        {
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "metaform-ref-add");
            builder.AddAttribute(45, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenPickerAsync));
            builder.OpenComponent<FluentIcon<Icons.Regular.Size16.PersonAdd>>(46);
            builder.AddComponentParameter(47, "Value", new Icons.Regular.Size16.PersonAdd());
            builder.AddComponentParameter(48, "Color", (Color?)Color.Custom);
            builder.AddComponentParameter(49, "Style", "color: var(--neutral-foreground-hint);");
            builder.CloseComponent();
            builder.AddMarkupContent(50, " ");
            builder.AddContent(51, AddLabel);
            builder.CloseElement();
        }
        else if (_items.Count == 0)
        {
            builder.AddMarkupContent(52, "<div class=\"metaform-readonly-empty\">Not set</div>");
        }

        builder.CloseElement();
    }
}
