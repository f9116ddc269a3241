/*
 * Shows a one-line status for a profile editor session: a coloured dot and text, or a neutral
 * "Saving" line while a save runs. It hooks the session's Changed event in OnParametersSet, moves
 * the hook when a different Session instance arrives, and unhooks on Dispose. Each notification
 * re-renders through InvokeAsync, which marshals it onto the renderer's context. The dot and text
 * are recomputed from the session on every render.
 */
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// Renders the editor's state—dirty, saved, saving, invalid, has issues, read-only—as one muted line and a
/// dot. It stays in the toolbar, so a silently disabled "Save" is always answered by what's here.
/// </summary>
public class ProfileEditorStatus : ComponentBase, IDisposable
{
    /// <summary>
    /// The session whose Changed event is hooked. A reference comparison means a new instance swaps
    /// the handler instead of adding a second one.
    /// </summary>
    private ProfileEditorSession? _subscribed;

    [Parameter, EditorRequired]
    public ProfileEditorSession Session { get; set; } = default!;

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(_subscribed, Session))
        {
            if (_subscribed is not null)
            {
                _subscribed.Changed -= OnChanged;
            }

            _subscribed = Session;
            Session.Changed += OnChanged;
        }
    }

    /// <summary>
    /// The returned task is discarded, so the code raising the event does not wait for the render.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    public void Dispose()
    {
        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnChanged;
        }
    }

    /// <summary>
    /// Priority runs blocking issues, then any issues, then unsaved edits. For example, one
    /// blocking issue on a dirty session gives danger.
    /// </summary>
    private string DotClass => Session.BlockingIssueCount > 0 ? "pe-dot-danger"
        : Session.Issues.Count > 0 ? "pe-dot-warning"
        : Session.IsDirty ? "pe-dot-info"
        : "pe-dot-neutral";

    private string Text
    {
        get
        {
            if (Session.IsReadOnly)
            {
                return "Read-only";
            }

            var parts = new List<string>();
            if (Session.Issues.Count > 0)
            {
                parts.Add(Session.Issues.Count == 1 ? "1 issue" : $"{Session.Issues.Count} issues");
            }

            // This part is always added, so the text is never empty when it is indexed below. For
            // example, two issues on a dirty session give "2 issues, unsaved changes".
            parts.Add(Session.IsDirty ? "unsaved changes" : Session.IsNew ? "not saved yet" : "saved");

            var text = string.Join(", ", parts);
            // Only the first character is upper-cased, so "saved" becomes "Saved" and a leading
            // digit stays unchanged.
            return char.ToUpperInvariant(text[0]) + text[1..];
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "pe-status");
        builder.AddAttribute(2, "role", "status");

        // While saving, the issue and dirty state are not shown.
        if (Session.IsSaving)
        {
            builder.AddMarkupContent(3, "<span class=\"pe-dot pe-dot-neutral\"></span> ");
            builder.AddMarkupContent(4, "<span>Saving</span>");
        }
        else
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "pe-dot " + DotClass);
            builder.CloseElement();
            builder.AddMarkupContent(7, " ");
            builder.OpenElement(8, "span");
            builder.AddContent(9, Text);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
