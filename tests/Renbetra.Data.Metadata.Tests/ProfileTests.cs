using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Renbetra.Data.Metadata.Vocabularies;

namespace Renbetra.Data.Metadata.Tests;

public class ProfileTests
{
    private const string Dataset = "http://www.w3.org/ns/dcat#Dataset";
    private const string Title = "http://purl.org/dc/terms/title";

    [Fact]
    public void EmbeddedProfilesResolveAPropertyAndItsEquivalents()
    {
        var context = new MetadataContext();
        context.LoadEmbedded();

        Assert.Equal(9, context.Profiles.Count);
        Assert.Contains("https://datadocumentation.org/ns/datadoc#label", context.GetEquivalentProperties(Title));

        var info = context.GetMetapropertyInfo(Dataset, Title);
        Assert.Contains(info.ProfileDetails, detail => detail.ProfileName == MetadataContext.CoreDescriptiveProfileSlug && detail.Mandatory);
        // The structural profile names the title by its equivalent, the data frame label.
        Assert.Contains(info.ProfileDetails, detail => detail.ProfileName == MetadataContext.StructuralProfileSlug
            && detail.Uri == "https://datadocumentation.org/ns/datadoc#label");

        // An active profile gives an empty record a slot of the type its rows declare.
        context.SetActive(context.Profiles.Single(profile => profile.Slug == MetadataContext.CoreDescriptiveProfileSlug));
        var record = new EntityResponse { ShapeUri = Dataset, Properties = [] };
        context.Apply(record);
        var values = record.Properties.Select(property => property.Value).ToList();
        Assert.IsType<PropertyLangStringCollection>(values.Single(value => value.Uri == Title));
        Assert.IsType<PropertyEntityReferenceCollection>(values.Single(value => value.Uri == "http://purl.org/dc/terms/creator"));
        Assert.IsType<PropertyGeoCollection>(values.Single(value => value.Uri == "http://purl.org/dc/terms/spatial"));

        // The scheme a concept property is constrained to ships with the library.
        var themes = context.GetMetapropertyInfo(Dataset, "http://www.w3.org/ns/dcat#theme").ConceptSchemeUris;
        var health = new VocabularyRegistry().FindConcept(Assert.Single(themes), null, "HEAL");
        Assert.Equal("Health", health?.Label["en"]);
    }

    [Fact]
    public void DcTapCsvImportsAndExportsAgain()
    {
        const string csv = """
            shapeID,propertyID,propertyLabel,propertyLabel [locale=de],mandatory,repeatable,valueNodeType,valueDataType,valueConstraint,valueConstraintType
            Dataset,dct:title,Title,Titel,true,true,literal,rdf:langString,,
            ,dct:type,Kind,Art,no,false,literal,xsd:string,survey|census,picklist
            Person,schema:email,Email,,,false,literal,xsd:string,,
            """;

        var profile = DcTap.LoadDcTapProfile(new StringReader(csv));
        var again = DcTap.LoadDcTapProfile(new StringReader(DcTap.ExportToCsv(profile)));

        var title = again.GetProperty(Dataset, Title);
        Assert.NotNull(title);
        Assert.True(title.Mandatory);
        Assert.Equal("Titel", title.PropertyLabel["de"]);
        Assert.Equal(["survey", "census"], again.GetProperty(Dataset, "dct:type")!.PicklistValues);
        Assert.Single(again.PersonProperties);
    }

    [Fact]
    public void DcTapWithoutALeadingShapeIsRejected()
    {
        const string csv = "shapeID,propertyID\n,dct:title\n";
        Assert.Throws<InvalidDataException>(() => DcTap.LoadDcTapProfile(new StringReader(csv)));
    }

    [Fact]
    public void ProfileEditingFindsIssuesAndOffersTermsFromOtherProfiles()
    {
        var draft = new DcTap { Slug = "my profile", Label = { ["en"] = "Mine" } };
        draft.DatasetProperties.Add(new DcTapProperty { PropertyId = "dct:title", PropertyLabel = { ["en"] = "Title" }, Topic = { ["en"] = "Description" } });
        draft.DatasetProperties.Add(new DcTapProperty { PropertyId = Title });
        draft.DatasetProperties.Add(new DcTapProperty { PropertyId = "dct:rights", PropertyLabel = { ["en"] = "Rights" }, Topic = { ["en"] = "Rights" } });

        var issues = ProfileIssues.Find(draft, ["en", "de"]);

        Assert.Contains(issues, issue => issue.Field == ProfileIssueField.Slug && issue.Severity == ProfileIssueSeverity.Blocking);
        Assert.Contains(issues, issue => issue.PropertyIndex == 1 && issue.Field == ProfileIssueField.PropertyId);
        Assert.Contains(issues, issue => issue.PropertyIndex == 1 && issue.Field == ProfileIssueField.PropertyLabel && issue.Language == "en" && issue.Severity == ProfileIssueSeverity.Blocking);
        Assert.Contains(issues, issue => issue.PropertyIndex == 0 && issue.Language == "de" && issue.Severity == ProfileIssueSeverity.Warning);

        var context = new MetadataContext();
        context.LoadEmbedded();
        var terms = new ProfileTermCatalog(context.Profiles).Search(ProfileShape.Dataset, "licen", draft, "en");
        var license = Assert.Single(terms, term => term.Property.PropertyId == "http://purl.org/dc/terms/license");
        Assert.False(license.AlreadyInShape);

        var added = ProfileTermCatalog.CreateProperty(license);
        Assert.False(added.Mandatory);
        // dct:license sits under "Rights", so it goes after the draft's last "Rights" row.
        Assert.Equal(3, ProfileTermCatalog.InsertIntoTopic(draft.DatasetProperties, added, "en"));
    }
}
