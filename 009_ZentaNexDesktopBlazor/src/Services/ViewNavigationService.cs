namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Cross-view navigation requests initiated by menus or the breadcrumb.
/// </summary>
public sealed class ViewNavigationService
{
    public event EventHandler<Guid>? VariableFocusRequested;
    /// <summary>
    /// The topic may be null for subscribers, although the request method takes a non-null string.
    /// </summary>
    public event EventHandler<string?>? MetadataTopicRequested;

    /// <summary>
    /// Select the Study-specific metadata fields and scroll to one property URI.
    /// Distinct from <see cref="MetadataTopicRequested"/> because a file-field reference cannot
    /// select its sibling Topics section.
    /// </summary>
    public event EventHandler<string>? MetadataFieldRequested;
    public event EventHandler? FileSettingsRequested;

    /// <summary>
    /// Each event is raised synchronously on the caller's thread; with no subscribers a request
    /// does nothing.
    /// </summary>
    public void RequestVariableFocus(Guid columnId) => VariableFocusRequested?.Invoke(this, columnId);
    public void RequestMetadataTopic(string topic) => MetadataTopicRequested?.Invoke(this, topic);
    public void RequestMetadataField(string propertyUri) =>
        MetadataFieldRequested?.Invoke(this, propertyUri);
    public void RequestFileSettings() => FileSettingsRequested?.Invoke(this, EventArgs.Empty);
}
