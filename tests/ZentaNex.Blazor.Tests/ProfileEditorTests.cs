using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Data.Metadata.ProfileEditing;
using Renbetra.Data.Metadata.Vocabularies;
using ZentaNex.Blazor.Components.Profiles;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.Blazor.Tests;

/// <summary>The profile editor over a custom profile from the program's profile library.</summary>
public class ProfileEditorTests
{
    [Fact]
    public async Task A_property_is_given_a_vocabulary_and_the_profile_saved()
    {
        using var host = new BlazorHost();
        // A copy of a built-in profile, opened as the library view opens a custom one.
        var library = host.Services.GetRequiredService<ProfileLibraryService>();
        var copy = library.Duplicate(library.BuiltIn.First(profile => ProfileShapes.All.Any(shape =>
            profile.GetPropertyList(shape).Any(property => ProfileValueTypes.Classify(property) == ProfileValueType.VocabularyTerm))));
        using var session = new ProfileEditorSession(library, copy, copy.Slug, !library.CanCustomize, ["en"], library.BuiltIn.Concat(library.Custom));
        var cut = host.Render(builder =>
        {
            builder.OpenComponent<FluentProviders>(0);
            builder.CloseComponent();
            builder.OpenComponent<ProfileEditor>(1);
            builder.AddComponentParameter(2, nameof(ProfileEditor.Session), session);
            builder.CloseComponent();
        });

        // The first vocabulary-term property of the shown shape is selected and its vocabulary chosen.
        var editor = cut.FindComponent<ProfileEditor>();
        var shape = ProfileShapes.All.First(shape => session.Draft.GetPropertyList(shape)
            .Any(property => ProfileValueTypes.Classify(property) == ProfileValueType.VocabularyTerm));
        await editor.FindAll(".pe-shape-item").First(button => button.QuerySelector(".pe-shape-name")!.TextContent == ProfileShapes.Label(shape)).ClickAsync(new());
        var property = session.Draft.GetPropertyList(shape).First(candidate => ProfileValueTypes.Classify(candidate) == ProfileValueType.VocabularyTerm);
        var label = LanguageText.Select(property.PropertyLabel, session.PrimaryLanguage);
        await editor.FindAll(".pe-prop-select").First(row => row.QuerySelector(".pe-prop-label")!.TextContent.Trim() == label).ClickAsync(new());
        _ = editor.FindAll(".pe-btn").Single(button => button.TextContent.Contains("Choose vocabularies")).ClickAsync(new());

        var chooser = cut.WaitForComponent<VocabularyChooserDialog>();
        var scheme = host.Services.GetRequiredService<VocabularyRegistry>().Schemes.First(candidate => !property.ConceptSchemeUris.Contains(candidate.Uri));
        await chooser.Find($"input[aria-label='Select {scheme.DisplayTitle("en")}']").ChangeAsync(new() { Value = true });
        await chooser.FindAll("fluent-button").Single(button => button.TextContent.Contains("Use selected")).ClickAsync(new());

        Assert.Contains(scheme.Uri, property.ConceptSchemeUris);
        Assert.True(session.IsDirty);
        Assert.Contains(editor.FindAll(".pe-vocab-title"), title => title.TextContent == scheme.DisplayTitle("en"));

        // Saved, the library's copy carries the vocabulary.
        Assert.True(await cut.InvokeAsync(session.SaveAsync));
        var saved = library.GetCustom(copy.Slug!)!.GetPropertyList(shape).Single(candidate => candidate.PropertyId == property.PropertyId);
        Assert.Contains(scheme.Uri, saved.ConceptSchemeUris);
    }
}
