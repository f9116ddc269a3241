namespace ZentaNex.Blazor.Components.Controls;

using Microsoft.AspNetCore.Components;
using ZentaNex.Blazor.Services;
using Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Renders one embedded <see cref="InlineEntity"/> inline, using the existing
/// <c>MetadataForm</c> in embedded mode over a local
/// <see cref="LocalEditMetadataPropertyService"/>.
/// It never sends anything itself; the parent simply receives a "changed" signal
/// after each nested edit.
/// <para>
/// The form's input is recomputed from the live <see cref="Entity"/>'s id, shape and
/// properties whenever a different entity is passed in.
/// </para>
/// </summary>
public partial class InlineEntityEditor
{
    [Parameter]
    public required InlineEntity Entity { get; set; }

    /// <summary>
    /// Fired after every nested edit. Carries no payload.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    // Forwarded to the nested form.
    [Parameter] public List<string> ConfiguredLanguages { get; set; } = [];

    /// <summary>
    /// One local service per editor instance; edits go through it instead of the shared edit
    /// service.
    /// </summary>
    private readonly IEditMetadataPropertyService _localEdit =
        new LocalEditMetadataPropertyService();

    // The form's input is a snapshot; recompute it whenever the live inline
    // entity is replaced.
    private EntityResponse? _mirror;
    private InlineEntity? _mirrored;

    protected override void OnParametersSet()
    {
        // Reference comparison, so a re-render with the same instance keeps the current snapshot;
        // only a different entity object rebuilds it.
        if (!ReferenceEquals(_mirrored, Entity))
        {
            _mirrored = Entity;
            // Properties is assigned, not copied, so nested edits may reach the live entity's
            // properties through this snapshot.
            _mirror = new EntityResponse
            {
                Id = Entity.Id,
                ShapeUri = Entity.ShapeUri,
                Properties = Entity.Properties,
            };
        }
    }

    /// <summary>
    /// No payload; the parent has to read the entity itself to see what changed.
    /// </summary>
    private Task OnNestedEditedAsync() => Changed.InvokeAsync();
}
