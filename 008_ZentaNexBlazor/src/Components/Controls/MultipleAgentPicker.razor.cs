/*
 * A multi-select input for agent entities, meaning people or organizations, bound to a list held
 * in Value. A FluentAutocomplete searches the catalog for the cascaded OrgId, limited to two shape
 * identifiers, and shows each selected agent as a badge with its own remove button. A menu next to
 * it opens the AgentPicker dialog to create a Person or Organization, and any agent it returns is
 * appended to the list. Searching changes nothing; selecting from the autocomplete, creating and
 * removing each write Value and raise ValueChanged, so the parent binding sees every change.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls
{
    /// <summary>
    /// Value can be null until the user first selects or creates an agent; AddNewAgent creates the
    /// list, and RemoveSelectedItemAsync does nothing while Value is null.
    /// </summary>
    public class MultipleAgentPicker : FluentInputBase<List<EntityResponse>>
    {
        public MultipleAgentPicker(LibraryConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Only the ancestor value named "OrgId" is picked up; it is passed to every catalog search
        /// and to every new-agent dialog.
        /// </summary>
        [CascadingParameter(Name = "OrgId")]
        public Guid OrgId { get; set; }

        private FluentAutocomplete<EntityResponse, EntityResponse>? autoComplete;

        /// <summary>
        /// Limits the search to the Person and Organization shapes; the two menu items use the same
        /// two identifiers when creating agents.
        /// </summary>
        private static readonly string[] AgentShapeUris = ["https://datadocumentation.org/ns/datadoc#Person", "https://datadocumentation.org/ns/datadoc#Organization"];

        /// <summary>
        /// Whitespace-only text becomes null, so the catalog is queried without a text filter. The
        /// cap then depends on whether text was typed: clearing the box yields at most the first 10
        /// results, while typing "an" yields up to 100 matches.
        /// </summary>
        private async Task OnAgentOptionsSearch(OptionsSearchEventArgs<EntityResponse> e)
        {
            var searchText = string.IsNullOrWhiteSpace(e.Text) ? null : e.Text;

            var filteredAndSortedAgents = await CatalogClient.ListEntitiesAsync(OrgId, AgentShapeUris, searchText);
            e.Items = filteredAndSortedAgents.Take(string.IsNullOrWhiteSpace(e.Text) ? 10 : 100);
        }

        /// <summary>
        ///     Shows the dialog to add a new agent, then adds the new 
        ///     agent to the selected agents, if created.  The decider of 
        ///     whether the add new agent dialog is full, partial, or not 
        ///     shown is in the <see cref="AgentPicker"/>.
        /// </summary>
        private async Task AddNewAgent(string shapeUri)
        {
            // The last argument is an empty collection; a null result means no agent came back
            // from the dialog, and the selection is left as it was.
            var agent = await AgentPicker.GetNewAgent(shapeUri, OrgId, DialogService, CatalogClient, MetadataContext, []);

            if (agent == null) return;
            // The list is created here so that the first agent can be added even when nothing has
            // been selected yet.
            Value ??= [];
            Value.Add(agent);
            await ValueChanged.InvokeAsync(Value);
        }

        /// <summary>
        /// Receives the whole new selection from the autocomplete and replaces Value with a new
        /// list built from it, or with null if none is given.
        /// </summary>
        private void OnSelectedOptionsChanged(IEnumerable<EntityResponse>? newValue)
        {
            Value = newValue?.ToList();
            ValueChanged.InvokeAsync(Value);
        }

        /// <summary>
        /// Agents cannot be built from free text, so parsing always fails with a fixed message;
        /// values arrive only through the selection and menu handlers.
        /// </summary>
        protected override bool TryParseValueFromString(
        string? value,
        out List<EntityResponse>? result,
        out string? validationErrorMessage)
        {
            result = null;
            validationErrorMessage = "Agents cannot be parsed from text.";
            return false;
        }

        [Inject]
        private MetadataContext MetadataContext { get; set; } = null!;

        [Inject]
        private IDialogService DialogService { get; set; } = null!;

        [Inject]
        private ICatalogClient CatalogClient { get; set; } = null!;

        /// <summary>
        /// Called by a badge's dismiss button; List.Remove drops only the first item equal to the
        /// given agent.
        /// </summary>
        public async Task RemoveSelectedItemAsync(EntityResponse agent)
        {
            if (Value == null) return;
            Value.Remove(agent);
            await ValueChanged.InvokeAsync(Value);
        }

        /// <summary>
        /// Lays out a flex row: the autocomplete's wrapper grows to fill the width, and the add
        /// menu sits beside it, aligned to the bottom edge.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "Id");
            builder.AddAttribute(2, "style", "display: flex; align-items: flex-end; gap: 8px;");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "flex-grow: 1;");
            builder.OpenComponent<FluentAutocomplete<EntityResponse, EntityResponse>>(5);
            builder.AddComponentParameter(6, "AutoComplete", "off");
            builder.AddComponentParameter(7, "Multiple", true);
            builder.AddComponentParameter(8, "Style", "width: 100%;");
            builder.AddComponentParameter(9, "Label", Label);
            builder.AddComponentParameter(10, "LabelTemplate", LabelTemplate);
            builder.AddComponentParameter(11, "OnOptionsSearch",
                EventCallback.Factory.Create<OptionsSearchEventArgs<EntityResponse>>(this, OnAgentOptionsSearch));
            builder.AddComponentParameter(12, "OptionText",
                (Func<EntityResponse, string>)(agent => AgentPicker.GetAgentDisplayName(agent, MetadataContext)));
            builder.AddComponentParameter(13, "Required", (bool?)Required);
            // Passes Value itself as the selection, so agents added by AddNewAgent or removed by
            // RemoveSelectedItemAsync appear on the next render.
            builder.AddComponentParameter(14, "SelectedItems", (IEnumerable<EntityResponse>?)Value);
            builder.AddComponentParameter(15, "SelectedItemsChanged",
                EventCallback.Factory.Create<IEnumerable<EntityResponse>>(this, newValue => OnSelectedOptionsChanged(newValue)));
            // Each option shows an icon before its name, chosen by IsPerson first and then
            // IsOrganization; an agent that matches neither shows only its name.
            builder.AddAttribute(16, "OptionTemplate", (RenderFragment<EntityResponse>)(agent => optionBuilder =>
            {
                optionBuilder.OpenElement(17, "div");
                optionBuilder.AddAttribute(18, "style", "display:flex;align-items:center;gap:6px;");
                if (agent.IsPerson())
                {
                    optionBuilder.OpenComponent<FluentIcon<Icons.Regular.Size20.Person>>(19);
                    optionBuilder.AddComponentParameter(20, "Value", new Icons.Regular.Size20.Person());
                    optionBuilder.CloseComponent();
                }
                else if (agent.IsOrganization())
                {
                    optionBuilder.OpenComponent<FluentIcon<Icons.Regular.Size20.Building>>(21);
                    optionBuilder.AddComponentParameter(22, "Value", new Icons.Regular.Size20.Building());
                    optionBuilder.CloseComponent();
                }
                optionBuilder.OpenElement(23, "span");
                optionBuilder.AddContent(24, AgentPicker.GetAgentDisplayName(agent, MetadataContext));
                optionBuilder.CloseElement();
                optionBuilder.CloseElement();
            }));
            // Each selected agent becomes a filled badge holding an icon, its display name cut
            // short with an ellipsis when space runs out, and a dismiss button bound to that
            // agent.
            builder.AddAttribute(25, "SelectedOptionTemplate", (RenderFragment<EntityResponse>)(agent => selectedBuilder =>
            {
                selectedBuilder.OpenComponent<FluentBadge>(26);
                selectedBuilder.AddComponentParameter(27, "Appearance", (BadgeAppearance?)BadgeAppearance.Filled);
                selectedBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(badgeBuilder =>
                {
                    badgeBuilder.OpenElement(29, "div");
                    badgeBuilder.AddAttribute(30, "style", "display:flex;align-items:center;gap:4px;white-space:nowrap;overflow:hidden;");
                    if (agent.IsPerson())
                    {
                        badgeBuilder.OpenComponent<FluentIcon<Icons.Regular.Size16.Person>>(31);
                        badgeBuilder.AddComponentParameter(32, "Value", new Icons.Regular.Size16.Person());
                        badgeBuilder.AddComponentParameter(33, "Style", "flex-shrink:0;");
                        badgeBuilder.CloseComponent();
                    }
                    else if (agent.IsOrganization())
                    {
                        badgeBuilder.OpenComponent<FluentIcon<Icons.Regular.Size16.Building>>(34);
                        badgeBuilder.AddComponentParameter(35, "Value", new Icons.Regular.Size16.Building());
                        badgeBuilder.AddComponentParameter(36, "Style", "flex-shrink:0;");
                        badgeBuilder.CloseComponent();
                    }
                    badgeBuilder.OpenElement(37, "span");
                    badgeBuilder.AddAttribute(38, "style", "overflow:hidden;text-overflow:ellipsis;");
                    badgeBuilder.AddContent(39, AgentPicker.GetAgentDisplayName(agent, MetadataContext));
                    badgeBuilder.CloseElement();
                    badgeBuilder.OpenComponent<FluentButton>(41);
                    badgeBuilder.AddComponentParameter(42, "Appearance", (ButtonAppearance?)ButtonAppearance.Transparent);
                    badgeBuilder.AddComponentParameter(43, "IconStart", (Icon)new Icons.Regular.Size16.Dismiss());
                    badgeBuilder.AddComponentParameter(44, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSelectedItemAsync(agent)));
                    badgeBuilder.AddComponentParameter(45, "Style", "flex-shrink:0;");
                    badgeBuilder.CloseComponent();
                    badgeBuilder.CloseElement();
                }));
                selectedBuilder.CloseComponent();
            }));
            // Keeps the rendered autocomplete instance in the autoComplete field.
            builder.AddComponentReferenceCapture(46, value => autoComplete = (FluentAutocomplete<EntityResponse, EntityResponse>)value);
            builder.CloseComponent();
            builder.CloseElement();

            // Builds the add menu: a button opens a list of two items, each calling AddNewAgent
            // with the Person or Organization identifier.
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "style", "margin-bottom: 1px;");
            builder.OpenComponent<FluentMenu>(50);
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<FluentMenuButton>(52);
                menuBuilder.AddComponentParameter(53, "Appearance", (ButtonAppearance?)ButtonAppearance.Default);
                menuBuilder.AddComponentParameter(54, "IconStart", (Icon)new Icons.Regular.Size20.Add());
                menuBuilder.CloseComponent();
                menuBuilder.OpenComponent<FluentMenuList>(56);
                menuBuilder.AddAttribute(57, "ChildContent", (RenderFragment)(listBuilder =>
                {
                    listBuilder.OpenComponent<FluentMenuItem>(58);
                    listBuilder.AddComponentParameter(59, "IconStart", (Icon)new Icons.Regular.Size20.Person());
                    listBuilder.AddComponentParameter(60, "OnClick",
                        EventCallback.Factory.Create<MenuItemEventArgs>(this, () => AddNewAgent("https://datadocumentation.org/ns/datadoc#Person")));
                    listBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(62, "Add Person")));
                    listBuilder.CloseComponent();

                    listBuilder.OpenComponent<FluentMenuItem>(64);
                    listBuilder.AddComponentParameter(65, "IconStart", (Icon)new Icons.Regular.Size20.Building());
                    listBuilder.AddComponentParameter(66, "OnClick",
                        EventCallback.Factory.Create<MenuItemEventArgs>(this, () => AddNewAgent("https://datadocumentation.org/ns/datadoc#Organization")));
                    listBuilder.AddAttribute(67, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(68, "Add Organization")));
                    listBuilder.CloseComponent();
                }));
                menuBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
