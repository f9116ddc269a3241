// Stand-in for the DDI repository server that RestRepositoryClient (011) talks to. The real server
// is outside code that can't be had; this small ASP.NET Core host serves, on loopback, the REST API
// v1 routes (api/v1/Controller/Action) that the client calls for items, transactions, versions,
// search, relationships, sets, settings, tags, comments, deprecation and deletion, over an
// in-memory repository (RepositoryStore). Sign-in is by user name and password: the users are
// configured (Users:NAME=PASSWORD, e.g. --Users:admin=secret) and the server issues an HS256 JWT
// that every other route requires. Permissions, events, replication, workflow states, file upload
// and advanced search are not served. Run: dotnet run --project stubs/RepositoryServer --
// --urls http://127.0.0.1:5080 --Users:admin=secret
using System.Collections.ObjectModel;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Repository.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renbetra.Repository.Api.Requests.V1;

namespace RepositoryServer;

public static class Program
{
    public static void Main(string[] args) => Server.Create(args).Run();
}

public static class Server
{
    private static readonly object NotFound = new();

    /// <summary>Builds the server; the caller starts it (Run, or StartAsync and then reads Urls).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var users = app.Configuration.GetSection("Users").GetChildren().ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        var tokens = new TokenIssuer(TimeSpan.FromHours(1));
        var store = new RepositoryStore();

        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/v1/Token/CreateToken", StringComparison.OrdinalIgnoreCase))
            {
                string header = context.Request.Headers.Authorization;
                string user = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? tokens.Validate(header.Substring(7)) : null;
                if (user == null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user) }, "Bearer"));
            }
            await next(context);
        });

        // Sign-in.
        Map(app, "POST", "Token/CreateToken", async c =>
        {
            var login = await Body<TokenLoginModel>(c);
            if (login?.Username == null || !users.TryGetValue(login.Username, out string password) || password != login.Password)
            {
                return Results.Unauthorized();
            }
            return tokens.Issue(login.Username);
        });

        // Items.
        Map(app, "POST", "Item/RegisterItems", async c => { var r = await Body<RegisterItemsRequest>(c); return Locked(store, () => store.Register(r.Items)); });
        Map(app, "GET", "Item/GetItem/{agency}/{id}/{version}", c => Locked(store, () => store.Get(Id(c))));
        Map(app, "GET", "Item/GetLatestItem/{agency}/{id}", c => Locked(store, () => store.GetLatest(Guid.Parse(Route(c, "id")), Route(c, "agency"))));
        Map(app, "POST", "Item/GetItems", async c => { var r = await Body<GetItemsRequest>(c); return Locked(store, () => new Collection<RepositoryItem>(r.Identifiers.ToIdentifierCollection().Select(store.Get).ToList())); });
        Map(app, "POST", "Item/GetLatestItems", async c => { var r = await Body<GetLatestItemsRequest>(c); return Locked(store, () => new Collection<RepositoryItem>(r.Identifiers.Select(x => store.GetLatest(x.Identifier, x.AgencyId)).ToList())); });
        Map(app, "GET", "Item/GetRepositoryItemDescription/{agency}/{id}/{version}", c => Locked(store, () => store.Description(Id(c))));
        Map(app, "POST", "Item/GetRepositoryItemDescriptions", async c => { var r = await Body<GetRepositoryItemDescriptionsRequest>(c); return Locked(store, () => store.Descriptions(r.Identifiers.ToIdentifierCollection())); });
        Map(app, "GET", "Item/GetVersionHistory/{agency}/{id}", c => Locked(store, () => store.History(Guid.Parse(Route(c, "id")), Route(c, "agency"))));
        Map(app, "POST", "Item/ItemExists", async c => { var r = await Body<ItemExistsRequest>(c); return Locked(store, () => store.Exists(r.Identifiers.ToIdentifierCollection())); });
        Map(app, "POST", "Item/UpdateDeprecatedState", async c => { var r = await Body<UpdateStateRequest>(c); return Locked(store, () => { store.SetDeprecated(r.Ids.ToIdentifierCollection(), r.State, r.ApplyToAllVersions); return null; }); });
        Map(app, "POST", "Item/Delete", async c => { var r = await Body<DeleteRequest>(c); return Locked(store, () => store.Delete(r.DeleteType, (r.Identifiers ?? new()).ToIdentifierCollection(), (r.SetIdentifiers ?? new()).ToIdentifierCollection(), r.TransactionIds ?? new())); });

        // Versions.
        Map(app, "GET", "VersionNumber/GetLatestVersionNumber/{agency}/{id}", c => Locked(store, () => store.LatestVersion(Guid.Parse(Route(c, "id")), Route(c, "agency"))));
        Map(app, "GET", "VersionNumber/GetLatestVersionNumberOfTag/{agency}/{id}/{tag}", c => Locked(store, () => store.LatestVersionOfTag(Guid.Parse(Route(c, "id")), Route(c, "agency"), Route(c, "tag"))));
        Map(app, "POST", "VersionNumber/GetLatestVersionNumbers", async c => { var r = await Body<GetLatestVersionNumbersRequest>(c); return Locked(store, () => new Collection<IdentifierTriple>(r.Identifiers.Select(x => store.GetLatest(x.Identifier, x.AgencyId)?.CompositeId).Where(x => x != null).ToList())); });
        Map(app, "GET", "VersionNumber/GetVersions/{agency}/{id}", c => Locked(store, () => store.VersionIds(Guid.Parse(Route(c, "id")), Route(c, "agency"))));

        // Transactions.
        Map(app, "POST", "Transaction/CreateTransaction", c => Locked(store, () => store.CreateTransaction(c.User.Identity?.Name)));
        Map(app, "POST", "Transaction/AddItemsToTransaction", async c => { var r = await Body<RepositoryTransactionAddItemsRequest>(c); return Locked(store, () => store.AddToTransaction(r.TransactionId, r.Items)); });
        Map(app, "POST", "Transaction/CommitTransaction", async c => { var r = await Body<RepositoryTransactionCommitOptions>(c); return Locked(store, () => store.Commit(r)); });
        Map(app, "POST", "Transaction/CancelTransaction", async c => { var r = await Body<RepositoryTransactionCancelOptions>(c); return Locked(store, () => store.Cancel(r.TransactionId)); });
        Map(app, "GET", "Transaction/GetItemsInTransaction/{transactionId}", c => Locked(store, () => store.TransactionItems(long.Parse(Route(c, "transactionId")))));
        Map(app, "POST", "Transaction/GetTransactions", async c => { var r = await Body<Collection<long>>(c); return Locked(store, () => store.Transactions(r)); });
        Map(app, "POST", "Transaction/ListTransactions", async c => { var r = await Body<RepositoryTransactionListOptions>(c); return Locked(store, () => store.ListTransactions(r)); });

        // Search, relationships and sets.
        Map(app, "POST", "Query/RepositorySearch", async c =>
        {
            var r = await Body<SearchRequest>(c);
            var facet = (SearchFacet)r;
            return Locked(store, () => store.Search(facet));
        });
        Map(app, "POST", "Query/GetRelationshipBySubject", async c => { var r = await Body<GraphSearchRequest>(c); return Locked(store, () => store.Related((GraphSearchFacet)r, true)); });
        Map(app, "POST", "Query/GetRelationshipByObject", async c => { var r = await Body<GraphSearchRequest>(c); return Locked(store, () => store.Related((GraphSearchFacet)r, false)); });
        Map(app, "POST", "Query/GetRepositoryItemDescriptionsBySubject", async c => { var r = await Body<GraphSearchRequest>(c); return Locked(store, () => store.Descriptions(store.Related((GraphSearchFacet)r, true).Select(x => x.CompositeId)).Where(x => x != null).ToList()); });
        Map(app, "POST", "Query/GetRepositoryItemDescriptionsByObject", async c => { var r = await Body<GraphSearchRequest>(c); return Locked(store, () => store.Descriptions(store.Related((GraphSearchFacet)r, false).Select(x => x.CompositeId)).Where(x => x != null).ToList()); });
        Map(app, "POST", "Query/GetRelationships", async c => { var r = await Body<GetRelationshipsRequest>(c); return Locked(store, () => store.Relationships(r.RootItems.ToIdentifierCollection(), r.Facet)); });
        Map(app, "POST", "Query/GetTypedRelationships", async c => { var r = await Body<GetTypedRelationshipsRequest>(c); return Locked(store, () => store.TypedRelationships(r.RootItems.ToIdentifierCollection(), r.Facet)); });
        Map(app, "POST", "Query/SearchTypedSet", async c => { var r = await Body<SearchTypedSetRequest>(c); return Locked(store, () => store.TypedSet(r.RootItem.ToIdentifier(), r.Facet)); });
        Map(app, "GET", "Set/GetSet/{agency}/{id}/{version}", c => Locked(store, () => new Collection<IdentifierTriple>(store.Set(Id(c)))));
        Map(app, "GET", "Set/GetLatestSet/{agency}/{id}/{version}", c => Locked(store, () => new Collection<IdentifierTriple>(store.LatestSet(Id(c)))));

        // Tags, comments, settings, agencies.
        Map(app, "POST", "Tag/CreateTag/{agency}/{id}/{version}/{name}", c => Locked(store, () => store.Tag(Id(c), Route(c, "name"), true) ? null : NotFound));
        Map(app, "DELETE", "Tag/RemoveTag/{agency}/{id}/{version}/{name}", c => Locked(store, () => store.Tag(Id(c), Route(c, "name"), false) ? null : NotFound));
        Map(app, "GET", "Tag/GetTags/{agency}/{id}/{version}", c => Locked(store, () => store.Tags(Id(c))));
        Map(app, "POST", "Comment/CreateComments/{agency}/{id}/{version}", async c => { var r = await Body<CreateCommentRequest>(c); return Locked(store, () => { store.Comment(Id(c), c.User.Identity?.Name, r.Comment); return null; }); });
        Map(app, "GET", "Comment/GetComments/{agency}/{id}", c => Locked(store, () => store.Comments(x => x.Identifier == Guid.Parse(Route(c, "id")) && string.Equals(x.AgencyId, Route(c, "agency"), StringComparison.OrdinalIgnoreCase))));
        Map(app, "POST", "Comment/GetCommentsList", async c => { var r = await Body<GetCommentsRequest>(c); var ids = r.Identifiers.ToIdentifierCollection(); return Locked(store, () => store.Comments(x => ids.Contains(new IdentifierTriple(x.Identifier, x.Version, x.AgencyId)))); });
        Map(app, "GET", "Setting/GetRepositorySetting/{name}", c => Locked(store, () => store.Setting(Route(c, "name"))));
        Map(app, "GET", "Setting/GetRepositorySettings", c => Locked(store, () => store.Settings()));
        Map(app, "POST", "Setting/SetRepositorySetting", async c => { var r = await Body<RepositorySetting>(c); return Locked(store, () => { store.SetSetting(r); return null; }); });
        Map(app, "DELETE", "Setting/RemoveRepositorySetting/{name}", c => Locked(store, () => { store.RemoveSetting(Route(c, "name")); return null; }));
        Map(app, "POST", "Agency/Create", async c => { var r = await Body<CreateAgencyRequest>(c); return Locked(store, () => { store.SetAgency(r.Agency, r.Name); return null; }); });
        Map(app, "DELETE", "Agency/Delete/{agency}", c => Locked(store, () => { store.SetAgency(Route(c, "agency"), null); return null; }));
        Map(app, "GET", "Repository/GetInfo", c => Locked(store, () => store.Info()));

        return app;
    }

    private static void Map(WebApplication app, string method, string pattern, Func<HttpContext, object> handler)
        => Map(app, method, pattern, c => Task.FromResult(handler(c)));

    /// <summary>
    /// Maps a route: a null result answers 204, NotFound 404, an IResult itself, anything else JSON
    /// in the client's form; an invalid operation (such as an inactive transaction) answers 409.
    /// </summary>
    private static void Map(WebApplication app, string method, string pattern, Func<HttpContext, Task<object>> handler)
    {
        app.MapMethods("/api/v1/" + pattern, new[] { method }, async (HttpContext context) =>
        {
            object result;
            try
            {
                result = await handler(context);
            }
            catch (InvalidOperationException e)
            {
                return Results.Conflict(e.Message);
            }
            return result switch
            {
                null => Results.NoContent(),
                IResult r => r,
                _ when result == NotFound => Results.NotFound(),
                _ => Results.Text(JsonConvert.SerializeObject(result, RepositoryApiV1Client.SerializerSettings), "application/json")
            };
        });
    }

    private static object Locked(RepositoryStore store, Func<object> action)
    {
        lock (store)
        {
            return action();
        }
    }

    private static async Task<T> Body<T>(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(), RepositoryApiV1Client.SerializerSettings);
    }

    private static string Route(HttpContext context, string name) => context.Request.RouteValues[name]?.ToString();

    private static IdentifierTriple Id(HttpContext context)
        => new(Guid.Parse(Route(context, "id")), long.Parse(Route(context, "version")), Route(context, "agency"));
}

/// <summary>Issues and checks HS256 JSON web tokens signed with a key made at start.</summary>
public class TokenIssuer(TimeSpan lifetime)
{
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public AccessTokenModel Issue(string user)
    {
        DateTime expires = DateTime.UtcNow.Add(lifetime);
        string header = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        string payload = Encode(Encoding.UTF8.GetBytes(new JObject { ["sub"] = user, ["exp"] = new DateTimeOffset(expires).ToUnixTimeSeconds() }.ToString(Formatting.None)));
        return new AccessTokenModel { AccessToken = header + "." + payload + "." + Sign(header + "." + payload), Expires = expires };
    }

    /// <summary>The user of a token with a good signature that has not expired, else null.</summary>
    public string Validate(string token)
    {
        string[] parts = token.Split('.');
        if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }
        var payload = JObject.Parse(Encoding.UTF8.GetString(Decode(parts[1])));
        return DateTimeOffset.FromUnixTimeSeconds((long)payload["exp"]) > DateTimeOffset.UtcNow ? (string)payload["sub"] : null;
    }

    private string Sign(string data) => Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(data)));

    private static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string text)
    {
        string base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
