using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Ixvoria.Renbetra.Commands.History;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.Modes;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Repository.Client;
using Ixvoria.Renbetra.ViewModel;
using Ixvoria.Renbetra.ViewModel.Navigator;
using Microsoft.AspNetCore.Builder;

namespace Ixvoria.Renbetra.Tests;

/// <summary>
/// The repository server stand-in on a loopback port, holding a data collection that references a
/// question scheme of two questions, one of which the repository lacks.
/// </summary>
public sealed class RepositoryFixture : IAsyncLifetime
{
    private WebApplication app;

    public RestRepositoryClient Client { get; private set; }

    public DataCollection DataCollection { get; private set; }

    public QuestionScheme Scheme { get; private set; }

    public Question Stored { get; private set; }

    public Question Missing { get; private set; }

    public async Task InitializeAsync()
    {
        MultilingualString.CurrentCulture = "en";
        IdentifiableBase.DefaultAgencyId = "int.example";
        app = RepositoryServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--Users:admin=secret" });
        await app.StartAsync();
        Client = new RestRepositoryClient(new RepositoryConnectionInfo { Url = app.Urls.First(), AuthenticationMethod = RepositoryAuthenticationMethod.UserName, UserName = "admin", Password = "secret" });

        Stored = NavigatorTests.New(new Question(), "Rooms", "How many rooms does the dwelling have?");
        Missing = NavigatorTests.New(new Question(), "Heating", "How is the dwelling heated?");
        Scheme = NavigatorTests.New(new QuestionScheme(), "Dwelling questions");
        Scheme.Questions.Add(Stored);
        Scheme.Questions.Add(Missing);
        DataCollection = NavigatorTests.New(new DataCollection(), "Dwelling survey");
        DataCollection.QuestionSchemes.Add(Scheme);
        Assert.Empty(Client.RegisterItems(new Collection<IVersionable> { DataCollection, Scheme, Stored }, new CommitOptions()));
    }

    public async Task DisposeAsync() => await app.DisposeAsync();
}

public class NavigatorTests : IClassFixture<RepositoryFixture>
{
    private readonly RepositoryFixture repository;
    private readonly RestRepositoryClient client;

    public NavigatorTests(RepositoryFixture repository)
    {
        this.repository = repository;
        client = repository.Client;
    }

    internal static T New<T>(T item, string name, string questionText = null) where T : IVersionable
    {
        item.Identifier = Guid.NewGuid();
        item.Version = 1;
        ((IDescribable)item).ItemName["en"] = name;
        if (item is Question question)
        {
            question.QuestionText["en"] = questionText;
        }
        return item;
    }

    private static Collection<Node> Flatten(IEnumerable<Node> nodes)
    {
        var all = new Collection<Node>();
        foreach (Node node in nodes)
        {
            all.Add(node);
            node.GetFlattenedChildren(all);
        }
        return all;
    }

    [Fact]
    public void BuildsTheTreeInTheCompleteDdiMode()
    {
        var mode = new CompleteDdiMode();
        var repositoryNode = new RepositoryNode(client, null);

        var schemesFolder = Flatten(mode.GetChildItems(repositoryNode)).OfType<TypeNode>().First(x => x.ItemType == DdiItemType.QuestionScheme);
        var schemeNode = mode.GetChildItems(schemesFolder).OfType<RepositoryItemNode>().Single(x => x.CompositeId == repository.Scheme.CompositeId);
        var typeFolders = mode.GetChildItems(schemeNode);

        Assert.Equal("Dwelling questions", schemeNode.Header);
        Assert.Equal(DdiItemType.QuestionItem, typeFolders[0].ItemType);
        Assert.Equal(repository.Stored.CompositeId, Assert.IsType<RepositoryItemNode>(Assert.Single(typeFolders[0].Children)).CompositeId);
        Assert.Equal(repository.Missing.CompositeId, Assert.IsType<MissingItemNode>(Assert.Single(typeFolders[1].Children)).CompositeId);
    }

    [Fact]
    public void BuildsTheTreeInTheResourceMode()
    {
        var mode = new ResourceMode();
        var repositoryNode = new RepositoryNode(client, null);
        var resource = new RepositoryItemNode(client.GetRepositoryItemDescription(repository.DataCollection.Identifier, "int.example", 1), repositoryNode, client);

        var folders = mode.GetChildItems(resource);
        var schemes = mode.GetChildItems(folders.Single(x => x.ItemType == DdiItemType.QuestionScheme));

        Assert.Equal(mode.IncludedTypes, folders.Select(x => x.ItemType));
        Assert.Equal(repository.Scheme.CompositeId, Assert.IsType<RepositoryItemNode>(Assert.Single(schemes)).CompositeId);
        Assert.Empty(mode.GetChildItems(folders.Single(x => x.ItemType == DdiItemType.CodeList)));
    }

