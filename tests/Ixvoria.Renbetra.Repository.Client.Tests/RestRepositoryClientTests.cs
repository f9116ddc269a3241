using System.Collections.ObjectModel;
using System.Net;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Microsoft.AspNetCore.Builder;

namespace Ixvoria.Renbetra.Repository.Client.Tests;

/// <summary>The repository server stand-in, started once for the tests on a loopback port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication app;

    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        app = RepositoryServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--Users:admin=secret" });
        await app.StartAsync();
        Url = app.Urls.First();
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    public RestRepositoryClient Connect(string password = "secret") => new(new RepositoryConnectionInfo
    {
        Url = Url,
        AuthenticationMethod = RepositoryAuthenticationMethod.UserName,
        UserName = "admin",
        Password = password
    });
}

public class RestRepositoryClientTests : IClassFixture<ServerFixture>
{
    private const string Agency = "int.example";
    private readonly ServerFixture server;
    private readonly RestRepositoryClient client;

    public RestRepositoryClientTests(ServerFixture server)
    {
        MultilingualString.CurrentCulture = "en";
        IdentifiableBase.DefaultAgencyId = Agency;
        this.server = server;
        client = server.Connect();
    }

    private static T New<T>(T item, long version = 1) where T : IVersionable
    {
        item.Identifier = Guid.NewGuid();
        item.AgencyId = Agency;
        item.Version = version;
        return item;
    }

    /// <summary>A question held in a question scheme and asked by a question activity.</summary>
    private static (QuestionScheme Scheme, QuestionActivity Activity, Question Question) Survey(string questionText)
    {
        var question = New(new Question());
        question.ItemName["en"] = "Q1";
        question.QuestionText["en"] = questionText;
        var scheme = New(new QuestionScheme());
        scheme.ItemName["en"] = "Household survey";
        scheme.Questions.Add(question);
        var activity = New(new QuestionActivity());
        activity.Question = question;
        return (scheme, activity, question);
    }

    private void Store(params IVersionable[] items) => Assert.Empty(client.RegisterItems(new Collection<IVersionable>(items), new CommitOptions()));

    private void Store((QuestionScheme Scheme, QuestionActivity Activity, Question Question) survey) => Store(survey.Scheme, survey.Activity, survey.Question);

    [Fact]
    public void SignsInWithUserNameAndPassword()
    {
        RepositoryInfo info = client.GetRepositoryInfo();

        Assert.True(info.CanRead);
    }

    [Fact]
    public void RefusesAWrongPassword()
    {
        var refused = Assert.Throws<HttpRequestException>(() => server.Connect("wrong").GetRepositoryInfo());

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task RegistersItemsInATransactionAndCommits()
    {
        var survey = Survey("How many people live here?");
        RepositoryTransaction transaction = await client.CreateTransactionAsync();
        var add = new RepositoryTransactionAddItemsRequest(transaction);
        add.AddVersionables(new IVersionable[] { survey.Scheme, survey.Activity, survey.Question });
        Assert.Equal(3, (await client.AddItemsToTransactionAsync(add)).ItemCount);
        Assert.Null(client.GetRepositoryItem(survey.Question.Identifier, Agency, 1));

        RepositoryTransactionResult result = await client.CommitTransactionAsync(new RepositoryTransactionCommitOptions(transaction));

        Assert.Equal(RepositoryTransactionStatus.Committed, result.Transaction.Status);
        Assert.Contains(survey.Question.CompositeId, result.UserCommitted);
        Assert.Equal(3, (await client.GetItemsInTransactionAsync(transaction.TransactionId)).Count);
        var question = Assert.IsType<Question>(client.GetItem(survey.Question.CompositeId, ChildReferenceProcessing.Instantiate));
        Assert.Equal("How many people live here?", question.QuestionText["en"]);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CommitTransactionAsync(new RepositoryTransactionCommitOptions(transaction)));
    }

    [Fact]
    public void GetsAnItemItsLatestVersionAndItsHistory()
    {
        var first = New(new Question());
        first.QuestionText["en"] = "Age?";
        Store(first);
        var second = new Question { Identifier = first.Identifier, AgencyId = Agency, Version = 2 };
        second.QuestionText["en"] = "Age in years?";
        Store(second);

        Assert.Equal("Age?", ((Question)client.GetItem(first.Identifier, Agency, 1, ChildReferenceProcessing.Instantiate)).QuestionText["en"]);
        Assert.Equal("Age in years?", ((Question)client.GetLatestItem(first.Identifier, Agency, ChildReferenceProcessing.Instantiate)).QuestionText["en"]);
        Assert.Equal(2, client.GetLatestVersionNumber(first.Identifier, Agency));
        Assert.Equal(new long[] { 2, 1 }, client.GetVersionHistory(first.Identifier, Agency).Select(x => x.Version));
        Assert.NotEmpty(client.RegisterItems(new Collection<IVersionable> { second }, new CommitOptions()));
    }

