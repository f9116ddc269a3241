using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;


namespace ZentaNex.Blazor.Components.MetadataForms;

public partial class MetadataForm : ComponentBase, IDisposable
{
    /// <summary>Current edit state for each field being saved, keyed by property URI.</summary>
    private readonly Dictionary<string, FieldSaveState> _saveState = new();

    private readonly Dictionary<string, RemoteEditInfo> _remoteChanges = new();

    private readonly Dictionary<string, ConflictInfo> _conflicts = new();

    private readonly HashSet<string> _flashing = new();

    private readonly Dictionary<string, int> _saveGeneration = new();

    private readonly Dictionary<string, string> _typed = new();

    private readonly Dictionary<string, ElementReference> _fieldElements = new();

    private readonly CancellationTokenSource _lifetime = new();

    private readonly Guid _editorRegistrationId = Guid.NewGuid();

    /// <summary>The view model for each form control.</summary>
    public List<MetadataPropertyViewModel> PropertyViewModels { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing else renders until both Entity and MetadataContext are set. Everything below can
        // rely on them being non-null.
        if (Entity == null || MetadataContext == null)
        {
            __builder.AddMarkupContent(0, "<div>Loading...</div>");
            return;
        }
        // Descendant editors read the read-only flag through this cascading value named
        // "MetadataReadOnly". Renaming it breaks every consumer that looks it up by name.
        __builder.OpenComponent<CascadingValue<bool>>(1);
        __builder.AddComponentParameter(2, "Name", "MetadataReadOnly");
        __builder.AddComponentParameter(3, "Value", IsReadOnly);
        __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", ContainerCssClass);
            // Embedded forms drop the title and completion header and use a different fields
            // container class. The alert block still shows in both modes.
            if (!Embedded)
            {
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "metaform-header");
                __builder2.OpenElement(9, "div");
                __builder2.AddAttribute(10, "style", "min-width: 0;");
                __builder2.OpenElement(11, "div");
                __builder2.AddAttribute(12, "class", "metaform-title");
                // A blank or whitespace SelectedTopic falls back to the generic "Metadata" title.
                __builder2.AddContent(13, string.IsNullOrWhiteSpace(SelectedTopic) ? "Metadata" : SelectedTopic);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(14, "\r\n                    ");
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "class", "metaform-subtitle");
                // With ActiveFilledCount 3 and ActiveTotalCount 7, this reads "3 of 7 required
                // fields completed" in the required view and "3 of 7 fields completed" otherwise.
                __builder2.AddContent(17, ActiveFilledCount);
                __builder2.AddContent(18, " of ");
                __builder2.AddContent(19, ActiveTotalCount);
                __builder2.AddContent(20, " ");
                __builder2.AddContent(21, IsRequiredFieldsView ? "required fields" : "fields");
                __builder2.AddContent(22, " completed");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            if (_needsAuthentication || _recoveryError is not null)
            {
                __builder2.OpenElement(23, "div");
                __builder2.AddAttribute(24, "role", "alert");
                __builder2.AddAttribute(25, "style", "padding: 12px;");
                __builder2.OpenElement(26, "p");
                // When the session expired and a recovery error also exists, the session message
                // wins. The recovery error only surfaces once authentication is no longer needed.
                __builder2.AddContent(27, _needsAuthentication
                        ? "Your session has expired. Sign in to save your changes."
                        : _recoveryError);
                __builder2.CloseElement();
                // Signing in is offered only for an expired session. A reload failure gets only
                // the discard button.
                if (_needsAuthentication)
                {
                    __builder2.OpenComponent<FluentButton>(28);
                    __builder2.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SignInAsync)));
                    __builder2.AddAttribute(30, "ChildContent", (RenderFragment)((__builder3) =>
                    {
                        __builder3.AddContent(31, "Save draft and sign in");
                    }));
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<FluentButton>(32);
                __builder2.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(DiscardDraftAsync)));
                // Discarding is blocked while any field is still in the Saving state, so a reload
                // cannot race an in-flight save.
                __builder2.AddComponentParameter(34, "Disabled", _saveState.Values.Any(p => p.Status == FieldSaveStatus.Saving));
                __builder2.AddAttribute(35, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(36, "Discard draft and reload");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(37, "div");
            __builder2.AddAttribute(38, "class", Embedded ? "metaform-embedded-fields" : "metaform-scroll");
            // The topic tracker starts as null on each render, so the first field in the required
            // view always opens a group header.
            string? __currentTopic = null;
            // The required-fields view with no fields shows an explanatory line instead of an
            // empty scroll area. The all-fields view shows nothing in that case.
            if (IsRequiredFieldsView && !ActiveFields.Any())
            {
                __builder2.AddMarkupContent(39, "<div class=\"metaform-group-empty\">No active profile requires any field.</div>");
            }
            foreach (MetadataPropertyViewModel propertyModel in ActiveFields)
            {
                string uri = propertyModel.Property.Uri;
                // The conflict is looked up once and shared by the region context and the field
                // editor, so both see the same value within one render.
                ConflictInfo? conflict = GetConflict(uri);
                // Topic headers are emitted only when the topic differs from the previous field's
                // topic, so ActiveFields must arrive grouped by topic. If one topic shows up in
                // two separate runs, its header renders twice with the same "group:" key among
                // siblings, and Blazor rejects duplicate sibling keys.
                if (IsRequiredFieldsView && propertyModel.Topic != __currentTopic)
                {
                    __currentTopic = propertyModel.Topic;
                    // The topic is copied into a loop-local variable so the "Go to topic" click
                    // handler of each header captures its own topic, not whatever __currentTopic
                    // holds when the click happens.
                    string topicName = propertyModel.Topic;
                    __builder2.OpenElement(40, "div");
                    __builder2.AddAttribute(41, "class", "metaform-group");
                    __builder2.SetKey("group:" + topicName);
                    __builder2.OpenElement(42, "span");
                    __builder2.AddAttribute(43, "class", "metaform-group-name");
                    __builder2.AddContent(44, topicName);
                    __builder2.CloseElement();
                    // The jump link is rendered only when a parent subscribed to TopicRequested,
                    // so a button is never shown that would do nothing.
                    if (TopicRequested.HasDelegate)
                    {
                        __builder2.OpenElement(45, "button");
                        __builder2.AddAttribute(46, "type", "button");
                        __builder2.AddAttribute(47, "class", "metaform-group-link");
                        __builder2.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TopicRequested.InvokeAsync(topicName)));
                        __builder2.AddContent(49, "Go to topic");
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                var editors = EditorsOf(uri);
                __builder2.OpenComponent<StableRenderRegion>(50);
                __builder2.AddComponentParameter(51, "Value", propertyModel);
                // Everything that changes how a field looks is passed as this tuple alongside the
                // view model. PeerAge is computed from DateTime.UtcNow at render time, so it
                // differs on each render while a remote mark exists for the field.
                __builder2.AddComponentParameter(52, "Context", (
                    Css: FieldCssClasses(uri),
                    SaveStatus: GetSave(uri)?.Status,
                    Slow: GetSave(uri)?.Slow,
                    Remote: GetRemote(uri),
                    Conflict: conflict,
                    ConfiguredLanguages,
                    IsReadOnly,
                    Peers: (
                        Editors: Datasets.Blazor.Services.LivePerson.Key(editors),
                        PeerAge: GetRemote(uri)?.Age(DateTime.UtcNow))));
                __builder2.AddAttribute(53, "ChildContent", RenderFieldEditor(propertyModel, uri, conflict, editors));
                // Keying each field region by property URI keeps a field's component state
                // attached to that field when the list changes order or filters. URIs must
                // therefore be unique within ActiveFields.
                __builder2.SetKey(uri);
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    public static readonly TimeSpan RemoteMarkLifetime = TimeSpan.FromMinutes(5);

    private RenderFragment StringItemTemplate(CollectionItemContext<string> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentTextInput>(221);
            __builder4.AddComponentParameter(222, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(223, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(224, "AutoComplete", "off");
            __builder4.AddComponentParameter(225, "Style", "width: 100%;");
            __builder4.AddComponentParameter(226, "Value", ctx.Value);
            // A null from the text input is turned into an empty string, so string list items
            // never hold null.
            __builder4.AddComponentParameter(227, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => ctx.ValueChanged.InvokeAsync(v ?? string.Empty)));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment UrlItemTemplate(CollectionItemContext<string> ctx)
    {
        return (__builder4) =>
        {
            // The open-in-new-tab button and the success colour appear only for values that
            // IsValidUrl accepts. Anything else shows the hint-coloured icon and no link.
            bool isValidUrl = IsValidUrl(ctx.Value);
            __builder4.OpenElement(239, "div");
            __builder4.AddAttribute(240, "class", "metaform-url");
            __builder4.OpenElement(241, "span");
            __builder4.AddAttribute(242, "class", "metaform-url-icon " + (isValidUrl ? "valid" : string.Empty));
            __builder4.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Link>>(243);
            __builder4.AddComponentParameter(244, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Link());
            __builder4.AddComponentParameter(245, "Color", (Color?)Color.Custom);
            __builder4.AddComponentParameter(246, "Style", isValidUrl ? "color: var(--status-success);" : "color: var(--neutral-foreground-hint);");
            __builder4.CloseComponent();
            __builder4.CloseElement();
            __builder4.AddMarkupContent(247, "\r\n                                        ");
            __builder4.OpenComponent<FluentTextInput>(248);
            __builder4.AddComponentParameter(249, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(250, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(251, "AutoComplete", "off");
            __builder4.AddComponentParameter(252, "Style", "flex: 1;");
            __builder4.AddComponentParameter(253, "Value", ctx.Value);
            __builder4.AddComponentParameter(254, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => ctx.ValueChanged.InvokeAsync(v ?? string.Empty)));
            __builder4.CloseComponent();
            if (isValidUrl)
            {
                __builder4.OpenComponent<FluentAnchorButton>(255);
                __builder4.AddComponentParameter(256, "Href", ctx.Value);
                __builder4.AddComponentParameter(257, "Target", (LinkTarget?)LinkTarget.Blank);
                __builder4.AddComponentParameter(258, "Appearance", (ButtonAppearance?)ButtonAppearance.Subtle);
                __builder4.AddComponentParameter(259, "Title", "Open in new tab");
                __builder4.AddAttribute(260, "ChildContent", (RenderFragment)((__builder5) =>
                {
                    __builder5.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Open>>(261);
                    __builder5.AddComponentParameter(262, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Open());
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }
            __builder4.CloseElement();
        };
    }

    private RenderFragment IntegerItemTemplate(CollectionItemContext<int> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentNumberInput<int?>>(269);
            __builder4.AddComponentParameter(270, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(271, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(272, "Style", "width: 100%;");
            __builder4.AddComponentParameter(273, "Value", (int?)ctx.Value);
            // Clearing the number box yields null, which GetValueOrDefault stores as 0. An emptied
            // entry therefore becomes 0 rather than being removed from the list.
            __builder4.AddComponentParameter(274, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment LongItemTemplate(CollectionItemContext<long> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentNumberInput<long?>>(281);
            __builder4.AddComponentParameter(282, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(283, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(284, "Style", "width: 100%;");
            __builder4.AddComponentParameter(285, "Value", (long?)ctx.Value);
            // As with integers, an emptied long input is stored as 0.
            __builder4.AddComponentParameter(286, "ValueChanged", EventCallback.Factory.Create<long?>(this, (long? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment DoubleItemTemplate(CollectionItemContext<double> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentNumberInput<double?>>(293);
            __builder4.AddComponentParameter(294, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(295, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(296, "Style", "width: 100%;");
            __builder4.AddComponentParameter(297, "Value", (double?)ctx.Value);
            // An emptied double input is stored as 0.0.
            __builder4.AddComponentParameter(298, "ValueChanged", EventCallback.Factory.Create<double?>(this, (double? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment BooleanItemTemplate(CollectionItemContext<bool> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<BooleanSegmentedControl>(305);
            __builder4.AddComponentParameter(306, "Value", (bool?)ctx.Value);
            // A null from the segmented control is stored as false, since list items of this type
            // cannot be null.
            __builder4.AddComponentParameter(307, "ValueChanged", EventCallback.Factory.Create<bool?>(this, (bool? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment GuidItemTemplate(CollectionItemContext<Guid> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentTextInput>(314);
            __builder4.AddComponentParameter(315, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(316, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(317, "AutoComplete", "off");
            __builder4.AddComponentParameter(318, "Style", "width: 100%; font-family: var(--font-monospace, monospace);");
            // The GUID is shown in its default hyphenated form, so that is the text the user
            // edits.
            __builder4.AddComponentParameter(319, "Value", ctx.Value.ToString());
            // Text that does not parse as a GUID leaves the item at its previous value. For
            // example, a half-typed "12ab" keeps the old GUID rather than storing Guid.Empty.
            __builder4.AddComponentParameter(320, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                ctx.ValueChanged.InvokeAsync(Guid.TryParse(v, out var guid) ? guid : ctx.Value)));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment TemporalItemTemplate(CollectionItemContext<Iso8601TemporalExpression> ctx)
    {
        return (__builder4) =>
        {
            // Temporal values are handed to Iso8601Control unchanged in both directions. Any
            // parsing or validation of the expression happens in that control, not here.
            __builder4.OpenComponent<Iso8601Control>(327);
            __builder4.AddComponentParameter(328, "Value", ctx.Value);
            __builder4.AddComponentParameter(329, "ValueChanged", EventCallback.Factory.Create<Iso8601TemporalExpression>(this, (Iso8601TemporalExpression v) => ctx.ValueChanged.InvokeAsync(v)));
            __builder4.CloseComponent();
        };
    }
}
