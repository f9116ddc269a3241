using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Repository.Api.Requests.V1;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvoria.Renbetra.Repository.Client
{
    /// <summary>
    /// The HTTP client of the repository REST API v1. Each Controller_Action method calls the route
    /// api/v1/Controller/Action, with the simple arguments as path segments and a request object as
    /// a JSON body. The owning <see cref="RestRepositoryClient"/> prepares each request (its
    /// Authorization header). A missing resource (404) gives null; any other failure throws an
    /// <see cref="HttpRequestException"/> with the status code.
    /// </summary>
    public class RepositoryApiV1Client
    {
        private readonly string baseUrl;
        private readonly HttpClient httpClient;

        /// <summary>
        /// The client whose PrepareRequest is called for each request.
        /// </summary>
        public RestRepositoryClient renbetraClient;

        /// <summary>
        /// The JSON form of the API: identifier triples are written as "agency:identifier:version"
        /// and typed triples with ":itemType" appended.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            Converters = { new IdentifierTripleConverter() }
        };

        public RepositoryApiV1Client(string baseUrl, HttpClient httpClient)
        {
            this.baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            this.httpClient = httpClient;
        }

        public void Agency_Create(CreateAgencyRequest request) => Send<object>(HttpMethod.Post, "Agency/Create", request);
        public void Agency_Delete(string agency) => Send<object>(HttpMethod.Delete, Route("Agency/Delete", agency), null);

        public void Comment_CreateComments(string agency, Guid id, long version, CreateCommentRequest request) => Send<object>(HttpMethod.Post, Route("Comment/CreateComments", agency, id, version), request);
        public Collection<UserComment> Comment_GetComments(string agency, Guid id) => Send<Collection<UserComment>>(HttpMethod.Get, Route("Comment/GetComments", agency, id), null);
        public Collection<UserComment> Comment_GetCommentsList(GetCommentsRequest request) => Send<Collection<UserComment>>(HttpMethod.Post, "Comment/GetCommentsList", request);

        public void Event_LogEvent(LoggedEvent loggedEvent) => Send<object>(HttpMethod.Post, "Event/LogEvent", loggedEvent);

        public async Task<FileInformation> FileUploadAsync(Stream contents, string filename, string contentType)
        {
            var content = new MultipartFormDataContent();
            var file = new StreamContent(contents);
            file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            content.Add(file, "file", filename);
            return await SendAsync<FileInformation>(HttpMethod.Post, "File/Upload", content, CancellationToken.None).ConfigureAwait(false);
        }

        public Task<DeleteResult> Item_DeleteAsync(DeleteRequest request) => SendAsync<DeleteResult>(HttpMethod.Post, "Item/Delete", request);
        public RepositoryItem Item_GetItem(string agency, Guid id, long version) => Send<RepositoryItem>(HttpMethod.Get, Route("Item/GetItem", agency, id, version), null);
        public Task<RepositoryItem> Item_GetItemAsync(string agency, Guid id, long version, CancellationToken cancellationToken) => SendAsync<RepositoryItem>(HttpMethod.Get, Route("Item/GetItem", agency, id, version), null, cancellationToken);
        public Collection<RepositoryItem> Item_GetItems(GetItemsRequest request) => Send<Collection<RepositoryItem>>(HttpMethod.Post, "Item/GetItems", request);
        public Task<Collection<RepositoryItem>> Item_GetItemsAsync(GetItemsRequest request, CancellationToken cancellationToken) => SendAsync<Collection<RepositoryItem>>(HttpMethod.Post, "Item/GetItems", request, cancellationToken);
        public RepositoryItem Item_GetLatestItem(string agency, Guid id) => Send<RepositoryItem>(HttpMethod.Get, Route("Item/GetLatestItem", agency, id), null);
        public Task<RepositoryItem> Item_GetLatestItemAsync(string agency, Guid id, CancellationToken cancellationToken) => SendAsync<RepositoryItem>(HttpMethod.Get, Route("Item/GetLatestItem", agency, id), null, cancellationToken);
        public Collection<RepositoryItem> Item_GetLatestItems(GetLatestItemsRequest request) => Send<Collection<RepositoryItem>>(HttpMethod.Post, "Item/GetLatestItems", request);
        public RepositoryItemMetadata Item_GetRepositoryItemDescription(string agency, Guid id, long version) => Send<RepositoryItemMetadata>(HttpMethod.Get, Route("Item/GetRepositoryItemDescription", agency, id, version), null);
        public Collection<RepositoryItemMetadata> Item_GetRepositoryItemDescriptions(GetRepositoryItemDescriptionsRequest request) => Send<Collection<RepositoryItemMetadata>>(HttpMethod.Post, "Item/GetRepositoryItemDescriptions", request);
        public Collection<RepositoryItemMetadata> Item_GetVersionHistory(string agency, Guid id) => Send<Collection<RepositoryItemMetadata>>(HttpMethod.Get, Route("Item/GetVersionHistory", agency, id), null);
        public Task<Collection<ItemExistenceResult>> Item_ItemExistsAsync(ItemExistsRequest request) => SendAsync<Collection<ItemExistenceResult>>(HttpMethod.Post, "Item/ItemExists", request);
        public Collection<RepositoryConflict> Item_RegisterItems(RegisterItemsRequest request) => Send<Collection<RepositoryConflict>>(HttpMethod.Post, "Item/RegisterItems", request);
        public void Item_UpdateDeprecatedState(UpdateStateRequest request) => Send<object>(HttpMethod.Post, "Item/UpdateDeprecatedState", request);

        public void Permission_AddPermissions(RepositorySecurityContext context) => Send<object>(HttpMethod.Post, "Permission/AddPermissions", context);
        public RepositorySecurityContext Permission_GetPermissions(GetPermissionsRequest request) => Send<RepositorySecurityContext>(HttpMethod.Post, "Permission/GetPermissions", request);
        public void Permission_RemovePermissions(RemovePermissionsRequest request) => Send<object>(HttpMethod.Post, "Permission/RemovePermissions", request);

        public Task<AdvancedSearchResponse> Query_AdvancedRepositorySearchAsync(AdvancedSearchRequest request) => SendAsync<AdvancedSearchResponse>(HttpMethod.Post, "Query/AdvancedRepositorySearch", request);
        public Collection<TypedIdTriple> Query_GetRelationshipByObject(GraphSearchRequest request) => Send<Collection<TypedIdTriple>>(HttpMethod.Post, "Query/GetRelationshipByObject", request);
        public Collection<TypedIdTriple> Query_GetRelationshipBySubject(GraphSearchRequest request) => Send<Collection<TypedIdTriple>>(HttpMethod.Post, "Query/GetRelationshipBySubject", request);
        public AdjacencyMatrix Query_GetRelationships(GetRelationshipsRequest request) => Send<AdjacencyMatrix>(HttpMethod.Post, "Query/GetRelationships", request);
        public Collection<RepositoryItemMetadata> Query_GetRepositoryItemDescriptionsByObject(GraphSearchRequest request) => Send<Collection<RepositoryItemMetadata>>(HttpMethod.Post, "Query/GetRepositoryItemDescriptionsByObject", request);
        public Collection<RepositoryItemMetadata> Query_GetRepositoryItemDescriptionsBySubject(GraphSearchRequest request) => Send<Collection<RepositoryItemMetadata>>(HttpMethod.Post, "Query/GetRepositoryItemDescriptionsBySubject", request);
        public TypedAdjacencyMatrix Query_GetTypedRelationships(GetTypedRelationshipsRequest request) => Send<TypedAdjacencyMatrix>(HttpMethod.Post, "Query/GetTypedRelationships", request);
        public SearchResponse Query_RepositorySearch(SearchRequest request) => Send<SearchResponse>(HttpMethod.Post, "Query/RepositorySearch", request);
        public Collection<TypedIdTriple> Query_SearchTypedSet(SearchTypedSetRequest request) => Send<Collection<TypedIdTriple>>(HttpMethod.Post, "Query/SearchTypedSet", request);

        public AllowedTargetStates Replication_GetAllowedInitialStates() => Send<AllowedTargetStates>(HttpMethod.Get, "Replication/GetAllowedInitialStates", null);
        public Task<AllowedTargetStates> Replication_GetAllowedStateTransitionsAsync(IdentifierInRequest itemId) => SendAsync<AllowedTargetStates>(HttpMethod.Post, "Replication/GetAllowedStateTransitions", itemId);
        public Task<Collection<Target>> Replication_GetTargetsAsync() => SendAsync<Collection<Target>>(HttpMethod.Get, "Replication/GetTargets", null);
        public Task Replication_RequestReplicationAsync(CreateReplicationRequest request) => SendAsync<object>(HttpMethod.Post, "Replication/RequestReplication", request);
        public void Replication_RequestStateChange(CreateStateChangeRequest request) => Send<object>(HttpMethod.Post, "Replication/RequestStateChange", request);

        public RepositoryInfo Repository_GetInfo() => Send<RepositoryInfo>(HttpMethod.Get, "Repository/GetInfo", null);
        public RepositoryStatistics Repository_GetStatistics() => Send<RepositoryStatistics>(HttpMethod.Get, "Repository/GetStatistics", null);

        public Collection<IdentifierTriple> Set_GetLatestSet(string agency, Guid id, long version) => Send<Collection<IdentifierTriple>>(HttpMethod.Get, Route("Set/GetLatestSet", agency, id, version), null);
        public Collection<IdentifierTriple> Set_GetSet(string agency, Guid id, long version) => Send<Collection<IdentifierTriple>>(HttpMethod.Get, Route("Set/GetSet", agency, id, version), null);

        public RepositorySetting Setting_GetRepositorySetting(string settingName) => Send<RepositorySetting>(HttpMethod.Get, Route("Setting/GetRepositorySetting", settingName), null);
        public Collection<RepositorySetting> Setting_GetRepositorySettings() => Send<Collection<RepositorySetting>>(HttpMethod.Get, "Setting/GetRepositorySettings", null);
        public void Setting_RemoveRepositorySetting(string settingName) => Send<object>(HttpMethod.Delete, Route("Setting/RemoveRepositorySetting", settingName), null);
        public void Setting_SetRepositorySetting(RepositorySetting setting) => Send<object>(HttpMethod.Post, "Setting/SetRepositorySetting", setting);

        public void Tag_CreateTag(string agency, Guid id, long version, string name) => Send<object>(HttpMethod.Post, Route("Tag/CreateTag", agency, id, version, name), null);
        public Collection<string> Tag_GetTags(string agency, Guid id, long version) => Send<Collection<string>>(HttpMethod.Get, Route("Tag/GetTags", agency, id, version), null);
        public void Tag_RemoveTag(string agency, Guid id, long version, string name) => Send<object>(HttpMethod.Delete, Route("Tag/RemoveTag", agency, id, version, name), null);

        public Task<AccessTokenModel> Token_CreateTokenAsync(TokenLoginModel request) => SendAsync<AccessTokenModel>(HttpMethod.Post, "Token/CreateToken", request);

        public Task<RepositoryTransaction> Transaction_AddItemsToTransactionAsync(RepositoryTransactionAddItemsRequest request) => SendAsync<RepositoryTransaction>(HttpMethod.Post, "Transaction/AddItemsToTransaction", request);
        public Task<RepositoryTransaction> Transaction_CancelTransactionAsync(RepositoryTransactionCancelOptions options) => SendAsync<RepositoryTransaction>(HttpMethod.Post, "Transaction/CancelTransaction", options);
        public Task<RepositoryTransactionResult> Transaction_CommitTransactionAsync(RepositoryTransactionCommitOptions options) => SendAsync<RepositoryTransactionResult>(HttpMethod.Post, "Transaction/CommitTransaction", options);
        public Task<RepositoryTransaction> Transaction_CreateTransactionAsync() => SendAsync<RepositoryTransaction>(HttpMethod.Post, "Transaction/CreateTransaction", null);
        public Task<Collection<RepositoryItem>> Transaction_GetItemsInTransactionAsync(long transactionId) => SendAsync<Collection<RepositoryItem>>(HttpMethod.Get, Route("Transaction/GetItemsInTransaction", transactionId), null);
        public Task<Collection<RepositoryTransaction>> Transaction_GetTransactionsAsync(Collection<long> transactionIds) => SendAsync<Collection<RepositoryTransaction>>(HttpMethod.Post, "Transaction/GetTransactions", transactionIds);
        public Task<Collection<RepositoryTransaction>> Transaction_ListTransactionsAsync(RepositoryTransactionListOptions options) => SendAsync<Collection<RepositoryTransaction>>(HttpMethod.Post, "Transaction/ListTransactions", options);

        public long VersionNumber_GetLatestVersionNumber(string agency, Guid id) => Send<long>(HttpMethod.Get, Route("VersionNumber/GetLatestVersionNumber", agency, id), null);
        public long VersionNumber_GetLatestVersionNumberOfTag(string agency, Guid id, string tag) => Send<long>(HttpMethod.Get, Route("VersionNumber/GetLatestVersionNumberOfTag", agency, id, tag), null);
        public Collection<IdentifierTriple> VersionNumber_GetLatestVersionNumbers(GetLatestVersionNumbersRequest request) => Send<Collection<IdentifierTriple>>(HttpMethod.Post, "VersionNumber/GetLatestVersionNumbers", request);
        public Collection<IdentifierTriple> VersionNumber_GetVersions(string agency, Guid id) => Send<Collection<IdentifierTriple>>(HttpMethod.Get, Route("VersionNumber/GetVersions", agency, id), null);

        private static string Route(string action, params object[] segments)
        {
            var route = new StringBuilder(action);
            foreach (object segment in segments)
            {
                route.Append('/').Append(Uri.EscapeDataString(Convert.ToString(segment, System.Globalization.CultureInfo.InvariantCulture)));
            }
            return route.ToString();
        }

        private T Send<T>(HttpMethod method, string route, object body)
        {
            return SendAsync<T>(method, route, body, CancellationToken.None).GetAwaiter().GetResult();
        }

        private Task<T> SendAsync<T>(HttpMethod method, string route, object body)
        {
            return SendAsync<T>(method, route, body, CancellationToken.None);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string route, object body, CancellationToken cancellationToken)
        {
            string url = baseUrl + "/api/v1/" + route;
            using (var request = new HttpRequestMessage(method, url))
            {
                if (body is HttpContent content)
                {
                    request.Content = content;
                }
                else if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, SerializerSettings), Encoding.UTF8, "application/json");
                }

                if (renbetraClient != null)
                {
                    await renbetraClient.PrepareRequest(httpClient, request, url).ConfigureAwait(false);
                }

                using (HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string text = response.Content == null ? null : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return default(T);
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"{method} {route} failed with status {(int)response.StatusCode}: {text}", null, response.StatusCode);
                    }
                    return string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text, SerializerSettings);
                }
            }
        }

        /// <summary>
        /// Writes identifier triples in their "agency:identifier:version" text form, and typed
        /// triples with the item type appended, and reads them back.
        /// </summary>
        private sealed class IdentifierTripleConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(IdentifierTriple) || objectType == typeof(TypedIdTriple);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                string text = reader.Value as string;
                if (text == null)
                {
                    return null;
                }
                if (objectType == typeof(IdentifierTriple))
                {
                    return (IdentifierTriple)text;
                }
                TypedIdTriple typed = null;
                if (!TypedIdTriple.TryParse(text, ref typed))
                {
                    throw new JsonSerializationException("Not a typed identifier: " + text);
                }
                return typed;
            }
        }
    }
}
