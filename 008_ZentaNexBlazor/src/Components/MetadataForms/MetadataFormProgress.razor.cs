/*
 * Shows how far a metadata form is filled in, as an "All fields" bar, a "Required fields" bar and
 * a row of buttons for the required fields still empty. OnParametersSet adds up the per-topic
 * entries from MetadataFormNavigator.GetTopicProgress into four counters and a missing list.
 * BuildRenderTree and RequiredBar read only those fields, so the output reflects the parameters
 * from the latest set. The required section is rendered only when some field is required. It
 * becomes a button that selects the "Required fields" topic when SelectedTopicChanged has a
 * handler, and each missing-field button raises FieldRequested with its field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Blazor.Components.MetadataForms;

public class MetadataFormProgress : ComponentBase
{
    [Inject]
    public required MetadataContext MetadataContext { get; set; }

    [Parameter]
    public required Renbetra.Catalog.Domain.Entities.EntityResponse Entity { get; set; }

    [Parameter]
    public string? SelectedTopic { get; set; }

    [Parameter]
    public EventCallback<string> SelectedTopicChanged { get; set; }

    [Parameter]
    public EventCallback<RequiredFieldViewModel> FieldRequested { get; set; }

    /// <summary>
    /// Totals and the missing list are written only by OnParametersSet and read during rendering;
    /// they start at zero and empty.
    /// </summary>
    private int completedCount;
    private int totalCount;
    private int requiredCompletedCount;
    private int requiredCount;
    private List<RequiredFieldViewModel> missing = new();

    protected override void OnParametersSet()
    {
        // Entries whose Topic is null are dropped here, so their counts and missing fields never
        // reach any total or the Missing row.
        var topics = MetadataFormNavigator.GetTopicProgress(Entity, MetadataContext).Where(topic => topic.Topic is not null).ToList();
        completedCount = topics.Sum(topic => topic.CompletedCount);
        totalCount = topics.Sum(topic => topic.TotalCount);
        requiredCompletedCount = topics.Sum(topic => topic.RequiredCompletedCount);
        requiredCount = topics.Sum(topic => topic.RequiredCount);
        // The list keeps topic order first, then each topic's own MissingRequired order, which is
        // the order the link buttons appear in.
        missing = topics.SelectMany(topic => topic.MissingRequired).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-progress");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "metaform-progress-item");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "metaform-progress-row");
        builder.AddMarkupContent(6, "<span class=\"metaform-progress-label\">All fields</span>\r\n            ");
        builder.OpenElement(7, "span");
        // A null in the interpolation becomes an empty string, so an incomplete count gets only
        // the base class plus a trailing space.
        builder.AddAttribute(8, "class", $"metaform-progress-count {(IsComplete(completedCount, totalCount) ? "complete" : null)}");
        builder.AddContent(9, completedCount);
        builder.AddContent(10, " of ");
        builder.AddContent(11, totalCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\r\n        ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "metaform-progress-track");
        builder.AddAttribute(15, "role", "progressbar");
        builder.AddAttribute(16, "aria-label", "All fields completed");
        builder.AddAttribute(17, "aria-valuemin", "0");
        builder.AddAttribute(18, "aria-valuemax", totalCount);
        builder.AddAttribute(19, "aria-valuenow", completedCount);
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "metaform-progress-fill");
        // Integer percent of the fill, for example 2 of 3 gives 2 * 100 / 3 = 66, so the bar
        // truncates rather than rounds.
        builder.AddAttribute(22, "style", $"width: {Percent(completedCount, totalCount)}%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (requiredCount > 0)
        {
            // Without a bound SelectedTopicChanged handler there is nothing to notify, so the bar
            // is drawn as a plain div instead of a button.
            var selectable = SelectedTopicChanged.HasDelegate;
            // The literal must match the one SelectRequiredAsync assigns and sends, or the button
            // never shows as pressed.
            var active = selectable && SelectedTopic == "Required fields";
            if (selectable)
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "class", $"metaform-progress-item metaform-progress-select {(active ? "active" : "")}");
                builder.AddAttribute(26, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(27, "title", "Show every required field on one form");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectRequiredAsync));
                builder.AddContent(29, RequiredBar);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "metaform-progress-item");
                builder.AddContent(32, RequiredBar);
                builder.CloseElement();
            }

            // Links are shown only when something is missing and a parent handles FieldRequested;
            // otherwise clicks would have no effect.
            if (missing.Count > 0 && FieldRequested.HasDelegate)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "metaform-progress-missing");
                builder.AddMarkupContent(35, "<span class=\"metaform-progress-missing-label\">Missing:</span>");
                for (var index = 0; index < missing.Count; index++)
                {
                    // Copying into a local declared inside the loop gives each click lambda its
                    // own field; capturing index would see its final value instead.
                    var field = missing[index];
                    // The same sequence numbers repeat on every iteration, which is how Blazor
                    // expects loop output so it can diff items by position.
                    builder.OpenElement(36, "button");
                    builder.AddAttribute(37, "type", "button");
                    builder.AddAttribute(38, "class", "metaform-progress-link");
                    builder.AddAttribute(39, "title", $"Go to {field.Label} under {field.Topic}");
                    builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FieldRequested.InvokeAsync(field)));
                    builder.AddContent(41, field.Label);
                    builder.CloseElement();
                    // A separator follows every link except the last, e.g. three fields render as
                    // "a, b, c".
                    builder.AddContent(42, index < missing.Count - 1 ? ", " : "");
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The parameter is set locally first so the rerender after this click already shows the button
    /// as active, then the parent receives the same topic string.
    /// </summary>
    private async Task SelectRequiredAsync()
    {
        SelectedTopic = "Required fields";
        await SelectedTopicChanged.InvokeAsync("Required fields");
    }

    /// <summary>
    /// The fragment reads the counters when it is rendered, not when the property is read, so it
    /// always shows the latest values.
    /// </summary>
    private RenderFragment RequiredBar => builder => RenderAction(builder, requiredCompletedCount, requiredCount);

    /// <summary>
    /// Sequence numbers restart at 0 because the fragment is added through AddContent as its own
    /// region, separate from the caller's numbering.
    /// </summary>
    private void RenderAction(RenderTreeBuilder builder, int completed, int total)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-progress-row");
        builder.AddMarkupContent(2, "<span class=\"metaform-progress-label\">Required fields</span>");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", $"metaform-progress-count {(IsComplete(completed, total) ? "complete" : null)}");
        builder.AddContent(5, completed);
        builder.AddContent(6, " of ");
        builder.AddContent(7, total);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "metaform-progress-track");
        builder.AddAttribute(11, "role", "progressbar");
        builder.AddAttribute(12, "aria-label", "Required fields completed");
        builder.AddAttribute(13, "aria-valuemin", "0");
        builder.AddAttribute(14, "aria-valuemax", total);
        builder.AddAttribute(15, "aria-valuenow", completed);
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "metaform-progress-fill");
        builder.AddAttribute(18, "style", $"width: {Percent(completed, total)}%");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Zero of zero counts as incomplete, so an empty section never gets the "complete" class.
    /// </summary>
    private static bool IsComplete(int completed, int total) => total > 0 && completed == total;
    /// <summary>
    /// A total of zero or less gives 0 instead of dividing by zero; otherwise 3 of 4 gives 300 / 4
    /// = 75.
    /// </summary>
    private static int Percent(int completed, int total) => total <= 0 ? 0 : completed * 100 / total;
}
