/*
 * Edits a list as sortable rows, each drawn by the caller's ItemTemplate between a drag grip and a
 * remove button, with an Add button below. On each parameter set the incoming Items are copied
 * into Holder wrappers. Add, remove, reorder and per-item edits change that private holder list,
 * then EmitAsync sends a newly built list, or null when empty, through ItemsChanged. The parent is
 * expected to bind Items back, which rebuilds the holders. In read-only mode rows still render
 * through the template, but the grip, remove and Add controls are left out, and an empty list
 * shows Not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Ordered-collection editor with add, remove and drag-to-reorder. Items
/// are wrapped in an internal holder; value edits travel through the
/// per-item callback handed to the item template.
/// </summary>
public class CollectionEditor<TItem> : ComponentBase
{
    /// <summary>
    /// Wraps each item so every list position stays distinct, even when
    /// the underlying item equals another already in the list.
    /// </summary>
    private sealed class Holder
    {
        /// <summary>
        /// Holder does not override equality, so List.Remove in RemoveAsync matches by reference
        /// and takes out exactly the clicked row, even when two rows hold equal values.
        /// </summary>
        public TItem Value { get; set; }
    }

    [Parameter]
    public List<TItem> Items { get; set; }

    [Parameter]
    public EventCallback<List<TItem>> ItemsChanged { get; set; }

    /// <summary>
    /// Called once per Add to produce the new row's starting value.
    /// </summary>
    [Parameter]
    public Func<TItem> NewItem { get; set; }

    [Parameter]
    public RenderFragment<CollectionItemContext<TItem>> ItemTemplate { get; set; }

    [Parameter]
    public string AddLabel { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    private List<Holder> _holders = new();

    /// <summary>
    /// Discards the previous holders and wraps the current Items afresh each time parameters
    /// arrive. The Items list itself is never modified; changes always go out as a new list.
    /// </summary>
    protected override void OnParametersSet()
    {
        _holders = Items == null
            ? new List<Holder>()
            : Items.Select(v => new Holder { Value = v }).ToList();
    }

    /// <summary>
    /// Writes the edited value into this row's holder, so the row keeps its position, then emits
    /// the whole list.
    /// </summary>
    private void OnItemChanged(Holder holder, TItem value)
    {
        holder.Value = value;
        EmitAsync();
    }

    private async Task AddAsync()
    {
        // Without a NewItem factory the row starts as default(TItem): null for reference types,
        // zero or empty for value types.
        var newItem = NewItem == null ? default : NewItem();
        _holders.Add(new Holder { Value = newItem });
        await EmitAsync();
    }

    private async Task RemoveAsync(Holder holder)
    {
        _holders.Remove(holder);
        await EmitAsync();
    }

    private async Task OnReorder(FluentSortableListEventArgs args)
    {
        // A null event, a drop in place, or an old index outside the list is ignored and nothing
        // is emitted.
        if (args == null || args.OldIndex == args.NewIndex) return;
        if (args.OldIndex < 0 || args.OldIndex >= _holders.Count) return;

        var moved = _holders[args.OldIndex];
        _holders.RemoveAt(args.OldIndex);
        // NewIndex is clamped after the removal. Example: three rows, moving index 0 to index 5:
        // after removal the count is 2, Clamp(5, 0, 2) gives 2, and the row is appended at the
        // end.
        var insertAt = Math.Clamp(args.NewIndex, 0, _holders.Count);
        _holders.Insert(insertAt, moved);
        await EmitAsync();
    }

    private Task EmitAsync()
    {
        // An empty list is reported as null rather than an empty list, so removing the last row
        // reads as not set.
        var items = _holders.Count == 0 ? null : _holders.Select(h => h.Value).ToList();
        return ItemsChanged.InvokeAsync(items);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "metaform-collection");

        // The sortable list is built only when there are rows; otherwise only the Add button or
        // the Not set text appears.
        if (_holders.Count > 0)
        {
            __builder.OpenComponent<FluentSortableList<Holder>>(2);
            __builder.AddComponentParameter(3, "Items", (IEnumerable<Holder>)_holders);
            __builder.AddComponentParameter(4, "Handle", true);
            __builder.AddComponentParameter(5, "OnUpdate", EventCallback.Factory.Create<FluentSortableListEventArgs>(this, OnReorder));
            __builder.AddComponentParameter(6, "Style", "--fluent-sortable-list-item-height: auto;");
            // Each row's callbacks capture its Holder rather than an index, so edits and removals
            // stay tied to the right row after a reorder.
            __builder.AddAttribute(7, "ItemTemplate", (RenderFragment<Holder>)(holder => itemBuilder =>
            {
                itemBuilder.OpenElement(8, "div");
                itemBuilder.AddAttribute(9, "class", "metaform-collection-row");

                if (!MetadataReadOnly)
                {
                    itemBuilder.OpenElement(10, "div");
                    // The sortable-grab class pairs with Handle set to true above, so dragging
                    // starts from this grip.
                    itemBuilder.AddAttribute(11, "class", "sortable-grab metaform-collection-grip");
                    itemBuilder.AddAttribute(12, "title", "Drag to reorder");
                    itemBuilder.OpenComponent<FluentIcon<Icons.Regular.Size20.ReOrderDotsVertical>>(13);
                    itemBuilder.AddComponentParameter(14, "Value", new Icons.Regular.Size20.ReOrderDotsVertical());
                    itemBuilder.AddComponentParameter(15, "Color", (Color?)Color.Neutral);
                    itemBuilder.CloseComponent();
                    itemBuilder.CloseElement();
                }

                itemBuilder.OpenElement(16, "div");
                itemBuilder.AddAttribute(17, "class", "metaform-collection-item");
                // With no ItemTemplate the item cell is left empty. The value and a per-row change
                // callback are handed to the template through CollectionItemContext.
                itemBuilder.AddContent(18, ItemTemplate?.Invoke(new CollectionItemContext<TItem>(holder.Value,
                        EventCallback.Factory.Create<TItem>(this, v => OnItemChanged(holder, v)))));
                itemBuilder.CloseElement();

                if (!MetadataReadOnly)
                {
                    itemBuilder.OpenElement(19, "button");
                    itemBuilder.AddAttribute(20, "type", "button");
                    itemBuilder.AddAttribute(21, "class", "metaform-ref-remove");
                    itemBuilder.AddAttribute(22, "title", "Remove");
                    itemBuilder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(holder)));
                    itemBuilder.OpenComponent<FluentIcon<Icons.Regular.Size16.Dismiss>>(24);
                    itemBuilder.AddComponentParameter(25, "Value", new Icons.Regular.Size16.Dismiss());
                    itemBuilder.AddComponentParameter(26, "Color", (Color?)Color.Custom);
                    itemBuilder.AddComponentParameter(27, "Style", "color: var(--neutral-foreground-hint);");
                    itemBuilder.CloseComponent();
                    itemBuilder.CloseElement();
                }

                itemBuilder.CloseElement();
            }));
            __builder.CloseComponent();
        }

        if (!MetadataReadOnly)
        {
            __builder.OpenElement(28, "button");
            __builder.AddAttribute(29, "type", "button");
            __builder.AddAttribute(30, "class", "metaform-ref-add");
            __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
            __builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Add>>(32);
            __builder.AddComponentParameter(33, "Value", new Icons.Regular.Size16.Add());
            __builder.AddComponentParameter(34, "Color", (Color?)Color.Custom);
            __builder.AddComponentParameter(35, "Style", "color: var(--neutral-foreground-hint);");
            __builder.CloseComponent();
            __builder.AddMarkupContent(36, " ");
            // A blank or whitespace AddLabel falls back to "Add".
            __builder.AddContent(37, string.IsNullOrWhiteSpace(AddLabel) ? "Add" : AddLabel);
            __builder.CloseElement();
        }
        else if (_holders.Count == 0)
        {
            __builder.AddMarkupContent(38, "<div class=\"metaform-readonly-empty\">Not set</div>");
        }

        __builder.CloseElement();
    }
}
