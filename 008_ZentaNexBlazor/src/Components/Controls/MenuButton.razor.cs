using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Utilities;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Renders a menu whose trigger is a menu button labelled with Text and IconStart, with
/// ChildContent placed inside the menu list.
/// </summary>
public class MenuButton : FluentComponentBase
{
    private Color _iconColor;
    private string _buttonId;

    /// <inheritdoc />
    public MenuButton(LibraryConfiguration configuration) : base(configuration)
    {
    }

    protected string MenuStyleValue => new StyleBuilder(MenuStyle).Build();

    /// <summary>
    /// The underlying FluentButton component instance.
    /// </summary>
    [Parameter]
    public FluentButton? Button { get; set; }

    /// <summary>
    /// Specifies the appearance style of the button or anchor, as defined by <see cref="ButtonAppearance"/>.
    /// </summary>
    [Parameter]
    public ButtonAppearance? ButtonAppearance { get; set; }

    /// <summary>
    /// The underlying Menu component instance.
    /// </summary>
    [Parameter]
    public FluentMenu? Menu { get; set; }

    /// <summary>
    /// Gets or sets the text content of the element.
    /// </summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>
    /// Gets or sets the start icon of the button.
    /// </summary>
    [Parameter]
    public Icon? IconStart { get; set; }

    /// <summary>
    /// Gets or sets a custom CSS style for the button html element.
    /// </summary>
    [Parameter]
    public string? ButtonStyle { get; set; }

    /// <summary>
    /// Gets or sets a custom CSS style for the menu html element.
    /// </summary>
    [Parameter]
    public string? MenuStyle { get; set; }
    
    /// <summary>
    /// Gets or sets the content to be rendered inside the menu.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        _buttonId = Identifier.NewId();
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Only the default and outline appearances get a neutral icon colour; every other
        // appearance gets the fill colour. Recomputed on each parameter set so a changed
        // appearance takes effect.
        _iconColor = ButtonAppearance is null or Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Outline
            ? Color.Neutral
            : Color.Fill;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fluent-menubutton-container");
        // An attribute with no value, added so CSS isolation rules scoped to this component apply
        // to the container.
        builder.AddAttribute(2, "b-zg3hxxgacb");

        builder.OpenComponent<FluentMenu>(3);
        // The style is built from MenuStyle on every render, so changes to MenuStyle take effect
        // without extra state.
        builder.AddComponentParameter(4, "Style", MenuStyleValue);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<FluentMenuButton>(6);
            menuBuilder.AddComponentParameter(7, "Appearance", ButtonAppearance);
            menuBuilder.AddComponentParameter(8, "Style", ButtonStyle);
            menuBuilder.AddComponentParameter(9, "IconStart", IconStart);
            menuBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(11, Text);
            }));
            // Overwrites the Button parameter with the rendered instance after each render, so a
            // value passed in by the parent is replaced.
            menuBuilder.AddComponentReferenceCapture(12, value => Button = (FluentMenuButton)value);
            menuBuilder.CloseComponent();

            menuBuilder.OpenComponent<FluentMenuList>(13);
            menuBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.AddContent(15, ChildContent);
            }));
            menuBuilder.CloseComponent();
        }));
        // Overwrites the Menu parameter with the rendered instance in the same way as Button.
        builder.AddComponentReferenceCapture(16, value => Menu = (FluentMenu)value);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
