using Microsoft.AspNetCore.Components;
using ZentaNex.Blazor.Services;

namespace ZentaNex.Blazor.Components;

/// <summary>
/// A circle avatar for a <see cref="LivePerson"/> — initials on the person's palette
/// colour.
/// </summary>
public partial class PersonAvatar
{
    /// <summary>The person to render.</summary>
    [Parameter, EditorRequired]
    public LivePerson Person { get; set; } = null!;

    /// <summary>Size class; <c>small</c> shows a single initial.</summary>
    [Parameter]
    public string? Size { get; set; }

    /// <summary>Whether the person is away.</summary>
    [Parameter]
    public bool Away { get; set; }

    /// <summary>Tooltip / accessible name, e.g. the display name.</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Builds e.g. "person-avatar c3 small away"; a null Size adds no size class.
    /// </summary>
    private string CssClass =>
        "person-avatar " + Person.ColorClass +
        (Size is null ? string.Empty : " " + Size) +
        (Away ? " away" : string.Empty);

    /// <summary>The small size shows only the first initial.</summary>
    private string Text => Size == "small" ? Person.Initials[..1] : Person.Initials;
}
