namespace ZentaNex.Blazor.Components.MetadataForms;

/// <summary>
/// A field that is still empty but mandatory, as the navigator reports it.
/// </summary>
public sealed record RequiredFieldViewModel(string Uri, string Label, string? Topic);
