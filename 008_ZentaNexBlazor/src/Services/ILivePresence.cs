namespace ZentaNex.Blazor.Services;

/// <summary>
///     Who else is working on this part of the metadata right now.
/// </summary>
public interface ILivePresence
{
    /// <summary>
    /// The name under which this service is cascaded to components.
    /// </summary>
    const string CascadeName = "LivePresence";

    /// <summary>Raised when the presence of colleagues changes.</summary>
    event Action Changed;

    /// <summary>The colleagues whose work is on this field right now.</summary>
    IReadOnlyList<LivePerson> InField(Guid entityId, string propertyUri);

    /// <summary>The colleagues whose work is in this section right now.</summary>
    IReadOnlyList<LivePerson> InTopic(Guid entityId, string topic);

    /// <summary>The colleagues whose work is on this item.</summary>
    IReadOnlyList<LivePerson> OnItem(Guid itemId, bool editing);

    /// <summary>One colleague.</summary>
    LivePerson Person(Guid userId);

    /// <summary>Whether anyone is listening for changes.</summary>
    bool ListsChanges { get; }

    /// <summary>Reports what the user is looking at.</summary>
    void ReportMetadataFocus(Guid entityId, string topic, string propertyUri, string propertyLabel);

    /// <summary>Reports the item the user has moved to.</summary>
    void ReportItem(Guid? itemId, string itemLabel, bool editing);
}
