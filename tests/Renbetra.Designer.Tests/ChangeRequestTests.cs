using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Microsoft.Extensions.DependencyInjection;
using Orleans.Serialization;
using Renbetra.Designer.Grains.Dto;

namespace Renbetra.Designer.Tests;

public class ChangeRequestTests
{
    private static readonly Serializer Serializer = new ServiceCollection().AddSerializer().BuildServiceProvider().GetRequiredService<Serializer>();

    private static ChangeRequest RoundTrip(ChangeRequest request) => Serializer.Deserialize<ChangeRequest>(Serializer.SerializeToArray(request));

    private static MultilingualString Text(string english, string french)
    {
        var text = new MultilingualString(english, "en");
        text.SetString("fr", "public", french);
        return text;
    }

    [Fact]
    public void PropertySetterUpdateGivesBackTheValueItCarries()
    {
        var label = Text("Household size", "Taille du ménage");

        var update = new PropertySetterUpdate("Label", label);

        Assert.Equal(typeof(MultilingualString), update.ContentType);
        var content = Assert.IsType<MultilingualString>(update.Content);
        Assert.Equal(label, content);
        Assert.Equal("Taille du ménage", content.GetString("fr", "public", false));

        update.Content = null;
        Assert.Null(update.ContentJson);
        Assert.Null(update.Content);
    }

    [Fact]
    public void PropertySetterUpdateRoundTripsThroughOrleans()
    {
        var copy = RoundTrip(new ChangeRequest { Update = new PropertySetterUpdate("Version", 12L) });

        Assert.Equal("Version", copy.Update.PropertyLocator);
        Assert.Equal(12L, copy.Update.Content);
        Assert.Null(copy.CustomFieldUpdate);
    }

    [Fact]
    public void CustomFieldUpdateRoundTripsThroughOrleans()
    {
        var fieldId = Guid.NewGuid();
        var code = new CodeValue("DE") { CodeListName = "Countries", CodeListAgency = "int.example", CodeListVersion = "3" };

        var copy = RoundTrip(new ChangeRequest { CustomFieldUpdate = new CustomFieldUpdate(fieldId, Text("Country", "Pays"), code) }).CustomFieldUpdate;

        Assert.Equal(fieldId, copy.CustomFieldId);
        Assert.Equal(Text("Country", "Pays"), copy.CustomFieldTitle);
        Assert.Equal(("DE", "Countries", "int.example", "3"),
            (copy.CodeValueContent.Value, copy.CodeValueContent.CodeListName, copy.CodeValueContent.CodeListAgency, copy.CodeValueContent.CodeListVersion));
        Assert.Null(copy.StringContent);

        var dated = RoundTrip(new ChangeRequest { CustomFieldUpdate = new CustomFieldUpdate(fieldId, null, new DateTime(2026, 3, 1)) }).CustomFieldUpdate;
        Assert.Equal(new DateTime(2026, 3, 1), dated.DateContent);
        Assert.Null(dated.CustomFieldTitle);
    }

    [Fact]
    public void UserIdUpdateRoundTripsThroughOrleans()
    {
        var copy = RoundTrip(new ChangeRequest { UserIdUpdate = new UserIdUpdate("DOI", "10.1234/abc") }).UserIdUpdate;

        Assert.Equal(("DOI", "10.1234/abc"), (copy.UserIdType, copy.Content));
    }

    [Fact]
    public void QualityStatementItemUpdateRoundTripsThroughOrleans()
    {
        var copy = RoundTrip(new ChangeRequest { QualityStatementItemUpdate = new QualityStatementItemUpdate("S.1", Text("Accurate", "Exact")) })
            .QualityStatementItemUpdate;

        Assert.Equal("S.1", copy.ConceptId);
        Assert.Equal(Text("Accurate", "Exact"), copy.Content);
        Assert.Equal("Exact", copy.AudienceStrings["public"]["fr"]);
    }
}
