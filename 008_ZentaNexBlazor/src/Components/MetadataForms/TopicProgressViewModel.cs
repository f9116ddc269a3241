/*
 * Holds one topic's tallies, which GetTopicProgress increments while walking properties, plus its
 * still-empty required fields.
 */
namespace ZentaNex.Blazor.Components.MetadataForms;

public class TopicProgressViewModel
{
    public string? Topic { get; set; }
    public int CompletedCount { get; set; }
    public int TotalCount { get; set; }
    public int RequiredCount { get; set; }
    public int RequiredCompletedCount { get; set; }
    public int RemoteCount { get; set; }
    public List<RequiredFieldViewModel> MissingRequired { get; } = new();
}
