/*
 * Provides a form input for picking a person or organization entity from the catalog, or for
 * creating one on the spot. When the user types in the autocomplete, OnAgentOptionsSearch queries
 * the catalog for both agent shapes and returns the results as options. GetAgentDisplayName
 * supplies the label for every option and for the selected value. The add menu calls AddNewAgent,
 * which uses the static GetNewAgent to open a dialog, create the entity, and then set Value and
 * raise ValueChanged. Selecting and creating both update the bound value, while parsing from text
 * is always rejected.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Components.Modals;
using static ZentaNex.Blazor.Components.Modals.AgentDialog;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using static Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20;
using System;
using Size16Icons = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;

namespace ZentaNex.Blazor.Components.Controls;

public class AgentPicker : FluentInputBase<EntityResponse>
{
    /// <summary>
    /// These are the two shape URIs that count as agents, and the search sends both, so its results
    /// mix persons and organizations. GetNewAgent and the add menu repeat the same literals, so a
    /// new agent shape has to be added in each of those places.
    /// </summary>
    static readonly string[] AgentShapeUris =
    [
        "https://datadocumentation.org/ns/datadoc#Person",
        "https://datadocumentation.org/ns/datadoc#Organization"
    ];
    
    [Inject]
    MetadataContext MetadataContext { get; set; } = default!;
    
    [Inject]
    IDialogService DialogService { get; set; } = default!;
    
    [Inject]
    ICatalogClient CatalogClient { get; set; } = default!;
    
    /// <inheritdoc />
    public AgentPicker(LibraryConfiguration configuration) : base(configuration)
    {
    }
    
    /// <summary>
    /// This value is cascaded by name from an ancestor and scopes both the entity search and the
    /// creation of new entities.
    /// </summary>
    [CascadingParameter(Name = "OrgId")]
    public Guid OrgId { get; set; }
    
    /// <summary>
    /// This field is only assigned by the reference capture in BuildRenderTree, so it holds no
    /// instance until the first render.
    /// </summary>
    FluentAutocomplete<EntityResponse, EntityResponse> autoComplete = default!;
    
    /// <summary>
    /// Called by the autocomplete on each search. It fills e.Items with matching person and
    /// organization entities for the current org.
    /// </summary>
    async Task OnAgentOptionsSearch(OptionsSearchEventArgs<EntityResponse> e)
    {
        // Blank or whitespace input is sent as null, so the catalog query is unfiltered instead of
        // searching for spaces.
        var text = string.IsNullOrWhiteSpace(e.Text) ? null : e.Text;
        var agents = await CatalogClient.ListEntitiesAsync(OrgId, AgentShapeUris, text);
        // With no search text, only the first 10 results are offered; with text, up to 100 are
        // offered. For example, 250 matches for "an" produce 100 options.
        e.Items = agents.Take(string.IsNullOrWhiteSpace(e.Text) ? 10 : 100);
    }

    /// <summary>
    /// This instance overload binds the injected metadata context, so it can be passed as
    /// OptionText and called from the render templates.
    /// </summary>
    public string GetAgentDisplayName(EntityResponse agent) => GetAgentDisplayName(agent, MetadataContext);
    
    /// <summary>
    /// The name sources are tried from most specific to a fixed placeholder. Persons use the full
    /// name, then the given and family names; organizations use the localized name, then the legal
    /// name.
    /// </summary>
    public static string GetAgentDisplayName(EntityResponse agent, MetadataContext metadataContext)
    {
        if (agent.IsPerson())
        {
            var personName = agent.GetPersonName(metadataContext);
            if (!string.IsNullOrEmpty(personName))
            {
                return personName;
            }
            
            // The name is assembled from whichever parts exist. Given "Ada" alone gives "Ada",
            // both parts give "Ada Lovelace", and neither part gives "Unnamed Person".
            List<string> parts = [];
            var given = agent.GetGivenName(metadataContext);
            var family = agent.GetFamilyName(metadataContext);

            if (!string.IsNullOrEmpty(given))
            {
                parts.Add(given);
            }

            if (!string.IsNullOrEmpty(family))
            {
                parts.Add(family);
            }

            return parts.Count > 0 ? string.Join(" ", parts) : "Unnamed Person";
        }

        if (agent.IsOrganization())
        {
            // Takes the first entry of the name's values, with no preference for any language.
            var orgName = agent.GetOrgName(metadataContext)?.Values.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(orgName))
            {
                // Use legalName directly since it's not localizable
                orgName = agent.GetString(
                    metadataContext,
                    "https://datadocumentation.org/ns/datadoc#legalName"
                );
            }

            // The placeholder is used only when orgName is null after both lookups.
            return orgName ?? "Unnamed Organization";
        }

        // Entities that are neither persons nor organizations get this label.
        return "Unknown Agent";
    }

    /// <summary>
    /// Returns null for an unknown shape or a cancelled dialog. Otherwise it creates the entity
    /// under orgId and returns the locally built entity carrying the server-assigned Id. It is
    /// static so other components can call it with their own services.
    /// </summary>
    public static async Task<EntityResponse?> GetNewAgent(
        string shapeUri,
        Guid orgId,
        IDialogService dialogService,
        ICatalogClient catalogClient,
        MetadataContext metadataContext,
        IReadOnlyList<string> languages)
    {
        // Only the two agent shapes get a title, and any other URI maps to null, which ends the
        // method before a dialog opens.
        var title = shapeUri switch
        {
            "https://datadocumentation.org/ns/datadoc#Person" => "Add New Person",
            "https://datadocumentation.org/ns/datadoc#Organization" => "Add New Organization",
            _ => null
        };
        
        if (title is null)
        {
            return null;
        }
        
        var newAgent = new EntityResponse
        {
            ShapeUri = shapeUri,
            Properties = []
        };
        
        metadataContext.Apply(newAgent);

        // An empty language list falls back to English alone. AddNewAgent always passes an empty
        // list, so that path always gets ["en"].
        var dialogContent = new AgentDialogModel
        {
            Title = title,
            Languages = languages.Count > 0 ? [..languages] : ["en"],
            NewAgent = newAgent,
        };

        // The create request below reads newAgent.Properties after this dialog closes, so it sends
        // whatever the dialog left on that object.
        var result = await dialogService.ShowDialogAsync<AgentDialog>(new DialogOptions
        {
            Class = "lib-dialog",
            Modal = true,
            Width = "550px",
            Parameters =
            {
                ["Content"] = dialogContent,
            },
        });
        // A cancelled dialog returns null before anything is sent to the catalog.
        if (result.Cancelled)
        {
            return null;
        }

        // Only each property's Value is copied into the request; no other property field is
        // carried over.
        var create = new CreateEntityRequest
        {
            ShapeUri = newAgent.ShapeUri,
            Properties = newAgent.Properties.Select(p => new EntityPropertyUpdate
            {
                Value = p.Value
            }).ToList()
        };

        // Only the Id is taken from the server response. The caller receives the locally built
        // newAgent, not the returned object.
        var newEntity = await catalogClient.CreateOrgEntityAsync(orgId, create);
        newAgent.Id = newEntity.Id;

        return newAgent;
    }

    /// <summary>
    /// Handles the add menu items. If an agent of the given shape was created, it becomes the
    /// selected value; otherwise nothing changes.
    /// </summary>
    private async Task AddNewAgent(string shapeUri)
    {
        var newAgent = await GetNewAgent(shapeUri, OrgId, DialogService, CatalogClient, 
            MetadataContext, []);

        if (newAgent is null)
        {
            return;
        }
        
        // This step follows awaited dialog and network calls, so it runs through InvokeAsync on
        // the component's dispatcher. It sets Value, notifies the bound parent through
        // ValueChanged, and then requests a re-render.
        await InvokeAsync(async () =>
        {
            Value = newAgent;
            await ValueChanged.InvokeAsync(Value);
            StateHasChanged();
        });
    }

    /// <summary>
    /// ValueChanged fires only when the new option differs from the current Value by Equals, so
    /// reselecting the same entity raises nothing.
    /// </summary>
    async Task OnSelectedOptionChanged(EntityResponse newValue)
    {
        if (!Equals(Value, newValue))
        {
            Value = newValue;
            await ValueChanged.InvokeAsync(Value);
        }
    }

    /// <summary>
    /// Parsing from text always fails with this message, so the value can only be set by selection
    /// or creation.
    /// </summary>
    protected override bool TryParseValueFromString(
        string value, out EntityResponse result,
        out string validationErrorMessage)
    {
        result = default!;
        validationErrorMessage = "An agent cannot be parsed from text.";
        return false;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer flex row lets the autocomplete grow to fill the space, with the add menu
        // aligned to its bottom edge.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "style", "display: flex; align-items: flex-end; gap: 8px;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "flex-grow: 1;");
        // A single-select autocomplete whose search, labels and selection all go through this
        // component's methods. SelectedOption mirrors Value on every render.
        builder.OpenComponent<FluentAutocomplete<EntityResponse, EntityResponse>>(5);
        builder.AddComponentParameter(6, "AutoComplete", "off");
        builder.AddComponentParameter(7, "Multiple", false);
        builder.AddComponentParameter(8, "Style", "width: 100%;");
        builder.AddComponentParameter(9, "Label", Label);
        builder.AddComponentParameter(10, "AriaLabel", AriaLabel);
        builder.AddComponentParameter(11, "LabelTemplate", LabelTemplate);
        builder.AddComponentParameter(12, "OnOptionsSearch",
            EventCallback.Factory.Create<OptionsSearchEventArgs<EntityResponse>>(this, OnAgentOptionsSearch));
        builder.AddComponentParameter(13, "OptionText", new Func<EntityResponse, string>(GetAgentDisplayName));
        builder.AddComponentParameter(14, "Required", Required);
        builder.AddComponentParameter(15, "SelectedOption", Value);
        builder.AddComponentParameter(16, "SelectedOptionChanged",
            EventCallback.Factory.Create<EntityResponse>(this, OnSelectedOptionChanged));
        // Each option row shows a 20px person or building icon before the name; entities of any
        // other shape show the name alone.
        builder.AddComponentParameter(17, "OptionTemplate", (RenderFragment<EntityResponse>)(agent => optionBuilder =>
        {
            optionBuilder.OpenElement(18, "div");
            optionBuilder.AddAttribute(19, "style", "display:flex;align-items:center;gap:6px;");
            if (agent.IsPerson())
            {
                optionBuilder.OpenComponent<FluentIcon<Person>>(20);
                optionBuilder.AddComponentParameter(21, "Value", new Person());
                optionBuilder.CloseComponent();
            }
            else if (agent.IsOrganization())
            {
                optionBuilder.OpenComponent<FluentIcon<Building>>(22);
                optionBuilder.AddComponentParameter(23, "Value", new Building());
                optionBuilder.CloseComponent();
            }
            optionBuilder.OpenElement(24, "span");
            optionBuilder.AddContent(25, GetAgentDisplayName(agent));
            optionBuilder.CloseElement();
            optionBuilder.CloseElement();
        }));
        // The selected value uses the same layout with 16px icons and a smaller gap.
        builder.AddComponentParameter(26, "SelectedOptionTemplate", (RenderFragment<EntityResponse>)(agent => selectedBuilder =>
        {
            selectedBuilder.OpenElement(27, "div");
            selectedBuilder.AddAttribute(28, "style", "display:flex;align-items:center;gap:4px;");
            if (agent.IsPerson())
            {
                selectedBuilder.OpenComponent<FluentIcon<Size16Icons.Person>>(29);
                selectedBuilder.AddComponentParameter(30, "Value", new Size16Icons.Person());
                selectedBuilder.CloseComponent();
            }
            else if (agent.IsOrganization())
            {
                selectedBuilder.OpenComponent<FluentIcon<Size16Icons.Building>>(31);
                selectedBuilder.AddComponentParameter(32, "Value", new Size16Icons.Building());
                selectedBuilder.CloseComponent();
            }
            selectedBuilder.OpenElement(33, "span");
            selectedBuilder.AddContent(34, GetAgentDisplayName(agent));
            selectedBuilder.CloseElement();
            selectedBuilder.CloseElement();
        }));
        builder.AddComponentReferenceCapture(35,
            value => autoComplete = (FluentAutocomplete<EntityResponse, EntityResponse>)value);
        builder.CloseComponent();
        builder.CloseElement();

        // The add menu is a button that opens two items, and each item calls AddNewAgent with one
        // of the agent shape URIs.
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "style", "margin-bottom: 1px;");
        builder.OpenComponent<FluentMenu>(38);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<FluentMenuButton>(40);
            menuBuilder.AddComponentParameter(41, "Appearance", ButtonAppearance.Default);
            menuBuilder.AddComponentParameter(42, "IconStart", new Add());
            menuBuilder.CloseComponent();

            menuBuilder.OpenComponent<FluentMenuList>(43);
            menuBuilder.AddAttribute(44, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<FluentMenuItem>(45);
                listBuilder.AddComponentParameter(46, "IconStart", new Person());
                listBuilder.AddComponentParameter(47, "OnClick",
                    EventCallback.Factory.Create<MenuItemEventArgs>(this,
                        () => AddNewAgent("https://datadocumentation.org/ns/datadoc#Person")));
                listBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.AddContent(49, "Add Person");
                }));
                listBuilder.CloseComponent();

                listBuilder.OpenComponent<FluentMenuItem>(50);
                listBuilder.AddComponentParameter(51, "IconStart", new Building());
                listBuilder.AddComponentParameter(52, "OnClick",
                    EventCallback.Factory.Create<MenuItemEventArgs>(this,
                        () => AddNewAgent("https://datadocumentation.org/ns/datadoc#Organization")));
                listBuilder.AddAttribute(53, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.AddContent(54, "Add Organization");
                }));
                listBuilder.CloseComponent();
            }));
            menuBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
