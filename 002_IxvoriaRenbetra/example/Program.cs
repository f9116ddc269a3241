// Example: browses a repository as the navigator's complete-DDI mode shows it. It stores a small
// data collection (a question scheme of two questions) and prints every folder that holds items,
// with the items below them. Start the repository server stand-in first:
//   dotnet run --project stubs/RepositoryServer -- --urls http://127.0.0.1:5080 --Users:admin=secret
//   dotnet run --project 002_IxvoriaRenbetra/example -- http://127.0.0.1:5080 admin secret
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.Modes;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Repository.Client;

MultilingualString.CurrentCulture = "en";
IdentifiableBase.DefaultAgencyId = "int.example";

var client = new RestRepositoryClient(new RepositoryConnectionInfo
{
    Url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080",
    AuthenticationMethod = RepositoryAuthenticationMethod.UserName,
    UserName = args.Length > 1 ? args[1] : "admin",
    Password = args.Length > 2 ? args[2] : "secret"
});

T New<T>(T item, string name) where T : IVersionable
{
    item.Identifier = Guid.NewGuid();
    item.Version = 1;
    ((IDescribable)item).ItemName["en"] = name;
    return item;
}

var rooms = New(new Question(), "Rooms");
rooms.QuestionText["en"] = "How many rooms does the dwelling have?";
var heating = New(new Question(), "Heating");
heating.QuestionText["en"] = "How is the dwelling heated?";
var scheme = New(new QuestionScheme(), "Dwelling questions");
scheme.Questions.Add(rooms);
scheme.Questions.Add(heating);
var dataCollection = New(new DataCollection(), "Dwelling survey");
dataCollection.QuestionSchemes.Add(scheme);
client.RegisterItems(new Collection<IVersionable> { dataCollection, scheme, rooms, heating }, new CommitOptions());

var mode = new CompleteDdiMode();
var repository = new RepositoryNode(client, null);
Console.WriteLine(repository.Header);
foreach (string line in Lines(repository, 1))
{
    Console.WriteLine(line);
}

// The lines of a node's children: an item with what lies below it, a folder only when it holds items.
List<string> Lines(Node node, int depth)
{
    var lines = new List<string>();
    foreach (Node child in node is TypeGroupNode ? node.Children : mode.GetChildItems(node))
    {
        List<string> below = Lines(child, depth + 1);
        if (child is RepositoryItemNode || child is MissingItemNode || below.Count > 0)
        {
            lines.Add(new string(' ', depth * 2) + child.Header);
            lines.AddRange(below);
        }
    }
    return lines;
}
