/*
 * Keeps an ordered list of culture names in the caller's `SelectedLanguages` list and lets the
 * user add, remove and drag-reorder them. A parallel `CultureInfos` list holds a `CultureInfo` for
 * each name at the same index and drives what is displayed. `OnParametersSet` rebuilds that
 * parallel list and removes blanks and case-insensitive duplicates from the caller's list in
 * place. Adding through the picker, removing with the item button and reordering all change both
 * lists at matching positions, then raise `Changed`. The markup is built by hand: a picker row
 * hidden when `Disabled`, an optional label, and a sortable list of items.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

public class LanguageListControl : ComponentBase
{
    /// <summary>
    /// Used as the picker's key; each `AddLanguage` call increments it, so the picker is discarded
    /// and recreated with an empty selection.
    /// </summary>
    private int _pickerGeneration;

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Mutated in place rather than replaced, so edits show up in the same list object the parent
    /// passed; it must stay index-aligned with `CultureInfos`.
    /// </summary>
    [Parameter]
    public List<string> SelectedLanguages { get; set; } = [];

    /// <summary>
    ///     Resolves whether a language the user asked to remove may go.
    ///     A <c>null</c> delegate removes without asking.
    /// </summary>
    [Parameter]
    public Func<string, Task<bool>>? ConfirmRemoveAsync { get; set; }

    /// <summary>
    ///     Reports a language the user removed, by its culture name, once the removal has been confirmed.
    /// </summary>
    [Parameter]
    public EventCallback<string> LanguageRemoved { get; set; }

    [Parameter]
    public EventCallback Changed { get; set; }

    [Parameter]
    public string ListLabel { get; set; } = "Dataset Languages";

    /// <summary>
    /// Init-only, so it is always the same list instance; it is only cleared and refilled.
    /// </summary>
    private List<System.Globalization.CultureInfo> CultureInfos { get; init; } = [];

    protected override void OnParametersSet()
    {
        CultureInfos.Clear();

        if (SelectedLanguages != null)
        {
            // The first spelling wins, e.g. ["en", "EN", " ", "fr"] becomes ["en", "fr"].
            var normalized = SelectedLanguages
                .Where(language => !string.IsNullOrWhiteSpace(language))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The caller's list is rewritten only when cleanup changed it; the check ignores case,
            // so ["EN"] is left alone.
            if (!SelectedLanguages.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
            {
                SelectedLanguages.Clear();
                SelectedLanguages.AddRange(normalized);
            }

            foreach (var s in normalized)
            {
                // A name the runtime cannot resolve makes this constructor throw.
                CultureInfos.Add(new System.Globalization.CultureInfo(s));
            }
        }
    }

    private void AddLanguage(string code)
    {
        // Incremented before the blank check, so even an empty pick resets the picker.
        _pickerGeneration++;
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        // Stores the canonical `cultureInfo.Name` (e.g. "en-us" becomes "en-US"); the duplicate
        // test ignores case, so a differently cased repeat is skipped.
        var cultureInfo = new System.Globalization.CultureInfo(code);
        if (SelectedLanguages.Contains(cultureInfo.Name, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        CultureInfos.Add(cultureInfo);
        SelectedLanguages.Add(cultureInfo.Name);
        // Not awaited; `AddLanguage` is synchronous.
        Changed.InvokeAsync();
    }

    private async Task RemoveLanguageAsync(System.Globalization.CultureInfo culture)
    {
        // Ignores a click for a culture that is already gone, such as a second click after the
        // first removal finished.
        if (!CultureInfos.Contains(culture))
        {
            return;
        }

        // The confirmation is awaited before anything changes; a false answer leaves both lists
        // untouched.
        if (ConfirmRemoveAsync is not null && !await ConfirmRemoveAsync(culture.Name))
        {
            return;
        }

        CultureInfos.Remove(culture);
        // Removes every case variant of the name, not only the first match.
        SelectedLanguages.RemoveAll(language => string.Equals(language, culture.Name, StringComparison.OrdinalIgnoreCase));
        // `LanguageRemoved` is awaited before `Changed`, so listeners see the specific removal
        // first.
        await LanguageRemoved.InvokeAsync(culture.Name);
        await Changed.InvokeAsync();
    }

    private async Task SortList(FluentSortableListEventArgs? args)
    {
        if (args is null || args.OldIndex == args.NewIndex)
        {
            return;
        }

        // The indices come from the sortable list and refer to positions in `CultureInfos`, which
        // match positions in `SelectedLanguages`.
        var oldIndex = args.OldIndex;
        var newIndex = args.NewIndex;

        var culture = CultureInfos[oldIndex];

        CultureInfos.RemoveAt(oldIndex);
        SelectedLanguages.RemoveAt(oldIndex);

        // After removal the lists are one shorter. Example: with [a, b, c], moving 0 to 2 leaves
        // [b, c] with Count 2, so the else branch appends and gives [b, c, a].
        if (newIndex < CultureInfos.Count)
        {
            CultureInfos.Insert(newIndex, culture);
            SelectedLanguages.Insert(newIndex, culture.Name);
        }
        else
        {
            CultureInfos.Add(culture);
            SelectedLanguages.Add(culture.Name);
        }

        await Changed.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per call site; Blazor diffs renders by them, so each one
        // must stay unique and constant.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "language-list-control");
        builder.OpenComponent<FluentStack>(3);
        builder.AddComponentParameter(4, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        if (!Disabled)
        {
            builder.OpenElement(6, "div");
            builder.OpenComponent<FluentStack>(8);
            builder.AddComponentParameter(9, "Orientation", Orientation.Horizontal);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildPicker);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        if (!string.IsNullOrEmpty(ListLabel))
        {
            builder.OpenComponent<FluentText>(16);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, ListLabel)));
            builder.CloseComponent();
        }

        builder.OpenComponent<FluentGrid>(19);
        builder.AddComponentParameter(20, "Justify", JustifyContent.FlexStart);
        builder.AddComponentParameter(21, "Spacing", 3);
        // Caps the list at 250px high and scrolls it vertically beyond that.
        builder.AddComponentParameter(22, "Style", "max-height: 250px; overflow-x: hidden; overflow-y: auto;");
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)BuildGridContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildPicker(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LanguagePickerControl>(11);
        builder.AddComponentParameter(12, "Label", "Select a language to add");
        builder.AddComponentParameter(13, "SelectedLanguageChanged", EventCallback.Factory.Create<string>(this, AddLanguage));
        // A new key value on each add forces a fresh picker instance instead of reusing the old
        // one.
        builder.SetKey(_pickerGeneration);
        builder.CloseComponent();
    }

    private void BuildGridContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentGridItem>(24);
        builder.AddComponentParameter(25, "Xs", (int?)12);
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)BuildSortableList);
        builder.CloseComponent();
    }

    private void BuildSortableList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentSortableList<System.Globalization.CultureInfo>>(27);
        builder.AddComponentParameter(28, "Items", CultureInfos);
        builder.AddComponentParameter(29, "OnUpdate", EventCallback.Factory.Create<FluentSortableListEventArgs>(this, SortList));
        // The grab handle is the `sortable-grab` div rendered in `BuildItem`; `Sort` turns
        // dragging off while `Disabled`.
        builder.AddComponentParameter(30, "Handle", true);
        builder.AddComponentParameter(31, "Sort", !Disabled);
        builder.AddComponentParameter(32, "Style", "--fluent-sortable-list-item-height: 36px;");
        builder.AddComponentParameter(33, "ItemTemplate", (RenderFragment<System.Globalization.CultureInfo>)BuildItem);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment per culture; the remove button's lambda captures that culture.
    /// </summary>
    private RenderFragment BuildItem(System.Globalization.CultureInfo culture) => builder =>
    {
        if (!Disabled)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "sortable-grab");
            builder.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ArrowSort>>(37);
            builder.AddComponentParameter(38, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ArrowSort());
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "sortable-item-content");
        builder.AddAttribute(41, "style", "flex-grow: 1; width: 250px;");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "style", "display: flex; align-items: center; white-space: nowrap;");
        builder.AddContent(46, culture.DisplayName);

        // The button is shown only when there is more than one language, so the list cannot be
        // emptied from here.
        if (CultureInfos.Count > 1 && !Disabled)
        {
            builder.OpenComponent<FluentButton>(47);
            builder.AddComponentParameter(48, "Appearance", (ButtonAppearance?)ButtonAppearance.Transparent);
            builder.AddComponentParameter(49, "Title", "Remove " + culture.DisplayName);
            builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLanguageAsync(culture)));
            builder.AddComponentParameter(51, "Style", "margin-left: auto;");
            builder.AddComponentParameter(52, "ChildContent", (RenderFragment)(icon =>
            {
                icon.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Delete>>(53);
                icon.AddComponentParameter(54, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Delete());
                icon.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    };
}
