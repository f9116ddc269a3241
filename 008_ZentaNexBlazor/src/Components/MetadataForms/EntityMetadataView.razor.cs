/*
 * Renders an entity's properties as an HTML definition list, one term and one definition per entry
 * in Entity.Properties, in list order. Each term is the property's English label, found through
 * the injected MetadataContext using the entity's shape URI and the property URI. Each definition
 * passes the property value to a MetadataPropertyView. Nothing is rendered while Entity is null.
 */
using System.Linq;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

public class EntityMetadataView : ComponentBase
{
    [Parameter]
    public EntityResponse Entity { get; set; }
    [Inject]
    private MetadataContext MetadataContext { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Entity == null)
        {
            return;
        }

        __builder.OpenElement(0, "dl");
        foreach (EntityProperty property in Entity.Properties)
        {
            MetapropertyBase metapropertyBase = property.Value;
            // The label comes from the "en" entry of the first profile detail. If there are no
            // profile details, no Label dictionary, no "en" key, or a null value, the term is an
            // empty string.
            string text = MetadataContext.GetMetapropertyInfo(Entity.ShapeUri, metapropertyBase.Uri).ProfileDetails.FirstOrDefault()?.Label is { } labels && labels.TryGetValue("en", out var label) ? label ?? "" : "";
            __builder.OpenElement(1, "dt");
            __builder.AddContent(2, text);
            __builder.CloseElement();
            __builder.AddMarkupContent(3, "\r\n        ");
            __builder.OpenElement(4, "dd");
            __builder.OpenComponent<MetadataPropertyView>(5);
            __builder.AddComponentParameter(6, "Metaproperty", metapropertyBase);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
