/*
 * Groups an entity's user-editable, form-editable properties by topic and renders one clickable
 * button per topic. Each button shows an icon, who is present in that topic, a teammate-change
 * badge, a marker for missing required fields and a completed/total count. OnParametersSet
 * rebuilds Topics from the current parameters each time they arrive. It also moves the
 * subscription to the cascaded presence source's Changed event, so that presence updates trigger a
 * rerender. Dispose drops that subscription. A click stores the topic in SelectedTopic and raises
 * SelectedTopicChanged, which supports two-way binding.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Utility;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

public class MetadataFormNavigator : ComponentBase, IDisposable
{
    [CascadingParameter(Name = ILivePresence.CascadeName)]
    public ILivePresence? Live { get; set; }

    /// <summary>
    /// The presence instance this component is currently subscribed to. Keeping it separate from
    /// Live lets a newly cascaded instance be detected and the old one unsubscribed.
    /// </summary>
    private ILivePresence? _live;

    [Inject]
    public required MetadataContext MetadataContext { get; set; }

    [Inject]
    public required IDialogService DialogService { get; set; }

    [Parameter]
    public CatalogRecord? CatalogRecord { get; set; }

    [Parameter]
    public required Renbetra.Catalog.Domain.Entities.EntityResponse Entity { get; set; }

    [Parameter]
    public string? SelectedTopic { get; set; }

    [Parameter]
    public EventCallback<string?> SelectedTopicChanged { get; set; }

    /// <summary>
    /// URIs of fields that teammates have changed, drawn as a per-topic count.
    /// </summary>
    [Parameter]
    public HashSet<string>? RemoteChangedUris { get; set; }

    [Parameter]
    public bool IsVariablesEnabled { get; set; } = true;

    /// <summary>
    /// Rendered after all topic buttons, inside the same container div.
    /// </summary>
    [Parameter]
    public RenderFragment? AfterTopics { get; set; }

    /// <summary>
    /// Replaced on every parameter set, so any changes made from outside last only until the parent
    /// renders again.
    /// </summary>
    public List<TopicProgressViewModel> Topics { get; set; } = new();

    /// <summary>
    /// Aggregate completion across all topics.
    /// </summary>
    public int CompletedCount => Topics.Sum(t => t.CompletedCount);
    /// <summary>
    /// Like CompletedCount, these sum the per-topic tallies and are 0 when Topics is empty. Topics
    /// with a null name are counted here even though BuildRenderTree skips them.
    /// </summary>
    public int TotalCount => Topics.Sum(t => t.TotalCount);
    public int RequiredCount => Topics.Sum(t => t.RequiredCount);
    public int RequiredCompletedCount => Topics.Sum(t => t.RequiredCompletedCount);

    protected override void OnParametersSet()
    {
        // Recomputed on every parameter pass, so fill state and remote-change counts follow the
        // latest Entity and RemoteChangedUris.
        Topics = GetTopicProgress(Entity, MetadataContext, RemoteChangedUris);

        // The handlers are swapped only when a different instance cascades in. Without
        // unsubscribing the old one, it would keep calling into this component.
        if (!ReferenceEquals(_live, Live))
        {
            if (_live is not null) _live.Changed -= OnLiveChanged;
            _live = Live;
            if (_live is not null) _live.Changed += OnLiveChanged;
        }
    }

    /// <summary>
    /// Changed may fire outside the renderer's synchronization context, so InvokeAsync moves
    /// StateHasChanged onto it; the returned task is not awaited.
    /// </summary>
    private void OnLiveChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler so the presence source stops calling into a disposed component.
    /// </summary>
    public void Dispose()
    {
        if (_live is not null) _live.Changed -= OnLiveChanged;
    }

    /// <summary>
    /// Walks the editable properties in order and creates a topic entry the first time its name
    /// appears, so topics keep first-appearance order. For example, A ("Dates", required, filled),
    /// B ("Dates", optional, empty) and C (no topic) give Dates with 1 of 2 completed and 1 of 1
    /// required, plus a null-named topic with 1 total.
    /// </summary>
    public static List<TopicProgressViewModel> GetTopicProgress(Renbetra.Catalog.Domain.Entities.EntityResponse entity, MetadataContext metadataContext, HashSet<string>? remoteChangedUris = null)
    {
        // Two filters apply: the entity-level UserEditable flag, then MetadataForm.IsFormEditable
        // on the value itself.
        var metaproperties = entity.Properties
            .Where(p => p.UserEditable)
            .Select(p => p.Value)
            .Where(MetadataForm.IsFormEditable)
            .ToList();

        var topicsList = new List<TopicProgressViewModel>();

        foreach (var prop in metaproperties)
        {
            var info = metadataContext.GetMetapropertyInfo(entity.ShapeUri, prop.Uri);
            // The topic is null when there are no profile details or the first one has no topic;
            // such properties share a single null-named group.
            var topicName = info.ProfileDetails.FirstOrDefault()?.Topic?.GetFirstLanguage();

            // A linear search on exact string equality; null matches null.
            var topicVm = topicsList.FirstOrDefault(t => t.Topic == topicName);
            if (topicVm == null)
            {
                topicVm = new TopicProgressViewModel
                {
                    Topic = topicName,
                    CompletedCount = 0,
                    TotalCount = 0,
                    RequiredCount = 0,
                    RequiredCompletedCount = 0
                };
                topicsList.Add(topicVm);
            }

            var isRequired = info.IsMandatory;
            var isCompleted = MetadataForm.IsFilled(prop);

            topicVm.TotalCount++;
            if (isCompleted)
                topicVm.CompletedCount++;

            // Counted whether or not the field is filled; a null set leaves RemoteCount at 0.
            if (remoteChangedUris != null && remoteChangedUris.Contains(prop.Uri))
                topicVm.RemoteCount++;

            if (isRequired)
            {
                topicVm.RequiredCount++;
                if (isCompleted)
                {
                    topicVm.RequiredCompletedCount++;
                }
                else
                {
                    // The label falls back to the property URI when no profile label exists.
                    var label = info.ProfileDetails.FirstOrDefault()?.Label?.GetFirstLanguage() ?? prop.Uri;
                    topicVm.MissingRequired.Add(new RequiredFieldViewModel(prop.Uri, label, topicName));
                }
            }
        }

        return topicsList;
    }

    /// <summary>
    /// Assigning the parameter locally makes the highlight follow the click even if the parent does
    /// not bind it back. A parent that does bind will overwrite it on its next render.
    /// </summary>
    private async Task OnTopicSelected(TopicProgressViewModel? topic)
    {
        SelectedTopic = topic?.Topic;
        await SelectedTopicChanged.InvokeAsync(topic?.Topic);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; null or unknown topic names get the Tag icon.
    /// </summary>
    private Icon GetIconForTopic(string? topic) => topic switch
    {
        "Standards and Identifiers" => new Icons.Filled.Size24.Info(), // Info
        "Identifiers and Versions" => new Icons.Filled.Size24.Info(), // Info
        "Description" => new Icons.Filled.Size24.TextDescription(), // Document / Description
        "Coverage" => new Icons.Filled.Size24.Globe(), // Globe
        "People and Organizations" => new Icons.Filled.Size24.People(), // People
        "Structural" => new Icons.Filled.Size24.Table(), // Data / Structure
        "Format" => new Icons.Filled.Size24.Document(), // Document
        "Audience" => new Icons.Filled.Size24.PeopleCommunity(), // PeopleCommunity
        "References" => new Icons.Filled.Size24.Link(), // Link
        "Dates" => new Icons.Filled.Size24.Calendar(), // Calendar
        "Collection Management" => new Icons.Filled.Size24.FolderOpen(), // Folder / Archive
        "Agents" => new Icons.Filled.Size24.People(), // People
        "Relations" => new Icons.Filled.Size24.Link(), // Link
        "Rights" => new Icons.Filled.Size24.LockClosed(), // Lock / Shield
        "Citations" => new Icons.Filled.Size24.Bookmark(), // Bookmark / Quote
        "Provenance" => new Icons.Filled.Size24.History(), // History / Clock
        "Contact" => new Icons.Filled.Size24.ContactCard(), // ContactCard
        "Geospatial" => new Icons.Filled.Size24.Globe(), // Globe
        "Temporal" => new Icons.Filled.Size24.Calendar(), // Calendar
        "Citation" => new Icons.Filled.Size24.Bookmark(), // Bookmark / Quote
        "Access" => new Icons.Filled.Size24.LockClosed(), // Lock / Shield
        "Methods" => new Icons.Filled.Size24.Settings(), // Settings
        "Curation" => new Icons.Filled.Size24.WrenchScrewdriver(), // Wrench / Code
        "Other" => new Icons.Filled.Size24.Tag(), // Tag
        _ => new Icons.Filled.Size24.Tag() // Tag fallback
    };

    /// <summary>
    /// Builds the markup by hand with constant sequence numbers per call site, which Blazor's
    /// diffing relies on. The repeated numbers inside the loop are allowed for loop-generated
    /// content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-nav");

        foreach (var topic in Topics)
        {
            // Properties without a topic contribute to the totals but get no button.
            if (topic.Topic is null) continue;

            var isActive = SelectedTopic == topic.Topic;
            // A topic at 0 of 0 is not marked complete; Topics built by GetTopicProgress always
            // have a TotalCount of at least 1.
            var isComplete = topic.CompletedCount == topic.TotalCount && topic.CompletedCount > 0;
            // For example, 3 required fields with 1 completed gives 2, which renders as "2
            // required fields missing".
            var missingRequired = topic.RequiredCount - topic.RequiredCompletedCount;

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "metaform-nav-item " + (isActive ? "active" : ""));
            // A C# foreach variable is fresh on each iteration, so each lambda selects its own
            // topic.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTopicSelected(topic)));

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "metaform-nav-icon");
            builder.OpenComponent<FluentIcon<Icon>>(8);
            builder.AddComponentParameter(9, "Value", GetIconForTopic(topic.Topic));
            builder.AddComponentParameter(10, "Color", (Color?)(isActive ? Color.Accent : Color.Neutral));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "metaform-nav-label");
            builder.AddContent(14, topic.Topic);
            builder.CloseElement();

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "metaform-nav-trailing");

            // With no presence source, the list is empty and the avatar stack is skipped.
            IReadOnlyList<LivePerson> people = _live?.InTopic(Entity.Id, topic.Topic) ?? Array.Empty<LivePerson>();
            if (people.Count > 0)
            {
                var sentence = LivePerson.Sentence(people, "in this topic");
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "person-stack small");
                builder.AddAttribute(20, "role", "img");
                builder.AddAttribute(21, "title", sentence);
                builder.AddAttribute(22, "aria-label", sentence);
                // At most two avatars are drawn; the rest become a "+N" chip, so 5 people show 2
                // avatars and "+3".
                foreach (var person in people.Take(2))
                {
                    builder.OpenComponent<PersonAvatar>(23);
                    builder.AddComponentParameter(24, "Person", person);
                    builder.AddComponentParameter(25, "Size", "small");
                    // Keying by UserId keeps each avatar component matched to the same person when
                    // the order changes.
                    builder.SetKey(person.UserId);
                    builder.CloseComponent();
                }
                if (people.Count > 2)
                {
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "person-avatar small more");
                    // Hidden from assistive tech because the stack's aria-label already names
                    // everyone.
                    builder.AddAttribute(28, "aria-hidden", "true");
                    builder.AddContent(29, "+");
                    builder.AddContent(30, people.Count - 2);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (topic.RemoteCount > 0)
            {
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "metaform-nav-badge");
                builder.AddAttribute(33, "title", "Changed by a teammate");
                builder.AddContent(34, topic.RemoteCount);
                builder.CloseElement();
            }

            if (missingRequired > 0)
            {
                var requiredText = missingRequired == 1 ? "1 required field missing" : $"{missingRequired} required fields missing";
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "metaform-nav-required");
                builder.AddAttribute(37, "role", "img");
                builder.AddAttribute(38, "aria-label", requiredText);
                builder.AddAttribute(39, "title", requiredText);
                builder.AddContent(40, "*");
                builder.CloseElement();
            }

            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "metaform-nav-count " + (isComplete ? "complete" : ""));
            builder.AddContent(43, topic.CompletedCount);
            builder.AddContent(44, " / ");
            builder.AddContent(45, topic.TotalCount);
            builder.CloseElement();

            // Closes the trailing span, then the button.
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddContent(46, AfterTopics);
        builder.CloseElement();
    }
}
