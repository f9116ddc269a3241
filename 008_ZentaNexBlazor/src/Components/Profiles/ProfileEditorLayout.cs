namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>The presentation around a profile editor form.</summary>
public enum ProfileEditorLayout { Rail, Tabs }
