using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components;

/// <summary>
/// Re-renders its child content only when <see cref="Value"/> or <see cref="Context"/> changes.
/// </summary>
public partial class StableRenderRegion
{
    private object? renderedValue;
    private object? renderedContext;

    [Parameter]
    public object? Value { get; set; }

    [Parameter]
    public object? Context { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Value is compared by reference and Context with Equals, so a mutated Value object does not
    /// trigger a re-render.
    /// </summary>
    protected override bool ShouldRender() =>
        Value != renderedValue || !Equals(Context, renderedContext);

    /// <summary>
    /// The values are recorded only after a render completes, so a skipped render keeps the last
    /// drawn pair.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        renderedValue = Value;
        renderedContext = Context;
    }
}
