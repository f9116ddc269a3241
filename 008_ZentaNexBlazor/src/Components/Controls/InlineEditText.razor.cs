using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Shows a span that turns into an input or textarea on click; the draft is saved on Enter
/// (Ctrl+Enter when multiline), on blur or via FlushAsync, and dropped on Escape.
/// </summary>
public class InlineEditText : ComponentBase, IActiveEditor, IDisposable
{
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public bool Multiline { get; set; }
    [Parameter] public int Rows { get; set; } = 3;
    [Parameter] public string? Class { get; set; }
    [Parameter] public string Placeholder { get; set; } = "Empty";

    [Inject] private ActiveEditorRegistry ActiveEditors { get; set; } = null!;

    private bool _editing;
    private string _draft = string.Empty;

    // Set on BeginEdit when _element is still null from the previous display
    // render; we can't focus an element that hasn't rendered yet, so the
    // actual focus call happens in OnAfterRenderAsync, which runs after the
    // textarea/input is inserted into the DOM.
    private bool _needsFocus;

    // Set by Escape so that the onblur handler that fires when the element is
    // replaced can cancel the commit instead of auto-saving.
    private bool _cancelled;
    private ElementReference _element;

    private void BeginEdit()
    {
        // Editing starts from the current value, with null treated as empty, and clears any
        // earlier Escape.
        _draft = Value ?? string.Empty;
        _cancelled = false;
        _editing = true;
        _needsFocus = true;
        // Registered while editing so a page save can flush this draft through FlushAsync.
        ActiveEditors.Register(this);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_needsFocus)
        {
            _needsFocus = false;
            // Runs once per edit start because the flag is cleared before awaiting.
            await _element.FocusAsync();
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            _cancelled = true;
            _editing = false;
            ActiveEditors.Unregister(this);
            return;
        }

        // In a textarea plain Enter inserts a newline, so only Ctrl+Enter saves there.
        bool save = Multiline ? (e.Key == "Enter" && e.CtrlKey) : e.Key == "Enter";
        if (save)
            await CommitAsync();
    }

    private async Task OnBlurAsync()
    {
        // _editing guards against a second commit when blur follows an Enter save.
        if (_editing && !_cancelled)
            await CommitAsync();
    }

    /// <summary>
    /// Commits the draft value immediately. Called explicitly by the page's
    /// save action so that focus-out isn't required.
    /// </summary>
    public async Task FlushAsync()
    {
        if (_editing && !_cancelled)
        {
            await CommitAsync();
            // Needed because a flush comes from outside any event of this component, so no render
            // would otherwise follow.
            StateHasChanged();
        }
    }

    private async Task CommitAsync()
    {
        // Leaves edit mode and unregisters before invoking the callback, so a failing callback
        // cannot leave the editor open or registered.
        _editing = false;
        ActiveEditors.Unregister(this);
        // ValueChanged is raised only on a real change; null and empty count as equal.
        if (_draft != (Value ?? string.Empty))
            await ValueChanged.InvokeAsync(_draft);
    }

    // Unregister on navigation away so a stale registration doesn't flush
    // into a circuit that's already torn down the component.
    public void Dispose() => ActiveEditors.Unregister(this);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_editing)
        {
            if (Multiline)
            {
                builder.OpenElement(0, "textarea");
                builder.AddAttribute(1, "class", "iet-input " + Class);
                builder.AddAttribute(2, "rows", Rows);
                builder.AddAttribute(3, "value", _draft);
                builder.AddAttribute(4, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => _draft = e.Value?.ToString() ?? string.Empty));
                builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
                builder.AddAttribute(6, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
                // The captured reference is what OnAfterRenderAsync focuses after the element
                // first renders.
                builder.AddElementReferenceCapture(8, element => _element = element);
                builder.CloseElement();
                return;
            }

            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "class", "iet-input " + Class);
            builder.AddAttribute(11, "type", "text");
            builder.AddAttribute(12, "value", _draft);
            builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _draft = e.Value?.ToString() ?? string.Empty));
            builder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(15, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
            builder.AddElementReferenceCapture(17, element => _element = element);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "iet-display " + Class + " " + (string.IsNullOrEmpty(Value) ? "iet-empty" : ""));
        builder.AddAttribute(20, "title", "Click to edit");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginEdit));
        // Stops the click reaching parent handlers such as a row select.
        builder.AddEventStopPropagationAttribute(22, "onclick", true);
        // An empty or null value shows the placeholder, styled by the iet-empty class.
        builder.AddContent(24, string.IsNullOrEmpty(Value) ? Placeholder : Value);
        builder.CloseElement();
    }
}
