// Example: connects to a repository with user name and password, stores a question and reads it
// back. Start the repository server stand-in first:
//   dotnet run --project stubs/RepositoryServer -- --urls http://127.0.0.1:5080 --Users:admin=secret
//   dotnet run --project 011_IxvoriaRenbetraRepositoryClient/example -- http://127.0.0.1:5080 admin secret
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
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

var question = new Question { Identifier = Guid.NewGuid(), Version = 1 };
question.ItemName["en"] = "Q1";
question.QuestionText["en"] = "How many people live in this household?";
client.RegisterItems(new System.Collections.ObjectModel.Collection<IVersionable> { question }, new CommitOptions());
Console.WriteLine($"Stored {question.CompositeId}");

var stored = (Question)client.GetLatestItem(question.Identifier, question.AgencyId, ChildReferenceProcessing.Instantiate);
Console.WriteLine($"Read {stored.CompositeId}: {stored.QuestionText["en"]}");
Console.WriteLine($"Versions: {client.GetVersionHistory(question.Identifier, question.AgencyId).Count}");
