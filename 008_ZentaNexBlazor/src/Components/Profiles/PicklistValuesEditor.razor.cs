/*
 * Keeps a local list of entries that mirrors a property's picklist values, and writes the whole
 * list back through ProfileValueTypes.SetPicklistValues after each paste, edit, removal or
 * reorder. OnParametersSet reloads the list only when a different property object arrives or its
 * ValueConstraint differs from the last one seen. As a result, local entries such as a freshly
 * added blank survive re-renders. CommitAsync records the constraint it just produced, so the
 * parent's re-render after Changed does not reload. The render tree holds a count label, a
 * drag-sortable list of rows from BuildItem, the paste area or add buttons, an error line and a
 * hint.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using RegularIcons = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// Edits the values a single <see cref="DcTapProperty"/> may take.
/// </summary>
public class PicklistValuesEditor : ComponentBase
{
    /// <summary>The property whose values are edited.</summary>
    [Parameter, EditorRequired]
    public DcTapProperty Property { get; set; } = default!;

    /// <summary>Whether the values may not be changed.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Raised once a change has been applied.</summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Entries in display order; this same list feeds the sortable list and is written back on
    /// every commit.
    /// </summary>
    private List<Item> _items = new();
    /// <summary>
    /// The property instance the entries were loaded from, compared by reference in
    /// OnParametersSet.
    /// </summary>
    private DcTapProperty? _loadedFor;
    /// <summary>
    /// ValueConstraint as last loaded or committed; a different value on the same property forces a
    /// reload.
    /// </summary>
    private string? _loadedConstraint;
    /// <summary>
    /// When true, the action row is replaced by the paste textarea and its buttons.
    /// </summary>
    private bool _pasting;
    private string _pasted = string.Empty;
    /// <summary>
    /// Message for the alert line; cleared on reload and at the start of every commit.
    /// </summary>
    private string? _error;

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Same object and ordinally equal constraint keep the local entries; if ValueConstraint
        // was changed by anything other than CommitAsync, the list is rebuilt from PicklistValues.
        if (ReferenceEquals(_loadedFor, Property)
            && string.Equals(_loadedConstraint, Property.ValueConstraint, StringComparison.Ordinal))
        {
            return;
        }

        // Reloading drops local entries that were never committed, such as a blank row added by
        // AddAsync.
        _items = Property.PicklistValues.Select(value => new Item(value)).ToList();
        _loadedFor = Property;
        _loadedConstraint = Property.ValueConstraint;
        _error = null;
    }

    private Task AddAsync()
    {
        // The blank row is not committed here; it reaches the property on the next commit, which
        // passes every entry's text, including empty ones.
        _items.Add(new Item(string.Empty));
        return Task.CompletedTask;
    }

    private async Task AddPastedAsync()
    {
        // Splits on line breaks, tabs and vertical bars, trims each piece and drops empty ones:
        // "red\r\n green |blue" yields red, green and blue. A bar therefore acts as a separator
        // here, whereas SetAsync rejects it.
        var values = _pasted
            .Split(new[] { '\n', '\r', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        _items.AddRange(values.Select(value => new Item(value)));
        _pasting = false;
        _pasted = string.Empty;
        // Commits even when the pasted text produced no values.
        await CommitAsync();
    }

    private async Task SetAsync(Item item, string? value)
    {
        // Null becomes empty, and surrounding spaces are removed before the check and the store.
        var text = value?.Trim() ?? string.Empty;
        if (text.Contains('|'))
        {
            // On rejection the entry keeps its previous text and nothing is committed.
            _error = $"\"{text}\" contains a vertical bar. Remove it or split the value in two.";
            return;
        }

        // An empty value stays as an empty entry; it is not removed.
        item.Text = text;
        await CommitAsync();
    }

    private async Task RemoveAsync(Item item)
    {
        // Item has no equality override, so Remove deletes this exact row even when another row
        // holds the same text.
        _items.Remove(item);
        await CommitAsync();
    }

    private async Task OnReorderAsync(FluentSortableListEventArgs? args)
    {
        // Ignores missing args, moves to the same place and an old index outside the list.
        if (args is null || args.OldIndex == args.NewIndex || args.OldIndex < 0 || args.OldIndex >= _items.Count)
        {
            return;
        }

        var item = _items[args.OldIndex];
        _items.RemoveAt(args.OldIndex);
        // The new index is clamped against the shortened list: with 3 items, moving index 0 to 5
        // leaves Count 2, so the item goes last at index 2.
        _items.Insert(Math.Clamp(args.NewIndex, 0, _items.Count), item);
        await CommitAsync();
    }

    private async Task CommitAsync()
    {
        // Cleared first, so an earlier vertical-bar rejection disappears after any successful
        // change.
        _error = null;
        // This is the single place that applies the values to the property.
        ProfileValueTypes.SetPicklistValues(Property, _items.Select(item => item.Text));
        // Records the constraint SetPicklistValues produced, so the next OnParametersSet matches
        // and keeps _items.
        _loadedConstraint = Property.ValueConstraint;
        await Changed.InvokeAsync();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-field");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "pe-lbl");
        builder.AddContent(4, "Values ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "pe-muted");
        builder.AddContent(7, "(");
        builder.AddContent(8, _items.Count);
        builder.AddContent(9, ")");
        builder.CloseElement();
        builder.CloseElement();

        // With no entries the sortable list is not rendered at all.
        if (_items.Count > 0)
        {
            builder.OpenComponent<FluentSortableList<Item>>(10);
            builder.AddComponentParameter(11, "Items", (IEnumerable<Item>)_items);
            // With Handle set, drags start from the grip span that BuildItem renders.
            builder.AddComponentParameter(12, "Handle", true);
            builder.AddComponentParameter(13, "OnUpdate",
                EventCallback.Factory.Create<FluentSortableListEventArgs>(this, OnReorderAsync));
            // Sorting is turned off while Disabled so rows cannot be reordered.
            builder.AddComponentParameter(14, "Sort", !Disabled);
            builder.AddComponentParameter(15, "Class", "pe-sortable");
            builder.AddComponentParameter(16, "Style", "--fluent-sortable-list-item-height: auto;");
            // Each row is rendered by BuildItem into the sortable list's own builder.
            builder.AddComponentParameter(17, "ItemTemplate",
                (RenderFragment<Item>)(item => itemBuilder => BuildItem(itemBuilder, item)));
            builder.CloseComponent();
        }

        // The paste area takes the place of the add buttons; when Disabled and not pasting, no
        // actions are shown.
        if (_pasting)
        {
            builder.OpenElement(20, "textarea");
            builder.AddAttribute(21, "class", "pe-textarea");
            builder.AddAttribute(22, "aria-label", "Values to add, one per line");
            builder.AddAttribute(23, "placeholder", "One value per line");
            // Keydown stops here so keys typed into the textarea do not reach handlers further up
            // the page.
            builder.AddEventStopPropagationAttribute(24, "onkeydown", true);
            builder.AddAttribute(25, "value", BindConverter.FormatValue(_pasted));
            // _pasted is updated on change, not on each keystroke.
            builder.AddAttribute(26, "onchange",
                EventCallback.Factory.CreateBinder(this, value => _pasted = value ?? string.Empty, _pasted));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "pe-row-actions");

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "pe-btn pe-btn-sm");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddPastedAsync));
            builder.AddContent(33, "Add these values");
            builder.CloseElement();

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "pe-btn pe-btn-subtle pe-btn-sm");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Cancel discards the pasted text without committing anything.
                _pasting = false;
                _pasted = string.Empty;
            }));
            builder.AddContent(38, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (!Disabled)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "pe-row-actions");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "pe-btn pe-btn-sm");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
            AddIcon<RegularIcons.Size16.Add>(builder, 46);
            builder.AddContent(47, "Add value");
            builder.CloseElement();

            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "pe-btn pe-btn-subtle pe-btn-sm");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Entering paste mode changes no values.
                _pasting = true;
            }));
            builder.AddContent(52, "Paste a list");
            builder.CloseElement();

            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "pe-error");
            builder.AddAttribute(62, "role", "alert");
            builder.AddContent(63, _error);
            builder.CloseElement();
        }

        builder.AddMarkupContent(64, "<div class=\"pe-hint\">Values are stored exactly as typed and cannot contain a vertical bar. Drag to set the order shown in the form.</div>");
        builder.CloseElement();
    }

    private void BuildItem(RenderTreeBuilder builder, Item item)
    {
        // Sequence numbers restart at 0 because each row is built in its own fragment.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-list-value");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "sortable-grab pe-handle");
        builder.AddAttribute(4, "title", "Drag to reorder");
        AddIcon<RegularIcons.Size16.ReOrderDotsVertical>(builder, 5);
        builder.CloseElement();

        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "class", "pe-input");
        // The label uses the row's current position, found by reference.
        builder.AddAttribute(8, "aria-label", $"Value {_items.IndexOf(item) + 1}");
        builder.AddAttribute(9, "value", item.Text);
        builder.AddAttribute(10, "disabled", Disabled);
        builder.AddAttribute(11, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetAsync(item, args.Value as string)));
        builder.CloseElement();

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "pe-icon-btn");
        builder.AddAttribute(15, "aria-label", "Remove value");
        builder.AddAttribute(16, "title", "Remove value");
        builder.AddAttribute(17, "disabled", Disabled);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
        AddIcon<RegularIcons.Size16.Dismiss>(builder, 19);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a Fluent icon coloured with currentColor, so it follows the surrounding text colour.
    /// </summary>
    private static void AddIcon<TIcon>(RenderTreeBuilder builder, int sequence)
        where TIcon : Icon, new()
    {
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(1, "Value", new TIcon());
        builder.AddComponentParameter(2, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(3, "CustomColor", "currentColor");
        builder.CloseComponent();
    }

    /// <summary>
    /// One value. A class rather than a string so two entries may share a value
    /// while they are being typed, and so its identity survives reordering.
    /// </summary>
    private sealed class Item
    {
        public Item(string text) => Text = text;

        public string Text { get; set; }
    }
}