    [Fact]
    public void FindsAndSearchesItems()
    {
        var helper = new NavigatorHelper(client);

        var found = helper.FindItems(DdiItemType.QuestionScheme, null, true);
        var facet = new SearchFacet();
        facet.SearchTerms.Add("rooms");
        var nodes = helper.Search(facet, out SearchResponse response);
        var items = helper.GetItems(facet);

        var schemeNode = Assert.IsType<RepositoryItemNode>(found.Single(x => x.Identifier == repository.Scheme.CompositeId.ToString()));
        Assert.IsType<PlaceholderNode>(Assert.Single(schemeNode.Children));
        Assert.Equal(1, response.TotalResults);
        Assert.Equal(repository.Stored.CompositeId, Assert.IsType<RepositoryItemNode>(Assert.Single(nodes)).CompositeId);
        Assert.Equal("How many rooms does the dwelling have?", Assert.IsType<Question>(Assert.Single(items)).QuestionText["en"]);
    }

    [Fact]
    public void BuildsTheHistoryOfAnItem()
    {
        var original = New(new Question(), "Age", "Age?");
        original.VersionDate = new DateTime(2020, 1, 1);
        var revised = New(new Question(), "Age", "Age in years?");
        revised.Identifier = original.Identifier;
        revised.Version = 2;
        revised.VersionDate = new DateTime(2021, 1, 1);
        var derived = New(new Question(), "Age of head", "Age of the head of household?");
        derived.VersionDate = new DateTime(2022, 1, 1);
        derived.BasedOn = new BasedOn();
        derived.BasedOn.Items.Add(new TypedIdTriple(original.CompositeId, DdiItemType.QuestionItem));
        client.RegisterItems(new Collection<IVersionable> { original, revised, derived }, new CommitOptions());

        HistoryInformation history = new HistoryBuilder().GetHistoryForItem(client, derived.Identifier, derived.AgencyId);

        Assert.Equal(new[] { derived.CompositeId, revised.CompositeId, original.CompositeId }, history.History.Select(x => x.Item.CompositeId));
        Assert.Equal(2, history.VisualizationColumnIdentifiers.Count);
        int derivedColumn = history.VisualizationColumnIdentifiers.IndexOf(derived.AgencyId + derived.Identifier);
        int originalColumn = 1 - derivedColumn;
        Assert.True(history.History[0].ColumnStates[originalColumn].HasDown);
        Assert.True(history.History[2].ColumnStates[originalColumn].HasUp);
        Assert.Equal(2, new NavigatorHelper(client).GetHistory(original.Identifier, original.AgencyId).Count);
    }

    [Fact]
    public void PopulatesAnItemForDisplayAndReportsUnfoundChildren()
    {
        var container = new CompositionContainer(new TypeCatalog(typeof(PopulationService), typeof(QuestionSchemePopulator), typeof(NoFullModelPopulator)));
        var service = container.GetExportedValue<PopulationService>();
        var scheme = (QuestionScheme)client.GetItem(repository.Scheme.CompositeId, ChildReferenceProcessing.Instantiate);

        var unfound = service.PopulateItemForDisplay(scheme, client);

        Assert.Equal(repository.Missing.CompositeId, Assert.Single(unfound).CompositeId);
        Assert.Same(scheme.Questions, unfound[0].List);
        Assert.True(scheme.Questions[0].IsPopulated);
        Assert.Equal("How many rooms does the dwelling have?", scheme.Questions[0].QuestionText["en"]);
    }

    [Fact]
    public void StoresAndLoadsAddinOptions()
    {
        string key = "Export options " + Guid.NewGuid().ToString("N");
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria", "Renbetra", "AddinOptions", key + ".json");
        try
        {
            OptionsManager.StoreOptions(key, new ExportOptions { Title = "Codebook", Pages = 3 });

            var loaded = OptionsManager.LoadOptions<ExportOptions>(key);
            var fresh = OptionsManager.LoadOptions<ExportOptions>(key + " other");

            Assert.True(File.Exists(file));
            Assert.Equal(("Codebook", 3), (loaded.Title, loaded.Pages));
            Assert.Equal(("Untitled", 1), (fresh.Title, fresh.Pages));
        }
        finally
        {
            File.Delete(file);
        }
    }

    public class ExportOptions
    {
        public string Title { get; set; } = "Untitled";

        public int Pages { get; set; } = 1;
    }

    /// <summary>An add-in's populator, as a host loads it: fills the questions of a scheme.</summary>
    [Export(typeof(IItemPopulator))]
    public class QuestionSchemePopulator : IItemPopulator
    {
        public Guid ItemType => DdiItemType.QuestionScheme;

        public List<UnfoundChild> PopulateItem(IVersionable item, RepositoryClientBase client)
        {
            var unfound = new List<UnfoundChild>();
            PopulationService.PopulateList(((QuestionScheme)item).Questions, client, unfound);
            return unfound;
        }

        public List<UnfoundChild> PopulateLocalItem(IVersionable item) => new();
    }

    [Export(typeof(IFullModelPopulator))]
    public class NoFullModelPopulator : IFullModelPopulator
    {
        public void Populate(IVersionable item, Node node)
        {
        }
    }
}