    [Fact]
    public void SearchesAndSearchesATypedSet()
    {
        string word = "Zebra" + Guid.NewGuid().ToString("N")[..6];
        var survey = Survey("Do you own a " + word + "?");
        Store(survey);

        var facet = new SearchFacet();
        facet.SearchTerms.Add(word.ToLowerInvariant());
        SearchResponse response = client.Search(facet);
        Assert.Equal(survey.Question.CompositeId, Assert.Single(response.Results).CompositeId);
        facet.ItemTypes.Add(DdiItemType.QuestionScheme);
        Assert.Empty(client.Search(facet).Results);

        var setFacet = new SetSearchFacet();
        setFacet.ItemTypes.Add(DdiItemType.QuestionItem);
        Assert.Equal(survey.Question.CompositeId, Assert.Single(client.SearchTypedSet(survey.Scheme.CompositeId, setFacet)).CompositeId);
    }

    [Fact]
    public void FindsRelationshipsBySubjectAndByObject()
    {
        var survey = Survey("Income?");
        Store(survey);

        var bySubject = client.GetRelationshipBySubject(new GraphSearchFacet { TargetItem = survey.Activity.CompositeId });
        var byObject = client.GetRelationshipByObject(new GraphSearchFacet { TargetItem = survey.Question.CompositeId, ItemTypes = { DdiItemType.QuestionConstruct } });

        Assert.Equal(new TypedIdTriple(survey.Question.CompositeId, DdiItemType.QuestionItem), Assert.Single(bySubject));
        Assert.Equal(new TypedIdTriple(survey.Activity.CompositeId, DdiItemType.QuestionConstruct), Assert.Single(byObject));
        Assert.Equal(2, client.GetRelationshipByObject(new GraphSearchFacet { TargetItem = survey.Question.CompositeId }).Count);
    }

    [Fact]
    public void GetsSetsAndLatestSets()
    {
        var survey = Survey("Tenure?");
        Store(survey);
        var newer = new Question { Identifier = survey.Question.Identifier, AgencyId = Agency, Version = 2 };
        Store(newer);

        var set = client.GetSet(survey.Scheme.CompositeId);
        var latest = client.GetLatestSet(survey.Scheme.CompositeId);

        Assert.Equal(new[] { survey.Scheme.CompositeId, survey.Question.CompositeId }, set);
        Assert.Contains(newer.CompositeId, latest);
        Assert.DoesNotContain(survey.Question.CompositeId, latest);
    }

    [Fact]
    public void KeepsSettingsTagsAndComments()
    {
        var question = New(new Question());
        Store(question);

        client.SetRepositorySetting(new RepositorySetting { SettingName = "Theme", Value = "dark" });
        Assert.Equal("dark", client.GetRepositorySetting("Theme").Value);
        client.RemoveRepositorySetting("Theme");
        Assert.Null(client.GetRepositorySetting("Theme"));

        client.CreateTag(question.Identifier, Agency, 1, "reviewed");
        Assert.Equal(new[] { "reviewed" }, client.GetTags(question.Identifier, Agency, 1));
        Assert.Equal(1, client.GetLatestVersionNumberOfTag(question.Identifier, Agency, "reviewed"));
        client.RemoveTag(question.Identifier, Agency, 1, "reviewed");
        Assert.Empty(client.GetTags(question.Identifier, Agency, 1));

        client.CreateComment(question.Identifier, Agency, 1, "Check the wording");
        UserComment comment = Assert.Single(client.GetComments(question.Identifier, Agency));
        Assert.Equal(("Check the wording", "admin"), (comment.Comment, comment.Username));
        Assert.Single(client.GetCommentsCollection(new Collection<IdentifierTriple> { question.CompositeId }));
    }

    [Fact]
    public async Task DeprecatesRestoresAndDeletes()
    {
        var survey = Survey("Rooms?");
        Store(survey);
        IdentifierTriple questionId = survey.Question.CompositeId;

        client.DeprecateItem(questionId.Identifier, Agency, 1);
        Assert.True(client.GetRepositoryItemDescription(questionId.Identifier, Agency, 1).IsDeprecated);
        client.RestoreItem(questionId.Identifier, Agency, 1);
        Assert.False(client.GetRepositoryItemDescription(questionId.Identifier, Agency, 1).IsDeprecated);

        var warned = await client.DeleteItemsAsync(new DeleteItems { DeleteType = DeleteType.Warn, Identifiers = { questionId } });
        Assert.Equal(new[] { survey.Scheme.CompositeId, survey.Activity.CompositeId }, warned.Referenced[questionId].OrderBy(x => x == survey.Activity.CompositeId));
        Assert.Equal(0, warned.DeletedCounts.Item);
        Assert.NotNull(client.GetRepositoryItem(questionId.Identifier, Agency, 1));

        var deleted = await client.DeleteItemsAsync(new DeleteItems { DeleteType = DeleteType.Warn, Identifiers = { survey.Activity.CompositeId }, SetIdentifiers = { survey.Scheme.CompositeId } });
        Assert.Equal(3, deleted.DeletedCounts.Item);
        Assert.Null(client.GetRepositoryItem(questionId.Identifier, Agency, 1));
    }
}
