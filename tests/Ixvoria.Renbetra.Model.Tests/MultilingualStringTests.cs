using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Tests;

public class MultilingualStringTests
{
    [Fact]
    public async Task BestFollowsTheCultureThenFallsBackToAnyLanguageWithText()
    {
        var text = new MultilingualString();
        text["fr"] = "Revenu";
        text["de"] = "";
        text["en"] = "Income";

        // Run in a flow of its own so the async-local culture does not leak into other tests.
        await Task.Run(() =>
        {
            MultilingualString.AsyncLocalCurrentCulture = "fr";
            Assert.Equal("Revenu", text.Best);
            // No text in the async-local culture: the current culture ("en") is next.
            MultilingualString.AsyncLocalCurrentCulture = "de";
            Assert.Equal("Income", text.Best);
        });

        var onlyGerman = new MultilingualString("Einkommen", "de");
        Assert.Equal("Einkommen", onlyGerman.Best);
        Assert.Equal(new List<string> { "fr", "en" }, text.KeysWithValues);
        Assert.Equal(string.Empty, new MultilingualString().Best);
    }

    [Fact]
    public void TextsAndAudiencesSurviveJsonAndDdi31RoundTrips()
    {
        var text = new MultilingualString("<p>Ask <b>all</b></p>", "en") { SupportsFormatting = true };
        text.SetString("en", "interviewer", "Read slowly");

        var fromJson = JsonConvert.DeserializeObject<MultilingualString>(JsonConvert.SerializeObject(text));
        var from31 = new MultilingualString();
        from31.FromString31Serialization(text.ToString31Serialization());

        foreach (var copy in new[] { fromJson, from31 })
        {
            Assert.Equal(text, copy);
            Assert.True(copy.HasMultipleAudiences);
            Assert.Equal("Read slowly", copy.GetString("en", "interviewer", false));
            Assert.Equal("Ask all", copy.GetPlainTextForLanguage("en"));
        }
        Assert.True(fromJson.SupportsFormatting);
    }

    [Fact]
    public void AudienceTextFallsBackToTheDefaultOnlyWhenAsked()
    {
        var text = new MultilingualString("Question", "en");
        Assert.Null(text.GetString("en", "interviewer", false));
        Assert.Equal("Question", text.GetString("en", "interviewer", true));
        Assert.False(text.HasMultipleAudiences);
    }
}
