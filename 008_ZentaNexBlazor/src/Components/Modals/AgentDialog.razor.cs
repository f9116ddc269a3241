/*
 * Renders a Fluent UI dialog in which the user fills in a new agent entity through an embedded
 * metadata form. The caller supplies an AgentDialogModel as Content, and the dialog instance
 * arrives as a cascading parameter. The Save button closes through that instance with an OK
 * result. The footer Cancel button and the header close button both go through the instance's
 * cancel path. Property edits in the form go to a local edit service held by this dialog, passed
 * as the form's override.
 */
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Modals;

public class AgentDialog : ComponentBase
{
    /// <summary>
    /// Caller-supplied model. Title, NewAgent and Languages are read on every render, and
    /// HeaderIcon reads NewAgent as well.
    /// </summary>
    [Parameter]
    public AgentDialog.AgentDialogModel? Content { get; set; }

    /// <summary>
    /// Supplied by the enclosing dialog host as a cascading value. SaveAsync and CancelAsync close
    /// the dialog only through this instance.
    /// </summary>
    [CascadingParameter]
    public IDialogInstance? Dialog { get; set; }

    /// <summary>
    /// Created once for each component instance, so every render hands the embedded form the same
    /// edit service object instead of a fresh one.
    /// </summary>
    private readonly IEditMetadataPropertyService _localEdit = new LocalEditMetadataPropertyService();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<FluentDialogBody>(0);
        __builder.AddComponentParameter(1, "FixedHeaderFooter", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        // Title bar: the icon chosen by HeaderIcon, the model's title, a spacer that pushes the
        // close button to the far edge, then the close button itself.
        __builder.AddAttribute(2, "TitleTemplate", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "lib-header");
            __builder2.OpenComponent<FluentIcon<Icon>>(5);
            __builder2.AddComponentParameter(6, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Icon>(HeaderIcon));
            __builder2.AddComponentParameter(7, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Color?>(Color.Custom));
            __builder2.AddComponentParameter(8, "CustomColor", "currentColor");
            __builder2.AddComponentParameter(9, "Class", "lib-header-icon");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\r\n            ");
            __builder2.OpenElement(11, "span");
            __builder2.AddAttribute(12, "class", "lib-header-title");
            __builder2.AddContent(13, Content.Title);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(14, "\r\n            <span class=\"lib-header-spacer\"></span>\r\n            ");
            __builder2.OpenElement(15, "button");
            __builder2.AddAttribute(16, "type", "button");
            __builder2.AddAttribute(17, "class", "lib-close");
            __builder2.AddAttribute(18, "title", "Close");
            // The header close button uses the same CancelAsync handler as the footer Cancel
            // button, so dismissing from either place produces the same cancelled outcome.
            __builder2.AddAttribute(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, CancelAsync));
            __builder2.OpenComponent<FluentIcon<Icons.Regular.Size16.Dismiss>>(20);
            __builder2.AddComponentParameter(21, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Icons.Regular.Size16.Dismiss>(new Icons.Regular.Size16.Dismiss()));
            __builder2.AddComponentParameter(22, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Color?>(Color.Custom));
            __builder2.AddComponentParameter(23, "CustomColor", "currentColor");
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(24, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(25, "div");
            __builder2.AddAttribute(26, "class", "agent-dialog-body");
            // When NewAgent is null, the body div is left empty and only the footer buttons are
            // usable. Save still closes with an OK result in that case.
            if (Content.NewAgent != null)
            {
                // Embedded and IsAlwaysFullWidth adapt the form to the dialog layout.
                // ConfiguredLanguages passes the model's language list, which is empty unless the
                // caller fills it.
                __builder2.OpenComponent<MetadataForms.MetadataForm>(27);
                __builder2.AddComponentParameter(28, "Entity", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EntityResponse>(Content.NewAgent));
                __builder2.AddComponentParameter(29, "Embedded", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(30, "EditServiceOverride", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IEditMetadataPropertyService>(_localEdit));
                __builder2.AddComponentParameter(31, "ConfiguredLanguages", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(Content.Languages));
                __builder2.AddComponentParameter(32, "IsAlwaysFullWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(33, "\r\n        ");
            __builder2.OpenElement(34, "div");
            __builder2.AddAttribute(35, "class", "agent-dialog-footer");
            // The flexible empty span takes up the free space, which pushes the Save and Cancel
            // buttons to the right end of the footer.
            __builder2.AddMarkupContent(36, "<span style=\"flex: 1;\"></span>\r\n            ");
            __builder2.OpenComponent<FluentButton>(37);
            __builder2.AddComponentParameter(38, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ButtonAppearance?>(ButtonAppearance.Primary));
            __builder2.AddComponentParameter(39, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, SaveAsync)));
            __builder2.AddAttribute(40, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(41, "Save");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(42, "\r\n            ");
            __builder2.OpenComponent<FluentButton>(43);
            __builder2.AddComponentParameter(44, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ButtonAppearance?>(ButtonAppearance.Default));
            __builder2.AddComponentParameter(45, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, CancelAsync)));
            __builder2.AddAttribute(46, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(47, "Cancel");
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Input bag for the dialog. By default the title is empty, the language list is an empty new
    /// list, and NewAgent stays null until it is set.
    /// </summary>
    public class AgentDialogModel
    {
        public EntityResponse? NewAgent { get; set; }
        public string Title { get; set; } = string.Empty;
        public List<string> Languages { get; set; } = new();
    }

    #region Methods

    /// <summary>
    /// Recomputed on each render. A Building icon is chosen only when NewAgent's ShapeUri exactly
    /// equals the fixed organization shape URI; otherwise a Person icon is used. A null NewAgent or
    /// null ShapeUri also yields Person, because the null-conditional comparison is then false.
    /// </summary>
    private Icon HeaderIcon
    {
        get
        {
            return Content.NewAgent?.ShapeUri == "https://datadocumentation.org/ns/datadoc#Organization"
                ? new Icons.Regular.Size16.Building()
                : new Icons.Regular.Size16.Person();
        }
    }

    /// <summary>
    /// Closes the dialog with DialogResult.Ok(true). The result carries only the value true, not
    /// the entity or any edited values.
    /// </summary>
    private async Task SaveAsync()
    {
        await Dialog!.CloseAsync(DialogResult.Ok(true));
    }

    /// <summary>
    /// Dismisses the dialog through the instance's cancel path rather than closing with a result.
    /// This handler is shared by the header close button and the footer Cancel button.
    /// </summary>
    private async Task CancelAsync()
    {
        await Dialog!.CancelAsync();
    }

    #endregion
}
