/*
 * Text input with a filtered suggestion list. The typed text lives in _text and is committed
 * through ValueChanged only on blur, on Enter, or when an option is picked, trimmed and with blank
 * text turned into null. Open filters Suggestions by case-insensitive substring and shows the list
 * only when something matches; Close hides it and clears the highlight. After each render with the
 * list open, a JS module is imported once and its showList receives the input and list elements.
 * _lastValue both suppresses repeated commits and detects a new Value from the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// Text entry with a list that may be typed over.
/// </summary>
/// <remarks>
/// <para>
/// The list opens over the page (<c>popover="manual"</c>) rather than in the
/// layout, so it can cover content beneath instead of displacing it.
/// </para>
/// </remarks>
public class ProfileComboBox : ComponentBase, IAsyncDisposable
{
    /// <summary>The current value. Any text is accepted, not only a suggestion.</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>Raised when the value is committed.</summary>
    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>The text the user may pick from.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<string> Suggestions { get; set; } = Array.Empty<string>();

    /// <summary>Accessible name of the control.</summary>
    [Parameter, EditorRequired]
    public string AriaLabel { get; set; } = default!;

    /// <summary>Hint shown while the value is empty.</summary>
    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>Whether the control may not be changed.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Unique per instance; the "N" format gives hex digits without hyphens, and the id is used for
    /// aria-controls and option ids.
    /// </summary>
    private readonly string _listId = $"pe-combo-{Guid.NewGuid():N}";
    private ElementReference _input;
    private ElementReference _list;
    private IJSObjectReference? _module;
    private string _text = string.Empty;
    /// <summary>
    /// Last value received from the parent or committed by this control.
    /// </summary>
    private string? _lastValue;
    /// <summary>
    /// Whether the list is shown.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Index into _matches of the highlighted option, or -1 when none is highlighted.
    /// </summary>
    private int _active = -1;
    private List<string> _matches = new();

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Follow the bound value except while the user is typing a replacement.
        if (!string.Equals(Value, _lastValue, StringComparison.Ordinal))
        {
            // CommitAsync sets _lastValue before raising ValueChanged, so the parent echoing the
            // committed value back does not reset _text.
            _lastValue = Value;
            _text = Value ?? string.Empty;
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is imported lazily the first time the list is open after a render, then
        // reused.
        if (_open)
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/ZentaNex.Blazor/js/profileEditor.js");
            // Called after every render while open, including those caused by typing.
            await _module.InvokeVoidAsync("showList", _input, _list);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The module exists only if the list was opened at least once.
        if (_module is not null)
        {
            // Disposal fails if the circuit has already disconnected; that case is ignored.
            try { await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { /* circuit already gone */ }
        }
    }

    /// <summary>
    /// For example, the third match gets the list id followed by "-2".
    /// </summary>
    private string OptionId(int position) => $"{_listId}-{position}";

    private void OnInput(ChangeEventArgs args)
    {
        // Each keystroke refilters and reopens the list but commits nothing.
        _text = args.Value as string ?? string.Empty;
        Open(_text);
    }

    private Task OnBlurAsync()
    {
        // Option clicks do not reach here first, because option mousedown is prevented and the
        // input keeps focus.
        Close();
        return CommitAsync(_text);
    }

    private async Task ToggleAsync()
    {
        if (_open)
        {
            Close();
            return;
        }

        // A null filter shows every suggestion; focus then returns to the input so keys and blur
        // keep working.
        Open(null);
        await _input.FocusAsync();
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            // ArrowDown opens a closed list; otherwise it advances and wraps: with 3 matches, 2
            // goes to 0, and -1 goes to 0.
            case "ArrowDown":
                if (!_open) Open(null);
                else if (_matches.Count > 0) _active = (_active + 1) % _matches.Count;
                break;
            case "ArrowUp":
                // From -1 or 0 the highlight wraps to the last match.
                if (_open && _matches.Count > 0) _active = _active <= 0 ? _matches.Count - 1 : _active - 1;
                break;
            case "Enter":
                // A highlighted option is picked; otherwise the typed text is committed as is.
                if (_open && _active >= 0 && _active < _matches.Count) await PickAsync(_matches[_active]);
                else { Close(); await CommitAsync(_text); }
                break;
            // Escape only closes; the typed text is neither reverted nor committed.
            case "Escape":
                Close();
                break;
        }
    }

    private async Task PickAsync(string option)
    {
        _text = option;
        Close();
        await CommitAsync(option);
    }

    private async Task CommitAsync(string? text)
    {
        // "  abc " becomes "abc", and "   " becomes null; a result equal to the last value raises
        // no event.
        var value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (string.Equals(value, _lastValue, StringComparison.Ordinal)) return;
        _lastValue = value;
        await ValueChanged.InvokeAsync(value);
    }

    private void Open(string? filter)
    {
        var query = filter?.Trim() ?? string.Empty;
        // An empty query keeps all suggestions; otherwise the match is a case-insensitive
        // substring test using the current culture.
        _matches = Suggestions
            .Where(option => query.Length == 0 || option.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        // Highlights the suggestion equal to the current text, or -1 when none is.
        _active = _matches.FindIndex(option => string.Equals(option, _text.Trim(), StringComparison.CurrentCultureIgnoreCase));
        // With no matches the list stays closed, so text that matches nothing hides it.
        _open = _matches.Count > 0;
    }

    private void Close()
    {
        _open = false;
        _active = -1;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-combo");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "pe-input pe-combo-input");
        builder.AddAttribute(4, "role", "combobox");
        builder.AddAttribute(5, "aria-label", AriaLabel);
        builder.AddAttribute(6, "aria-autocomplete", "list");
        builder.AddAttribute(7, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(8, "aria-controls", _listId);
        // A null value leaves the attribute out when nothing is highlighted.
        builder.AddAttribute(9, "aria-activedescendant", _open && _active >= 0 ? OptionId(_active) : null);
        builder.AddAttribute(10, "disabled", Disabled);
        builder.AddAttribute(11, "placeholder", Placeholder);
        builder.AddAttribute(12, "value", _text);
        builder.AddAttribute(13, "autocomplete", "off");
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddAttribute(16, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
        builder.AddElementReferenceCapture(17, element => _input = element);
        builder.CloseElement();

        if (!Disabled)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "pe-combo-toggle");
            // Kept out of the tab order; the arrow keys on the input already open the list.
            builder.AddAttribute(21, "tabindex", "-1");
            builder.AddAttribute(22, "aria-label", "Show suggestions for " + AriaLabel);
            // Prevents focus from leaving the input on click, so OnBlurAsync does not commit
            // before ToggleAsync runs.
            builder.AddEventPreventDefaultAttribute(23, "onmousedown", true);
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
            builder.CloseElement();
        }

        if (_open)
        {
            builder.OpenElement(25, "ul");
            builder.AddAttribute(26, "id", _listId);
            builder.AddAttribute(27, "class", "pe-combo-list");
            builder.AddAttribute(28, "role", "listbox");
            builder.AddAttribute(29, "aria-label", AriaLabel);
            builder.AddAttribute(30, "popover", "manual");
            builder.AddElementReferenceCapture(31, element => _list = element);

            for (var position = 0; position < _matches.Count; position++)
            {
                var option = _matches[position];
                var isActive = position == _active;

                // Sequence numbers repeat on each loop pass; rows are matched by position, without
                // keys.
                builder.OpenElement(32, "li");
                builder.AddAttribute(33, "id", OptionId(position));
                builder.AddAttribute(34, "role", "option");
                builder.AddAttribute(35, "aria-selected", isActive ? "true" : "false");
                builder.AddAttribute(36, "class", "pe-combo-option " + (isActive ? "active" : ""));
                // Keeps focus in the input so blur does not commit the typed text before the click
                // picks this option.
                builder.AddEventPreventDefaultAttribute(37, "onmousedown", true);
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(option)));
                builder.AddContent(39, option);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
