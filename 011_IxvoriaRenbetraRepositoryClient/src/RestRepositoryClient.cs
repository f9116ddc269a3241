/*
 * Implements the repository client contract over HTTP: each repository operation turns its
 * arguments into the request objects of a generated REST client, converting identifier triples
 * where needed, and returns that client's result. Authentication is chosen per request from the
 * connection's authentication method. Windows sends no header and relies on default credentials on
 * the HTTP handler. The other methods attach a bearer token: a username/password JWT, an MSAL
 * token (interactive, client secret or certificate, each with its own persisted cache), an OpenID
 * Connect token from a browser sign-in, or a JWT supplied by hand. Tokens are kept in fields until
 * close to expiry and dropped by Logoff. The HttpClient and REST client are rebuilt by the
 * connection-changed handler, which the constructor also calls once, so both exist before any
 * request is made.
 */
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Repository.Api.Requests.V1;
using GitCredentialManager.Authentication.OAuth;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvoria.Renbetra.Repository.Client
{
    /// <summary>
    /// A client for interacting with a Renbetra repositories via the Renbetra Repository REST Api.
    /// </summary>
    public class RestRepositoryClient :
         RepositoryClientBase
    {
        /// <summary>
        /// Created fresh by the connection-changed handler. It is used by the REST client, by
        /// OpenID Connect endpoint discovery and by the OAuth2 client, so its timeout and
        /// User-Agent apply to all of them.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Generated REST API client that every repository operation below forwards to; replaced
        /// together with httpClient whenever the connection info changes.
        /// </summary>
        private RepositoryApiV1Client restClient;
        /// <summary>
        /// Expiry of jwtToken as reported by the token endpoint. Null means no cached username
        /// token, so GetJwtToken must request one.
        /// </summary>
        private DateTime? tokenExpires = null;
        /// <summary>
        /// Cached bearer token for the UserName method; only meaningful while tokenExpires is set.
        /// </summary>
        private string jwtToken;
        /// <summary>
        /// Lazily built MSAL public client used for the interactive Azure mode; null means it is
        /// rebuilt, with its persisted cache re-registered, on the next token request.
        /// </summary>
        IPublicClientApplication msal;
        /// <summary>
        /// Lazily built MSAL confidential client for the client-secret Azure mode; Logoff resets it
        /// to null.
        /// </summary>
        IConfidentialClientApplication msalSecret;
        /// <summary>
        /// Lazily built MSAL confidential client for the certificate Azure mode; Logoff resets it
        /// to null.
        /// </summary>
        IConfidentialClientApplication msalCertificate;
        /// <summary>
        /// HTML shown in the browser after a successful OpenID Connect sign-in, read once from an
        /// embedded resource and then reused for the life of this instance.
        /// </summary>
        private string successfulLoginMessage;

        /// <summary>
        /// Both the threshold and the chunk size for GetLatestVersionNumbers: a list shorter than
        /// this goes out in one request, anything longer is split into several requests.
        /// </summary>
        private int latestVersionBatchSize = 10000;

        /// <summary>
        /// Gets the repository client name.
        /// </summary>
        /// <value>The repository client name.</value>
        public override string Name
        {
            get
            {
                // The connection URL doubles as the display name, so two clients pointing at the
                // same endpoint report the same name.
                return ConnectionInfo.Url;
            }
        }

        /// <summary>
        /// Gets the type of client.
        /// </summary>
        /// <value>The type of client.</value>
        public override ClientType ClientType
        {
            get
            {
                // Always reports Remote, since every operation here is an HTTP call to the server.
                return ClientType.Remote;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestRepositoryClient"/> class.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <exception cref="System.ArgumentNullException">connectionInfo</exception>
        public RestRepositoryClient(
            RepositoryConnectionInfo connectionInfo)
                : base(connectionInfo)
        {
            // The base constructor has already run with the same argument before this check, so
            // the check guards only the rest of this constructor.
            if (connectionInfo == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            // Save inputs.
            this.ConnectionInfo = connectionInfo;

            // Initialize the client.
            ConnectionInfoChanged += RestRepositoryClient_ConnectionInfoChanged;
            // Called directly once, with null event args that the handler ignores, so httpClient
            // and restClient exist before the first call; the subscription above keeps them in
            // step with later changes.
            RestRepositoryClient_ConnectionInfoChanged(this, null);
        }

        /// <summary>
        /// Forgets cached credentials for the current authentication method, so the next request
        /// has to authenticate again. Windows has nothing cached. For Azure the three persisted
        /// MSAL cache files are deleted and the app objects dropped. For OpenID Connect only the
        /// token and its expiry are cleared; the discovered endpoints and the OAuth2 client stay.
        /// For Manual the JWT is cleared on the shared connection info itself.
        /// </summary>
        public void Logoff()
        {
            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.Windows)
            {
                return;
            }

            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.UserName)
            {
                // Clearing both fields makes GetJwtToken fall through its cache check and ask the
                // token endpoint for a new token.
                jwtToken = null;
                tokenExpires = null;
                return;
            }

            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.AzureActiveDirectory)
            {
                // Find the cache file. Delete it.

                string tokenCacheHelperFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria");
                // Same folder that the three MSAL cache helpers below write into, so these
                // deletions hit the files those helpers created.
                tokenCacheHelperFolder = Path.Combine(tokenCacheHelperFolder, "Renbetra");

                // Any failure while deleting, such as a locked file, is swallowed so that the
                // in-memory MSAL apps are still dropped below.
                try
                {
                    string fileName = Path.Combine(tokenCacheHelperFolder, "renbetra_msal_cache.dat");
                    if (File.Exists(fileName)) File.Delete(fileName);

                    fileName = Path.Combine(tokenCacheHelperFolder, "renbetra_msal_cache_client.dat");
                    if (File.Exists(fileName)) File.Delete(fileName);

                    fileName = Path.Combine(tokenCacheHelperFolder, "renbetra_msal_cache_certificate.dat");
                    if (File.Exists(fileName)) File.Delete(fileName);
                }
                catch (Exception)
                {
                    // pass
                }

                // Nulling all three apps makes the next GetMsal... call build a fresh application
                // and register a new, now empty, persisted cache.
                msal = null;
                msalCertificate = null;
                msalSecret = null;
            }

            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.OpenIDConnectPKCE)
            {
                // Only the token state is reset; Oauth2Endpoints and the lazily built OAuth2
                // client are kept and reused by the next sign-in.
                Oauth2Expires = null;
                Oauth2Token = null;
            }

            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.Manual)
            {
                // This changes the connection info object shared with the caller, so a new JWT has
                // to be put on it before Manual requests can authenticate again.
                ConnectionInfo.JWT = null;
            }
        }

        /// <summary>
        /// Prepares the request.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="request">The request.</param>
        /// <param name="url">The URL.</param>
        /// <returns>Task.</returns>
        public virtual async Task PrepareRequest(
            HttpClient client,
            HttpRequestMessage request,
            string url)
        {
            // Adds the Authorization header for one outgoing request according to the
            // authentication method. Windows returns at once because the handler built for that
            // method already sends the current user's credentials.
            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.Windows)
            {
                return;
            }

            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.UserName)
            {
                // Handing out tokens is easy.
                if (url.IndexOf("CreateToken", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // The match is case-insensitive and can be anywhere in the URL, so any URL
                    // containing CreateToken goes out without a bearer header; the request that
                    // fetches the token cannot carry it.
                    return;
                }

                // Get the JWT.
                string token = await GetJwtToken();

                // Add Authorization header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.AzureActiveDirectory)
            {
                // The MSAL helpers log their failures and return null rather than throw, so the
                // request is still sent and the server decides how to answer.
                string token = await GetMsalToken();

                // Add Authorization header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.OpenIDConnectPKCE)
            {
                // May block on a browser sign-in on first use, or when the token has expired and
                // cannot be refreshed; failures in that flow are logged and rethrown to the
                // caller.
                string token = await GetOpenIDToken();

                // Add Authorization header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.Manual)
            {
                // Add Authorization header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ConnectionInfo.JWT);
            }
        }

        /// <summary>
        /// Gets the MSAL token.
        /// </summary>
        /// <returns>System.Threading.Tasks.Task&lt;System.String&gt;.</returns>
        private async Task<string> GetMsalToken()
        {
            // Picks the MSAL flow from the Azure mode; any mode other than Interactive or
            // ClientSecret is treated as certificate authentication.
            if (ConnectionInfo.AzureAuthenticationMode == AzureAuthenticationMode.Interactive)
            {
                return await GetMsalTokenInteractive();
            }
            else if (ConnectionInfo.AzureAuthenticationMode == AzureAuthenticationMode.ClientSecret)
            {
                return await GetMsalTokenClientSecret();
            }
            else
            {
                return await GetMsalTokenCertificate();
            }
        }

        /// <summary>
        /// Acquires an app-only token using a certificate from the current user's store. The
        /// confidential client and its persisted cache are set up once. After that,
        /// AcquireTokenForClient is called on every request and MSAL answers from its app token
        /// cache while a valid token is there. Failures are logged as RC0003 and give null.
        /// </summary>
        private async Task<string> GetMsalTokenCertificate()
        {
            // A single scope is taken from ConnectionInfo.Scope, unlike the OpenID Connect path,
            // which uses the Scopes array.
            string[] scopes = { ConnectionInfo.Scope };

            string ClientId = ConnectionInfo.ClientId;
            string TenantID = ConnectionInfo.TenantId;

            // Build a client.
            if (msalCertificate == null)
            {
                // Only the CurrentUser store is searched; it is opened read-only and closed again
                // once the lookup is done.
                X509Store store = new X509Store(StoreLocation.CurrentUser);
                X509Certificate2 cert = null;

                store.Open(OpenFlags.ReadOnly);
                // Passing false for validOnly matches expired or otherwise invalid certificates
                // too, as long as the thumbprint is equal.
                var certs = store.Certificates.Find(X509FindType.FindByThumbprint, ConnectionInfo.ClientCertificateThumbprint, false);
                if (certs.Count > 0)
                {
                    // When several certificates share the thumbprint, the first returned by the
                    // store is used.
                    cert = certs[0];
                }

                store.Close();

                // Built once and kept in msalCertificate until Logoff clears it, so the cache
                // registration below also happens only once per app.
                msalCertificate = ConfidentialClientApplicationBuilder
                    .Create(ClientId)
                    .WithTenantId(TenantID)
                    .WithCertificate(cert)
                    .Build();

                try
                {
                    // Same application-data folder that Logoff deletes from; the file name below
                    // is specific to this mode.
                    string tokenCacheHelperFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria");
                    tokenCacheHelperFolder = Path.Combine(tokenCacheHelperFolder, "Renbetra");

                    // A distinct file name and Linux keyring schema per mode keep the certificate,
                    // client-secret and interactive caches from overwriting each other.
                    var storageProperties = new StorageCreationPropertiesBuilder(
                            "renbetra_msal_cache_certificate.dat",
                            tokenCacheHelperFolder)
                        .WithLinuxKeyring(
                            @"com.renbetra.msal.certificate",
                            "default",
                            "MSAL token cache for Renbetra client certificates.",
                            new KeyValuePair<string, string>("Version", "1"),
                            new KeyValuePair<string, string>("ProductGroup", "Renbetra"))
                        .Build();

                    // Creating the helper, or VerifyPersistence, throws when the platform store is
                    // unusable; the catch below then leaves the app on MSAL's default in-memory
                    // cache.
                    MsalCacheHelper msalCacheHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);

                    // This hooks up the cross-platform cache into MSAL
                    msalCacheHelper.VerifyPersistence();
                    // Client-credential tokens live in the app token cache, so that is the cache
                    // registered here, not the user token cache.
                    msalCacheHelper.RegisterCache(msalCertificate.AppTokenCache);
                }
                catch (Exception ex)
                {
                    // Log
                    Model.Utility.Logger.Instance.Log.Error("RC0005 Error Creating token cache, using in memory cache: " + ex.Message, ex);
                }
            }

            // Acquire the token.
            try
            {
                // Returns a cached token when one is still valid; otherwise MSAL contacts the
                // authority with the certificate.
                var result = await msalCertificate.AcquireTokenForClient(scopes)
                    .ExecuteAsync().ConfigureAwait(false);

                return result.AccessToken;
            }
            catch (Exception ex)
            {
                Model.Utility.Logger.Instance.Log.Error("RC0003 Error Error Acquiring Token With Certificate:" + Environment.NewLine + ex.Message, ex);
                // Null goes back through GetMsalToken to PrepareRequest, which still builds a
                // bearer header with it.
                return null;
            }
        }

        /// <summary>
        /// Same pattern as the certificate flow, with the client secret from the connection info as
        /// the credential: build and cache the app once, register a persisted cache, then call
        /// AcquireTokenForClient every time. Errors are logged as RC0004 and return null.
        /// </summary>
        private async Task<string> GetMsalTokenClientSecret()
        {
            string[] scopes = { ConnectionInfo.Scope };

            string ClientId = ConnectionInfo.ClientId;
            string TenantID = ConnectionInfo.TenantId;

            // Build a client.
            if (msalSecret == null)
            {
                // The secret is read only when the app is first built; a later change to
                // ConnectionInfo.ClientSecret has no effect until msalSecret is reset to null, for
                // example by Logoff.
                msalSecret = ConfidentialClientApplicationBuilder
                    .Create(ClientId)
                    .WithTenantId(TenantID)
                    .WithClientSecret(ConnectionInfo.ClientSecret)
                    .Build();

                try
                {
                    string tokenCacheHelperFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria");
                    tokenCacheHelperFolder = Path.Combine(tokenCacheHelperFolder, "Renbetra");

                    // The client-secret cache gets its own file name and keyring schema, which
                    // Logoff also deletes.
                    var storageProperties = new StorageCreationPropertiesBuilder(
                            "renbetra_msal_cache_client.dat",
                            tokenCacheHelperFolder)
                        .WithLinuxKeyring(
                            @"com.renbetra.msal.clientsecret",
                            "default",
                            "MSAL token cache for Renbetra client secrets.",
                            new KeyValuePair<string, string>("Version", "1"),
                            new KeyValuePair<string, string>("ProductGroup", "Renbetra"))
                        .Build();

                    MsalCacheHelper msalCacheHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);

                    // This hooks up the cross-platform cache into MSAL
                    msalCacheHelper.VerifyPersistence();
                    // As with the certificate flow, the app token cache is the one that holds
                    // client-credential tokens.
                    msalCacheHelper.RegisterCache(msalSecret.AppTokenCache);
                }
                catch (Exception ex)
                {
                    // Log
                    Model.Utility.Logger.Instance.Log.Error("RC0005 Error Creating token cache, using in memory cache: " + ex.Message, ex);
                }
            }

            // Acquire the token.
            try
            {
                // Served from the registered cache when possible, so repeated requests usually
                // reuse one token until it expires.
                var result = await msalSecret.AcquireTokenForClient(scopes)
                    .ExecuteAsync().ConfigureAwait(false);

                return result.AccessToken;
            }
            catch (Exception ex)
            {
                Model.Utility.Logger.Instance.Log.Error("RC0004 Error Error Acquiring Token Silently With Client Secret:" + Environment.NewLine + ex.Message, ex);
                // Null means PrepareRequest sends a bearer header without a usable token.
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the oauth2 endpoints.
        /// </summary>
        /// <value>The oauth2 endpoint.</value>
        GitCredentialManager.Authentication.OAuth.OAuth2ServerEndpoints Oauth2Endpoints { get; set; }

        /// <summary>
        /// Gets the oauth2 server endpoints.
        /// </summary>
        /// <returns>System.Threading.Tasks.Task&lt;OAuth2ServerEndpoints&gt;.</returns>
        /// <exception cref="GitCredentialManager.Authentication.OAuth.OAuth2Exception"></exception>
        private async Task<GitCredentialManager.Authentication.OAuth.OAuth2ServerEndpoints> GetOAuth2ServerEndpoints()
        {
            // Reads the OpenID Connect discovery document under the configured authority and
            // returns its authorization and token endpoints. Every failure path throws
            // OAuth2Exception. The inner throws are caught by the outer handler, so callers see
            // RC0011 with the specific error as the inner exception, and the error is logged
            // twice.
            try
            {
                if (ConnectionInfo.OpenIDConnectUrl.EndsWith("/"))
                {
                    // Trailing slashes are trimmed and written back to the connection info, so an
                    // authority ending in "/" does not produce "//.well-known" in the URL below.
                    ConnectionInfo.OpenIDConnectUrl = ConnectionInfo.OpenIDConnectUrl.TrimEnd('/');
                }

                string configurationUrl = ConnectionInfo.OpenIDConnectUrl + "/.well-known/openid-configuration";

                // Goes through the shared httpClient, so the configured timeout, User-Agent and,
                // for Windows, default credentials also apply to discovery.
                var response = await httpClient.GetAsync(configurationUrl);

                if (response.IsSuccessStatusCode)
                {
                    // Both authorization_endpoint and token_endpoint must be present in the JSON;
                    // a document missing either is reported as RC0012.
                    var jsonObject = JObject.Parse(response.Content.ReadAsStringAsync().Result);

                    if (jsonObject.TryGetValue("authorization_endpoint", out JToken authEndpoint)
                        && jsonObject.TryGetValue("token_endpoint", out JToken tokenEndpoint))
                    {
                        // Both values must parse as absolute URIs, otherwise RC0013 is raised.
                        if (Uri.TryCreate(authEndpoint.ToString(), UriKind.Absolute, out Uri authEndpointUri)
                         && Uri.TryCreate(tokenEndpoint.ToString(), UriKind.Absolute, out Uri tokenEndpointUri))
                        {
                            return new OAuth2ServerEndpoints(authEndpointUri, tokenEndpointUri);
                        }

                        var error = $"RC0013 Error  OpenID Connect endpoints in returned response are not URIs";
                        Model.Utility.Logger.Instance.Log.Error(error);
                        throw new OAuth2Exception(error);
                    }
                    else
                    {
                        var error = $"RC0012 Error Acquiring OpenID Connect endpoints in returned response";
                        Model.Utility.Logger.Instance.Log.Error(error);
                        throw new OAuth2Exception(error);
                    }
                }
                else
                {
                    var error = $"RC0010 Error Acquiring well known OpenID Connect endpoints";
                    Model.Utility.Logger.Instance.Log.Error(error);
                    throw new OAuth2Exception(error);
                }
            }
            catch (Exception ex)
            {
                var error = $"RC0011 Error Acquiring OpenID Connect endpoints";
                Model.Utility.Logger.Instance.Log.Error(error);
                throw new OAuth2Exception(error, ex);
            }
        }

        /// <summary>
        /// Gets or sets the expiry time of the acquired oauth2 token.
        /// </summary>
        /// <value>The expiry time of the acquired oauth2 token.</value>
        private DateTimeOffset? Oauth2Expires { get; set; }

        /// <summary>
        /// Gets the oauth2 token.
        /// </summary>
        /// <value>The oauth2 token.</value>
        private OAuth2TokenResult Oauth2Token { get; set; }

        /// <summary>
        /// Backing field for the lazily created OAuth2 client; once set it is never rebuilt.
        /// </summary>
        private GitCredentialManager.Authentication.OAuth.OAuth2Client _oauth2;

        /// <summary>
        /// Gets the oauth2.
        /// </summary>
        /// <value>The oauth2.</value>
        private GitCredentialManager.Authentication.OAuth.OAuth2Client oauth2
        {
            get
            {
                // Later calls reuse the first client, so it keeps the httpClient and endpoints
                // that existed when it was created.
                if (_oauth2 != null)
                {
                    return _oauth2;
                }

                // The authorization code comes back to this fixed loopback address, so the
                // identity provider must accept it as a redirect URI for the configured client id.
                Uri redirectListenerUri = new Uri("http://localhost:34789");
                _oauth2 = new GitCredentialManager.Authentication.OAuth.OAuth2Client(httpClient, Oauth2Endpoints, ConnectionInfo.ClientId, redirectListenerUri);
                return _oauth2;
            }
        }

        /// <summary>
        /// Returns an OpenID Connect access token. Endpoints are discovered once. A cached token is
        /// returned while it is unexpired. An expired token is refreshed when a refresh token
        /// exists. Otherwise a full authorization-code sign-in runs in the system browser. Errors
        /// from refresh are swallowed, but errors from the browser flow are logged and rethrown.
        /// </summary>
        private async Task<string> GetOpenIDToken()
        {
            // Get OAuth2 endpoints, also from the well-known OIDC end points.
            if (Oauth2Endpoints == null)
            {
                // Discovery runs only while Oauth2Endpoints is null, so it must finish before the
                // oauth2 property is first read, because that property captures the endpoints.
                Oauth2Endpoints = await GetOAuth2ServerEndpoints();

                if (Oauth2Endpoints == null)
                {
                    return null;
                }
            }

            // See if we have an acquired token. And see if it is still valid.
            if (Oauth2Token != null)
            {
                // A token that came without ExpiresIn never gets an expiry, so it is not reused
                // here and every call falls through to the browser flow.
                if (Oauth2Expires != null)
                {
                    // Example: a token obtained at 12:00:00 with ExpiresIn of 3600 s gets
                    // Oauth2Expires 12:59:50, so a call at 12:59:55 takes the refresh path.
                    if (Oauth2Expires.Value > DateTimeOffset.UtcNow)
                    {
                        return Oauth2Token.AccessToken;
                    }
                    else
                    {
                        // Try to use the refresh token to get a new token.
                        try
                        {
                            // Without a refresh token, or when the refresh call throws, control
                            // falls through to the interactive browser flow below.
                            if (Oauth2Token.RefreshToken != null)
                            {
                                Model.Utility.Logger.Instance.Log.Debug("Requesting access token using refresh token from OpenID Connect authority.");

                                // Get new token with the refresh token.
                                var newResult = await oauth2.GetTokenByRefreshTokenAsync(Oauth2Token.RefreshToken, CancellationToken.None);

                                // Previously successful, assume success. Return token.
                                Oauth2Token = newResult;
                                return Oauth2Token.AccessToken;
                            }
                        }
                        catch (Exception)
                        {
                            // Failure. Continue with normal flow.
                        }
                    }
                }
            }

            // Get Scopes.
            string[] scopes = ConnectionInfo.Scopes;

            // With no configured scopes, openid, email and offline_access are requested;
            // offline_access is the standard OpenID Connect scope for a refresh token, which the
            // refresh path above depends on.
            if (scopes == null)
            {
                // Default scopes.
                scopes = new string[] { "openid", "email", "offline_access" };
            }

            // We don't have a token. Get one.
            // Request authorization code (opens in browser).
            GitCredentialManager.Interop.Windows.WindowsEnvironment environment = new GitCredentialManager.Interop.Windows.WindowsEnvironment(new GitCredentialManager.Interop.Windows.WindowsFileSystem());
            // These options carry the HTML that the library shows in the browser after the
            // redirect has delivered the code.
            OAuth2WebBrowserOptions options = new OAuth2WebBrowserOptions();

            // The page is read at most once per instance; later sign-ins reuse
            // successfulLoginMessage.
            if (successfulLoginMessage == null)
            {
                // Read the embedded page.
                var assembly = Assembly.GetExecutingAssembly();
                // The name must match the embedded file's manifest name; if it doesn't,
                // GetManifestResourceStream returns null and the StreamReader constructor throws.
                string resourceName = "Ixvoria.Renbetra.Repository.Client.OAuth.success.html";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    successfulLoginMessage = reader.ReadToEnd();
                }
            }

            // An empty or whitespace-only page leaves the library's own success page in place.
            if (!string.IsNullOrWhiteSpace(successfulLoginMessage))
            {
                options.SuccessResponseHtml = successfulLoginMessage;
            }

            // Opens the system default browser rather than an embedded window; the user signs in
            // there.
            var browser = new OAuth2SystemWebBrowser(environment, options);

            try
            {
                Model.Utility.Logger.Instance.Log.Debug("Requesting authorization code from OpenID Connect authority.");

                // Waits until the user finishes or abandons the sign-in; CancellationToken.None
                // means the caller cannot cancel this wait.
                OAuth2AuthorizationCodeResult result = await oauth2.GetAuthorizationCodeAsync(scopes, browser, CancellationToken.None);

                try
                {
                    // Get access and refresh token.
                    Model.Utility.Logger.Instance.Log.Debug("Requesting access token using authorization code from OpenID Connect authority.");
                    // Exchanges the one-time authorization code for access and refresh tokens at
                    // the discovered token endpoint.
                    var tokenResult = await oauth2.GetTokenByAuthorizationCodeAsync(result, CancellationToken.None);
                    Oauth2Token = tokenResult;

                    if (Oauth2Token.ExpiresIn.HasValue)
                    {
                        // The expiry is set ten seconds early, so a token is refreshed slightly
                        // before the server would reject it.
                        Oauth2Expires = DateTimeOffset.UtcNow + Oauth2Token.ExpiresIn.Value.Subtract(new TimeSpan(0, 0, 10));
                    }

                    return Oauth2Token.AccessToken;
                }
                catch (Exception ex)
                {
                    Model.Utility.Logger.Instance.Log.Error("RC0015 Error Acquiring access token from authorization token:" + Environment.NewLine + ex.Message, ex);
                    // Rethrown into the outer handler, which logs it again as RC0014, so a failed
                    // code exchange produces two log entries.
                    throw;
                }
            }
            catch (Exception ex)
            {
                Model.Utility.Logger.Instance.Log.Error("RC0014 Error Acquiring authorization token:" + Environment.NewLine + ex.Message, ex);
                // Failures of the browser step itself, and rethrown exchange failures, reach the
                // caller of PrepareRequest as exceptions.
                throw;
            }
        }

        /// <summary>
        /// Gets the MSAL token.
        /// </summary>
        /// <returns>System.Threading.Tasks.Task&lt;System.String&gt;.</returns>
        private async Task<string> GetMsalTokenInteractive()
        {
            // Gets a delegated user token through a public client. It first tries a silent
            // acquisition with the first cached account, and falls back to an interactive sign-in
            // with account selection when MSAL reports that user interaction is needed. Other
            // errors are logged and give null.
            string[] scopes = { ConnectionInfo.Scope };

            string ClientId = ConnectionInfo.ClientId;
            string TenantID = ConnectionInfo.TenantId;

            // Build a client.
            if (msal == null)
            {
                // WithDefaultRedirectUri lets MSAL choose the platform's default redirect URI for
                // public clients.
                msal = PublicClientApplicationBuilder
                        .Create(ClientId)
                        .WithTenantId(TenantID)
                        .WithDefaultRedirectUri()
                        .Build();

                try
                {
                    string tokenCacheHelperFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria");
                    tokenCacheHelperFolder = Path.Combine(tokenCacheHelperFolder, "Renbetra");

                    var storageProperties = new StorageCreationPropertiesBuilder(
                            "renbetra_msal_cache.dat",
                            tokenCacheHelperFolder)
                        .WithLinuxKeyring(
                            @"com.renbetra.msal.interactive",
                            "default",
                            "MSAL token cache for Renbetra interactive clients.",
                            new KeyValuePair<string, string>("Version", "1"),
                            new KeyValuePair<string, string>("ProductGroup", "Renbetra"))
                        .Build();

                    MsalCacheHelper msalCacheHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);

                    // This hooks up the cross-platform cache into MSAL
                    msalCacheHelper.VerifyPersistence();
                    // User tokens from a public client live in the user token cache, so that cache
                    // is persisted here, unlike the app cache used by the two confidential flows.
                    msalCacheHelper.RegisterCache(msal.UserTokenCache);
                }
                catch (Exception ex)
                {
                    // Log
                    Model.Utility.Logger.Instance.Log.Error("RC0005 Error Creating token cache, using in memory cache: " + ex.Message, ex);
                }
            }

            // Accounts come from the persisted cache, so a sign-in from an earlier run can be
            // reused silently.
            var accounts = await msal.GetAccountsAsync();
            // With no cached account, firstAccount is null and the silent call throws
            // MsalUiRequiredException, which leads to the interactive prompt.
            var firstAccount = accounts == null ? null : accounts.FirstOrDefault();

            // See if a token is already in the cache.
            try
            {
                var result = await msal.AcquireTokenSilent(scopes, firstAccount)
                    .ExecuteAsync().ConfigureAwait(false);

                return result.AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // A MsalUiRequiredException happened on AcquireTokenSilent.
                // This indicates you need to call AcquireTokenInteractive to acquire a token

                try
                {
                    // Prompt.SelectAccount shows the account picker even when an account is known,
                    // with that account offered as the hint.
                    var result = await msal.AcquireTokenInteractive(scopes)
                        .WithAccount(firstAccount)
                        .WithPrompt(Prompt.SelectAccount)
                        .ExecuteAsync();

                    return result.AccessToken;
                }
                catch (MsalException msalex)
                {
                    Model.Utility.Logger.Instance.Log.Error("RC0001 Error Acquiring Token:" + Environment.NewLine + msalex.Message, msalex);
                    // A failed or cancelled interactive sign-in is logged as RC0001 and gives null
                    // instead of throwing.
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any other silent failure, such as a network error, gives null without trying the
                // interactive prompt.
                Model.Utility.Logger.Instance.Log.Error("RC0002 Error Error Acquiring Token Silently:" + Environment.NewLine + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the JWT token.
        /// </summary>
        /// <returns>Task&lt;System.String&gt;.</returns>
        private async Task<string> GetJwtToken()
        {
            // Local or none.
            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.Windows)
            {
                // No authentication.
                return null;
            }

            // The cached token is reused only while more than five minutes of lifetime remain.
            // Example: with an expiry of 10:30 UTC, a call at 10:24 reuses it, but a call at 10:26
            // (10:31 > 10:30) asks for a new one. The comparison uses UtcNow, so Expires needs to
            // be in UTC for this margin to hold.
            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.UserName)
            {
                // Return a cached token.
                if (tokenExpires != null)
                {
                    if (tokenExpires.Value > DateTime.UtcNow.AddMinutes(5))
                    {
                        return jwtToken;
                    }
                }

                // Request a token.
                var request = new global::Renbetra.Repository.Api.Requests.V1.TokenLoginModel()
                {
                    Username = ConnectionInfo.UserName,
                    Password = ConnectionInfo.Password
                };

                // Username and password from the connection info travel in the request body of
                // this token call.
                var response = await restClient.Token_CreateTokenAsync(request);

                if (response == null)
                {
                    // A null response leaves any earlier token and expiry as they were and returns
                    // null to PrepareRequest.
                    return null;
                }

                jwtToken = response.AccessToken;
                tokenExpires = response.Expires;
                // Both fields are stored before returning, so later requests reuse this token
                // until it is within five minutes of expiry.
                return response.AccessToken;
            }

            // Only the UserName method gets a token here; the other methods get their headers
            // elsewhere in PrepareRequest.
            return null;
        }

        /// <summary>
        /// Handles the ConnectionInfoChanged event of the RestRepositoryClient control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void RestRepositoryClient_ConnectionInfoChanged(object sender, EventArgs e)
        {
            // Initialize.
            if (ConnectionInfo.AuthenticationMethod == RepositoryAuthenticationMethod.Windows)
            {
                // For Windows, the handler sends the current user's default credentials;
                // PreAuthenticate makes later requests to the same URI send them without first
                // waiting for a 401 challenge.
                HttpClientHandler handler = new HttpClientHandler();
                handler.UseDefaultCredentials = true;
                handler.PreAuthenticate = true;
                httpClient = new HttpClient(handler);
            }
            else
            {
                // Other methods use a plain client; their bearer header is added per request in
                // PrepareRequest.
                httpClient = new HttpClient();
            }

            // TryParseAdd skips a value it cannot parse instead of throwing, so a malformed
            // version string just leaves the User-Agent unset.
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("RenbetraSDK/" + Model.Utility.RevisionInfo.VersionName + "." + Model.Utility.RevisionInfo.RevisionString);

            // Reset the Azure token.
            msal = null;

            // Set a timeout.
            httpClient.Timeout = ConnectionInfo.TimeoutInSeconds == 0 ?
                Timeout.InfiniteTimeSpan :
                TimeSpan.FromSeconds(ConnectionInfo.TimeoutInSeconds);

            // Instantiate a client.
            restClient = new RepositoryApiV1Client(ConnectionInfo.Url, httpClient);
            // A TimeoutInSeconds of zero above means no timeout at all, while 30, for example,
            // gives 30 seconds. This line gives the new generated client a reference back to this
            // instance.
            restClient.renbetraClient = this;
        }

        /// <summary>
        /// AddItemsToTransactionAsync
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Task&lt;RepositoryTransaction&gt;.</returns>
        public override async Task<RepositoryTransaction> AddItemsToTransactionAsync(RepositoryTransactionAddItemsRequest request)
        {
            // Adds items to a transaction that is already open; the request object is passed
            // through unchanged.
            return await restClient.Transaction_AddItemsToTransactionAsync(request);
        }

        /// <summary>
        /// CancelTransactionAsync
        /// </summary>
        /// <param name="options">The options</param>
        /// <returns>Task&lt;RepositoryTransaction&gt;.</returns>
        public override async Task<RepositoryTransaction> CancelTransactionAsync(
            RepositoryTransactionCancelOptions options)
        {
            // Cancel, commit, create and the other transaction methods below forward their
            // arguments unchanged to the matching REST call and await it.
            return await restClient.Transaction_CancelTransactionAsync(options);
        }

        /// <summary>
        /// Commits the transaction as an asynchronous operation.
        /// </summary>
        /// <param name="options">Options</param>
        /// <returns>Task&lt;RepositoryTransactionResult&gt;.</returns>
        public override async Task<RepositoryTransactionResult> CommitTransactionAsync(
            RepositoryTransactionCommitOptions options)
        {
            // The commit result comes back as the REST client returns it; no conflict handling is
            // done on this side.
            return await restClient.Transaction_CommitTransactionAsync(options);
        }

        /// <summary>
        /// CreateTransactionAsync
        /// </summary>
        /// <returns>Task&lt;RepositoryTransaction&gt;.</returns>
        public override async Task<RepositoryTransaction> CreateTransactionAsync()
        {
            // Opens a new server-side transaction, whose id the other transaction methods take.
            return await restClient.Transaction_CreateTransactionAsync();
        }

        /// <summary>
        /// GetItemsInTransactionAsync
        /// </summary>
        /// <param name="transactionId">The transaction identifier.</param>
        /// <returns>Task&lt;Collection&lt;RepositoryItem&gt;&gt;.</returns>
        public override async Task<Collection<RepositoryItem>> GetItemsInTransactionAsync(
            long transactionId)
        {
            // The transaction id goes directly into the REST call without a wrapper object.
            return await restClient.Transaction_GetItemsInTransactionAsync(transactionId);
        }

        /// <summary>
        /// GetTransactionsAsync
        /// </summary>
        /// <param name="transactionIds"></param>
        /// <returns>Task&lt;Collection&lt;RepositoryTransaction&gt;&gt;.</returns>
        public override async Task<Collection<RepositoryTransaction>> GetTransactionsAsync(
            Collection<long> transactionIds)
        {
            // The id collection is passed as given; an empty collection is not checked here.
            return await restClient.Transaction_GetTransactionsAsync(transactionIds);
        }

        /// <summary>
        /// ListTransactionsAsync
        /// </summary>
        /// <param name="options">Options</param>
        /// <returns>Task&lt;Collection&lt;RepositoryTransaction&gt;&gt;.</returns>
        public override async Task<Collection<RepositoryTransaction>> ListTransactionsAsync(
            RepositoryTransactionListOptions options)
        {
            // Filtering and paging are left entirely to the options object and the server.
            return await restClient.Transaction_ListTransactionsAsync(options);
        }

        /// <summary>
        /// AddPermissions
        /// </summary>
        /// <param name="context">The request</param>
        public override void AddPermissions(RepositorySecurityContext context)
        {
            // The security context is sent unchanged; this call is synchronous, unlike the
            // transaction methods.
            restClient.Permission_AddPermissions(context);
        }

        /// <summary>
        /// CreateComment
        /// </summary>
        /// <param name="identifier">Identifier</param>
        /// <param name="agency">Agency</param>
        /// <param name="version">Version</param>
        /// <param name="comment">Comment</param>
        public override void CreateComment(Guid identifier, string agency, long version, string comment)
        {
            // The item triple is passed as separate arguments, in agency, identifier, version
            // order, while only the comment text goes in the request body.
            var request = new global::Renbetra.Repository.Api.Requests.V1.CreateCommentRequest();
            request.Comment = comment;
            restClient.Comment_CreateComments(agency, identifier, version, request);
        }

        /// <summary>
        /// CreateRepository
        /// </summary>
        /// <param name="agency"></param>
        /// <param name="name"></param>
        public override void CreateRepository(string agency, string name)
        {
            // Creating a repository here means creating an agency entry on the server with the
            // given name.
            var request = new global::Renbetra.Repository.Api.Requests.V1.CreateAgencyRequest()
            {
                Agency = agency,
                Name = name
            };
            restClient.Agency_Create(request);
        }

        /// <summary>
        /// CreateTag
        /// </summary>
        /// <param name="id">Item identifier</param>
        /// <param name="agency">Item agency</param>
        /// <param name="version">Item version</param>
        /// <param name="name">Tag name</param>
        public override void CreateTag(Guid id, string agency, long version, string name)
        {
            // Note the argument order the REST call takes: agency first, then identifier and
            // version.
            restClient.Tag_CreateTag(agency, id, version, name);
        }

        /// <summary>
        /// DeprecateAllItemVersions
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <param name="agency">Agency</param>
        public override void DeprecateAllItemVersions(Guid id, string agency)
        {
            // The identifier has no version and ApplyToAllVersions is true, so the deprecated
            // state (State true) applies to every version of the item.
            var ids = new Collection<global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest>();
            ids.Add(new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest()
            {
                AgencyId = agency,
                Identifier = id
            });

            var request = new global::Renbetra.Repository.Api.Requests.V1.UpdateStateRequest();
            request.Ids = ids;
            request.State = true;
            request.ApplyToAllVersions = true;

            restClient.Item_UpdateDeprecatedState(request);
        }

        /// <summary>
        /// DeprecateItem
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <param name="agency">Agency</param>
        /// <param name="version">Version</param>
        public override void DeprecateItem(Guid id, string agency, long version)
        {
            var ids = new Collection<global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest>();
            ids.Add(new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest()
            {
                AgencyId = agency,
                Identifier = id,
                Version = version
            });

            // State true marks this one version deprecated; ApplyToAllVersions is left at the
            // request type's default, whereas RestoreItem sets it to false explicitly.
            var request = new global::Renbetra.Repository.Api.Requests.V1.UpdateStateRequest();
            request.Ids = ids;
            request.State = true;

            restClient.Item_UpdateDeprecatedState(request);
        }

        /// <summary>
        /// GetComments
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="agency"></param>
        /// <returns>Collection&lt;UserComment&gt;.</returns>
        public override Collection<UserComment> GetComments(Guid identifier, string agency)
        {
            // Comments for all versions of an item are requested by agency and identifier alone.
            return restClient.Comment_GetComments(agency, identifier);
        }

        /// <summary>
        /// GetCommentsCollection
        /// </summary>
        /// <param name="ids"></param>
        /// <returns>Collection&lt;UserComment&gt;.</returns>
        public override Collection<UserComment> GetCommentsCollection(
            Collection<IdentifierTriple> ids)
        {
            var param = new global::Renbetra.Repository.Api.Requests.V1.GetCommentsRequest()
            {
                // ToIdentifierInRequest converts the model triples into the API's identifier
                // request objects; the bulk methods below use the same conversion.
                Identifiers = ids.ToIdentifierInRequest()
            };
            return restClient.Comment_GetCommentsList(param);
        }

        /// <summary>
        /// GetLatestRepositoryItem
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <param name="agency">Agency</param>
        /// <returns>RepositoryItem.</returns>
        public override RepositoryItem GetLatestRepositoryItem(
            Guid id, string agency)
        {
            // Returns whichever version the server reports as latest for this agency and
            // identifier.
            return restClient.Item_GetLatestItem(agency, id);
        }

        /// <summary>
        /// GetLatestRepositoryItems
        /// </summary>
        /// <param name="identifiers"></param>
        /// <returns>Collection&lt;RepositoryItem&gt;.</returns>
        public override Collection<RepositoryItem> GetLatestRepositoryItems(
            Collection<IdentifierTriple> identifiers)
        {
            var param = new global::Renbetra.Repository.Api.Requests.V1.GetLatestItemsRequest()
            {
                Identifiers = identifiers.ToIdentifierInRequest()
            };

            // One request for the whole collection, with no chunking, unlike
            // GetLatestVersionNumbers.
            return restClient.Item_GetLatestItems(param);
        }

        /// <summary>
        /// GetLatestSet that gets the latest version of an item and all the other latest versions of those items.
        /// </summary>
        /// <param name="rootItem">The root item.</param>
        /// <returns>Collection&lt;IdentifierTriple&gt;.</returns>
        public override Collection<IdentifierTriple> GetLatestSet(IdentifierTriple rootItem)
        {
            // The root triple is unpacked into agency, identifier and version for the REST call.
            return restClient.Set_GetLatestSet(rootItem.AgencyId, rootItem.Identifier, rootItem.Version);
        }

        /// <summary>
        /// GetLatestVersionNumber
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <param name="agency">Agency</param>
        /// <returns>System.Int64.</returns>
        public override long GetLatestVersionNumber(Guid id,
            string agency)
        {
            // Only the version number is fetched, not the item itself.
            return restClient.VersionNumber_GetLatestVersionNumber(agency, id);
        }

        /// <summary>
        /// GetLatestVersionNumberOfTag
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <param name="agency">Agency</param>
        /// <param name="tag">Tag</param>
        /// <returns>System.Int64.</returns>
        public override long GetLatestVersionNumberOfTag(Guid id, string agency, string tag)
        {
            // Gives the latest version number that carries the given tag, according to the server.
            return restClient.VersionNumber_GetLatestVersionNumberOfTag(agency, id, tag);
        }

        /// <summary>
        /// GetLatestVersionNumbers
        /// </summary>
        /// <param name="identifiers"></param>
        /// <returns>Collection&lt;IdentifierTriple&gt;.</returns>
        public override Collection<IdentifierTriple> GetLatestVersionNumbers(
            Collection<IdentifierTriple> identifiers)
        {
            // Must handle cases when the HTTP response time is too slow by splitting the arrays into chunks.
            if (identifiers.Count < latestVersionBatchSize)
            {
                // Example: 9,999 identifiers are under the batch size of 10,000 and go out in one
                // request; exactly 10,000 fails the < test and takes the chunked path.
                var param = new global::Renbetra.Repository.Api.Requests.V1.GetLatestVersionNumbersRequest()
                {
                    Identifiers = identifiers.ToIdentifierInRequest()
                };
                return restClient.VersionNumber_GetLatestVersionNumbers(param);
            }

            // Need to break into chunks.
            var output = new Collection<IdentifierTriple>();

            // Each chunk from ToChunks becomes its own request, so each request stays within the
            // batch size.
            foreach (var chunk in identifiers.ToChunks(latestVersionBatchSize))
            {
                var param = new global::Renbetra.Repository.Api.Requests.V1.GetLatestVersionNumbersRequest()
                {
                    Identifiers = chunk.ToIdentifierInRequest()
                };

                var response = restClient.VersionNumber_GetLatestVersionNumbers(param);
                // Results of all chunks are combined into one output collection through Merge.
                output.Merge(response);
            }

            return output;
        }

        public override async Task<Collection<ItemExistenceResult>> ItemExistsAsync(Collection<IdentifierTriple> identifiers)
        {
            // Reports existence for each given identifier; the triples are converted just as in
            // the other bulk requests.
            var request = new global::Renbetra.Repository.Api.Requests.V1.ItemExistsRequest()
            {
                Identifiers = identifiers.ToIdentifierInRequest()
            };

            return await restClient.Item_ItemExistsAsync(request);
        }

        /// <summary>
        /// GetPermissions
        /// </summary>
        /// <param name="identifiers"></param>
        /// <param name="itemTypes"></param>
        /// <returns>RepositorySecurityContext.</returns>
        public override RepositorySecurityContext GetPermissions(Collection<IdentifierTriple> identifiers, Collection<Guid> itemTypes)
        {
            // Only the identifiers are converted; the item-type filter goes through unchanged.
            var request = new global::Renbetra.Repository.Api.Requests.V1.GetPermissionsRequest()
            {
                Identifiers = identifiers.ToIdentifierInRequest(),
                ItemTypes = itemTypes
            };

            return restClient.Permission_GetPermissions(request);
        }

        /// <summary>
        /// GetRelationshipByObject
        /// </summary>
        /// <param name="facet">The facet.</param>
        /// <returns>Collection&lt;TypedIdTriple&gt;.</returns>
        public override Collection<TypedIdTriple> GetRelationshipByObject(
            GraphSearchFacet facet)
        {
            // The graph facet is copied field by field into the API request; TargetItem is
            // converted only when present and otherwise left unset.
            var param = new global::Renbetra.Repository.Api.Requests.V1.GraphSearchRequest();
            param.ItemTypes = facet.ItemTypes;

            if (facet.TargetItem != null)
            {
                // The IdentifierInRequest constructor takes identifier, version, agency in that
                // order, which differs from the agency-first order of the REST path calls.
                param.TargetItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(
                    facet.TargetItem.Identifier, facet.TargetItem.Version, facet.TargetItem.AgencyId);
            }

            param.UseDistinctResultItem = facet.UseDistinctResultItem;
            param.UseDistinctTargetItem = facet.UseDistinctTargetItem;

            // Same request shape as GetRelationshipBySubject; only the endpoint differs.
            return restClient.Query_GetRelationshipByObject(param);
        }

        /// <summary>
        /// GetRelationshipBySubject
        /// </summary>
        /// <param name="facet">The facet.</param>
        /// <returns>Collection&lt;TypedIdTriple&gt;.</returns>
        public override Collection<TypedIdTriple> GetRelationshipBySubject(
            GraphSearchFacet facet)
        {
            // Built exactly like the by-object request; the direction of the relationship is
            // chosen by the endpoint called below.
            var param = new global::Renbetra.Repository.Api.Requests.V1.GraphSearchRequest();
            param.ItemTypes = facet.ItemTypes;

            if (facet.TargetItem != null)
            {
                param.TargetItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(
                    facet.TargetItem.Identifier, facet.TargetItem.Version, facet.TargetItem.AgencyId);
            }

            param.UseDistinctResultItem = facet.UseDistinctResultItem;
            param.UseDistinctTargetItem = facet.UseDistinctTargetItem;

            return restClient.Query_GetRelationshipBySubject(param);
        }

        /// <summary>
        /// GetRelationships
        /// </summary>
        /// <param name="rootItems"></param>
        /// <param name="facet"></param>
        /// <returns>AdjacencyMatrix.</returns>
        public override AdjacencyMatrix GetRelationships(
            Collection<IdentifierTriple> rootItems,
            RelationshipFacet facet)
        {
            // Root items are converted, while the relationship facet is passed through as the
            // model type.
            var param = new global::Renbetra.Repository.Api.Requests.V1.GetRelationshipsRequest();
            param.RootItems = rootItems.ToIdentifierInRequest();
            param.Facet = facet;
            return restClient.Query_GetRelationships(param);
        }

        /// <summary>
        /// GetRepositoryInfo
        /// </summary>
        /// <returns>RepositoryInfo.</returns>
        public override RepositoryInfo GetRepositoryInfo()
        {
            // Simple read of server metadata with no parameters.
            return restClient.Repository_GetInfo();
        }

        /// <summary>
        /// GetRepositoryStatistics
        /// </summary>
        /// <returns>RepositoryStatistics.</returns>
        public override RepositoryStatistics GetRepositoryStatistics()
        {
            // Statistics are computed by the server; this is a single synchronous call.
            return restClient.Repository_GetStatistics();
        }

        /// <summary>
        /// GetRepositoryItem
        /// </summary>
        /// <param name="id">Item identifier</param>
        /// <param name="agency">Item agency identifier</param>
        /// <param name="version">Version number</param>
        /// <returns>RepositoryItem.</returns>
        public override RepositoryItem GetRepositoryItem(Guid id, string agency, long version)
        {
            // Fetches one exact version; the agency comes first in the REST signature.
            return restClient.Item_GetItem(agency, id, version);
        }

        /// <summary>
        /// GetRepositoryItemAsync
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public override async Task<RepositoryItem> GetRepositoryItemAsync(Guid id, string agency, long version, CancellationToken cancellationToken)
        {
            // The caller's cancellation token is forwarded, and ConfigureAwait(false) keeps the
            // continuation off the caller's synchronization context.
            return await restClient.Item_GetItemAsync(agency, id, version, cancellationToken).ConfigureAwait(false);
        }

        public override async Task<RepositoryItem> GetLatestRepositoryItemAsync(Guid id, string agency, CancellationToken cancellationToken)
        {
            // Async counterpart of GetLatestRepositoryItem, with cancellation forwarded in the
            // same way.
            return await restClient.Item_GetLatestItemAsync(agency, id, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// GetRepositoryItemDescription
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public override RepositoryItemMetadata GetRepositoryItemDescription(Guid id, string agency, long version)
        {
            // Returns metadata about the item rather than its full content.
            return restClient.Item_GetRepositoryItemDescription(agency, id, version);
        }

        /// <summary>
        /// GetRepositoryItemDescriptions
        /// </summary>
        /// <param name="identifiers"></param>
        /// <returns>Collection&lt;RepositoryItemMetadata&gt;.</returns>
        public override Collection<RepositoryItemMetadata> GetRepositoryItemDescriptions(Collection<IdentifierTriple> identifiers)
        {
            var param = new global::Renbetra.Repository.Api.Requests.V1.GetRepositoryItemDescriptionsRequest()
            {
                Identifiers = identifiers.ToIdentifierInRequest()
            };
            // Descriptions for many items come back in one request, using the same identifier
            // conversion as the other bulk calls.
            return restClient.Item_GetRepositoryItemDescriptions(param);
        }

        /// <summary>
        /// GetRepositoryItemDescriptionsByObject
        /// </summary>
        /// <param name="facet"></param>
        /// <returns>Collection&lt;RepositoryItemMetadata&gt;.</returns>
        public override Collection<RepositoryItemMetadata> GetRepositoryItemDescriptionsByObject(GraphSearchFacet facet)
        {
            // Same facet-to-request copy as GetRelationshipByObject, but this endpoint returns
            // item descriptions instead of typed triples.
            var param = new global::Renbetra.Repository.Api.Requests.V1.GraphSearchRequest();
            param.ItemTypes = facet.ItemTypes;

            if (facet.TargetItem != null)
            {
                param.TargetItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(
                    facet.TargetItem.Identifier, facet.TargetItem.Version, facet.TargetItem.AgencyId);
            }

            param.UseDistinctResultItem = facet.UseDistinctResultItem;
            param.UseDistinctTargetItem = facet.UseDistinctTargetItem;

            return restClient.Query_GetRepositoryItemDescriptionsByObject(param);
        }

        /// <summary>
        /// GetRepositoryItemDescriptionsBySubject
        /// </summary>
        /// <param name="facet"></param>
        /// <returns></returns>
        public override Collection<RepositoryItemMetadata> GetRepositoryItemDescriptionsBySubject(GraphSearchFacet facet)
        {
            // Subject-direction counterpart of the method above, built the same way.
            var param = new global::Renbetra.Repository.Api.Requests.V1.GraphSearchRequest();
            param.ItemTypes = facet.ItemTypes;

            if (facet.TargetItem != null)
            {
                param.TargetItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(
                    facet.TargetItem.Identifier, facet.TargetItem.Version, facet.TargetItem.AgencyId);
            }

            param.UseDistinctResultItem = facet.UseDistinctResultItem;
            param.UseDistinctTargetItem = facet.UseDistinctTargetItem;

            return restClient.Query_GetRepositoryItemDescriptionsBySubject(param);
        }

        /// <summary>
        /// GetRepositoryItems
        /// </summary>
        /// <param name="identifiers"></param>
        /// <returns>Collection&lt;RepositoryItem&gt;.</returns>
        public override Collection<RepositoryItem> GetRepositoryItems(
            Collection<IdentifierTriple> identifiers)
        {
            var param = new global::Renbetra.Repository.Api.Requests.V1.GetItemsRequest()
            {
                Identifiers = identifiers.ToIdentifierInRequest()
            };
            // Synchronous bulk fetch in a single request, with no chunking.
            return restClient.Item_GetItems(param);
        }

        public override async Task<Collection<RepositoryItem>> GetRepositoryItemsAsync(Collection<IdentifierTriple> identifiers, CancellationToken cancellationToken)
        {
            // Conversion happens before the async call, so a problem converting the identifiers
            // surfaces before any request is sent.
            var items = identifiers.ToIdentifierInRequest();

            var param = new global::Renbetra.Repository.Api.Requests.V1.GetItemsRequest()
            {
                Identifiers = items
            };

            // Cancellation is forwarded, and the continuation does not capture the caller's
            // context.
            return await restClient.Item_GetItemsAsync(param, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// GetRepositorySetting
        /// </summary>
        /// <param name="settingName"></param>
        /// <returns>RepositorySetting.</returns>
        public override RepositorySetting GetRepositorySetting(string settingName)
        {
            // A single setting is looked up by name on the server.
            return restClient.Setting_GetRepositorySetting(settingName);
        }

        /// <summary>
        /// GetRepositorySettings
        /// </summary>
        /// <returns>Collection&lt;RepositorySetting&gt;.</returns>
        public override Collection<RepositorySetting> GetRepositorySettings()
        {
            // Returns every setting the server exposes, with no filtering here.
            return restClient.Setting_GetRepositorySettings();
        }

        /// <summary>
        /// GetSet
        /// </summary>
        /// <param name="rootItem"></param>
        /// <returns>Collection&lt;IdentifierTriple&gt;.</returns>
        public override Collection<IdentifierTriple> GetSet(
            IdentifierTriple rootItem)
        {
            // Same unpacking as GetLatestSet, but targets the exact versions rather than the
            // latest ones.
            return restClient.Set_GetSet(rootItem.AgencyId, rootItem.Identifier, rootItem.Version);
        }

        /// <summary>
        /// GetTags
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <param name="version"></param>
        /// <returns>Collection&lt;System.String&gt;.</returns>
        public override Collection<string> GetTags(Guid id, string agency, long version)
        {
            // Tags belong to one specific version, so all three parts of the identifier are
            // needed.
            return restClient.Tag_GetTags(agency, id, version);
        }

        /// <summary>
        /// GetTypedRelationships
        /// </summary>
        /// <param name="rootItems"></param>
        /// <param name="facet"></param>
        /// <returns>TypedAdjacencyMatrix.</returns>
        public override TypedAdjacencyMatrix GetTypedRelationships(Collection<IdentifierTriple> rootItems, RelationshipFacet facet)
        {
            // Same shape as GetRelationships, but the server returns a typed adjacency matrix.
            var param = new global::Renbetra.Repository.Api.Requests.V1.GetTypedRelationshipsRequest();
            param.RootItems = rootItems.ToIdentifierInRequest();
            param.Facet = facet;
            return restClient.Query_GetTypedRelationships(param);
        }

        /// <summary>
        /// GetVersionHistory
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <returns>Collection&lt;RepositoryItemMetadata&gt;.</returns>
        public override Collection<RepositoryItemMetadata> GetVersionHistory(
            Guid id, string agency)
        {
            // Version history covers all versions, so no version number is given.
            return restClient.Item_GetVersionHistory(agency, id);
        }

        /// <summary>
        /// GetVersions
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <returns>Collection&lt;IdentifierTriple&gt;.</returns>
        public override Collection<IdentifierTriple> GetVersions(Guid id, string agency)
        {
            // Returns the triples of every version of the item.
            return restClient.VersionNumber_GetVersions(agency, id);
        }

        /// <summary>
        /// LogEvent
        /// </summary>
        /// <param name="loggedEvent"></param>
        public override void LogEvent(LoggedEvent loggedEvent)
        {
            // The event object is forwarded unchanged to the server's event log.
            restClient.Event_LogEvent(loggedEvent);
        }

        /// <summary>
        /// RegisterItem
        /// </summary>
        /// <param name="item"></param>
        /// <param name="options"></param>
        public override void RegisterItem(RepositoryItem item, CommitOptions options)
        {
            // The single item is wrapped in a one-element collection for the bulk endpoint; any
            // conflicts the server returns are not passed back to the caller here, unlike
            // RegisterItems.
            var req = new global::Renbetra.Repository.Api.Requests.V1.RegisterItemsRequest();
            req.Items = new Collection<RepositoryItem>();
            req.Items.Add(item);
            req.Options = options;

            restClient.Item_RegisterItems(req);
        }

        /// <summary>
        /// RegisterItems
        /// </summary>
        /// <param name="items"></param>
        /// <param name="options"></param>
        public override Collection<RepositoryConflict> RegisterItems(Collection<RepositoryItem> items, CommitOptions options)
        {
            var req = new global::Renbetra.Repository.Api.Requests.V1.RegisterItemsRequest();
            req.Items = items;
            req.Options = options;

            // Conflicts reported by the server come back to the caller unchanged.
            return restClient.Item_RegisterItems(req);
        }

        /// <summary>
        /// RemovePermissions
        /// </summary>
        /// <param name="permissionIds"></param>
        public override void RemovePermissions(Collection<long> permissionIds)
        {
            // Permissions are removed by id only; the ids must come from an earlier permissions
            // read.
            var req = new global::Renbetra.Repository.Api.Requests.V1.RemovePermissionsRequest();
            req.PermissionIds = permissionIds;

            restClient.Permission_RemovePermissions(req);
        }

        /// <summary>
        /// RemoveRepository
        /// </summary>
        /// <param name="agency"></param>
        public override void RemoveRepository(string agency)
        {
            // Deletes the repository by agency identifier, the counterpart of CreateRepository.
            restClient.Agency_Delete(agency);
        }

        /// <summary>
        /// RemoveRepositorySetting
        /// </summary>
        /// <param name="settingName"></param>
        public override void RemoveRepositorySetting(string settingName)
        {
            // Removes a setting by name; the server decides what happens when the name is unknown.
            restClient.Setting_RemoveRepositorySetting(settingName);
        }

        /// <summary>
        /// RemoveTag
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <param name="version"></param>
        /// <param name="name"></param>
        public override void RemoveTag(Guid id, string agency, long version, string name)
        {
            // Removes a tag from one specific version.
            restClient.Tag_RemoveTag(agency, id, version, name);
        }

        /// <summary>
        /// RestoreAllItemVersions
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        public override void RestoreAllItemVersions(Guid id, string agency)
        {
            var ids = new Collection<global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest>();
            ids.Add(new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest()
            {
                AgencyId = agency,
                Identifier = id
            });

            // State false clears the deprecated flag, and with no version plus ApplyToAllVersions
            // true this clears it on every version.
            var request = new global::Renbetra.Repository.Api.Requests.V1.UpdateStateRequest();
            request.Ids = ids;
            request.State = false;
            request.ApplyToAllVersions = true;

            restClient.Item_UpdateDeprecatedState(request);
        }

        /// <summary>
        /// RestoreItem
        /// </summary>
        /// <param name="id"></param>
        /// <param name="agency"></param>
        /// <param name="version"></param>
        public override void RestoreItem(Guid id, string agency, long version)
        {
            var ids = new Collection<global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest>();
            ids.Add(new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest()
            {
                AgencyId = agency,
                Identifier = id,
                Version = version
            });

            var request = new global::Renbetra.Repository.Api.Requests.V1.UpdateStateRequest();
            request.Ids = ids;
            request.State = false;
            // ApplyToAllVersions false limits the restore to the one version given.
            request.ApplyToAllVersions = false;

            restClient.Item_UpdateDeprecatedState(request);
        }

        /// <summary>
        /// Search
        /// </summary>
        /// <param name="facet"></param>
        /// <returns>SearchResponse.</returns>
        public override SearchResponse Search(
            SearchFacet facet)
        {
            // Each search option is copied from the facet into the API request; only SearchSets
            // needs conversion from triples.
            var param = new global::Renbetra.Repository.Api.Requests.V1.SearchRequest()
            {
                Cultures = facet.Cultures,
                Tags = facet.Tags,
                ItemTypes = facet.ItemTypes,
                AgencyIds = facet.AgencyIds,
                LanguageSortOrder = facet.LanguageSortOrder,
                MaxResults = facet.MaxResults,
                RankResults = facet.RankResults,
                ResultOffset = facet.ResultOffset,
                ResultOrdering = facet.ResultOrdering,
                NextResult = facet.NextResult,
                ReturnIdentifiersOnly = facet.ReturnIdentifiersOnly,
                SearchDepricatedItems = facet.SearchDepricatedItems,
                SearchLatestVersion = facet.SearchLatestVersion,
                SearchSetPredicate = facet.SearchSetPredicate,
                SearchSets = facet?.SearchSets.ToIdentifierInRequest(),
                SearchTargets = facet.SearchTargets,
                SearchTerms = facet.SearchTerms,
                UsePrefixSearch = facet.UsePrefixSearch,
            };

            // The search runs on the server; ranking, paging and ordering all follow the copied
            // options.
            return restClient.Query_RepositorySearch(param);
        }

        public async override Task<AdvancedSearchResponse> AdvancedSearchAsync(global::Renbetra.Repository.Api.Requests.V1.AdvancedSearchRequest facet)
        {
            // The advanced search request is already an API request type, so it is forwarded
            // without conversion.
            return await restClient.Query_AdvancedRepositorySearchAsync(facet);
        }

        /// <summary>
        /// SearchTypedSet
        /// </summary>
        /// <param name="rootItem"></param>
        /// <param name="facet"></param>
        /// <returns>Collection&lt;TypedIdTriple&gt;.</returns>
        public override Collection<TypedIdTriple> SearchTypedSet(
            IdentifierTriple rootItem, SetSearchFacet facet)
        {
            var param = new global::Renbetra.Repository.Api.Requests.V1.SearchTypedSetRequest();
            // The root triple is converted with the same identifier, version, agency constructor
            // order used elsewhere.
            param.RootItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(rootItem.Identifier, rootItem.Version, rootItem.AgencyId);
            param.Facet = facet;
            return restClient.Query_SearchTypedSet(param);
        }

        /// <summary>
        /// SetRepositorySetting
        /// </summary>
        /// <param name="setting"></param>
        public override void SetRepositorySetting(RepositorySetting setting)
        {
            // Creates or updates a setting; the setting object is sent as given.
            restClient.Setting_SetRepositorySetting(setting);
        }

        /// <summary>
        /// UpdateDeprecatedState
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="deprecatedState"></param>
        /// <param name="applyToAllVersions"></param>
        public override void UpdateDeprecatedState(Collection<IdentifierTriple> ids, bool deprecatedState, bool applyToAllVersions)
        {
            // General form of the four deprecate and restore helpers: the caller chooses both the
            // state and whether it applies to all versions.
            var request = new global::Renbetra.Repository.Api.Requests.V1.UpdateStateRequest();
            request.Ids = ids.ToIdentifierInRequest();
            request.State = deprecatedState;
            request.ApplyToAllVersions = applyToAllVersions;
            restClient.Item_UpdateDeprecatedState(request);
        }

        public override async Task<Collection<Model.Repository.Target>> GetWorkflowReplicationTargetsAsync()
        {
            // Lists replication targets as returned by the server.
            return await restClient.Replication_GetTargetsAsync();
        }

        public override async Task RequestReplicationAsync(IdentifierTriple rootItem, string repositoryId, string requesterEmail)
        {
            // This overload leaves ScheduledReplicationTime unset; the overload below sets it from
            // its extra argument.
            var oth = new global::Renbetra.Repository.Api.Requests.V1.CreateReplicationRequest();
            oth.RootItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(rootItem.Identifier, rootItem.Version, rootItem.AgencyId);
            oth.TargetRepositoryId = repositoryId;
            oth.RequesterEmail = requesterEmail;

            await restClient.Replication_RequestReplicationAsync(oth);
        }

        public override async Task RequestReplicationAsync(
            IdentifierTriple rootItem,
            string repositoryId,
            string requesterEmail,
            DateTime? scheduledReplicationTime)
        {
            var oth = new global::Renbetra.Repository.Api.Requests.V1.CreateReplicationRequest();
            oth.RootItem = new global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest(rootItem.Identifier, rootItem.Version, rootItem.AgencyId);
            oth.TargetRepositoryId = repositoryId;
            oth.RequesterEmail = requesterEmail;
            // The scheduled time is passed as given, including null.
            oth.ScheduledReplicationTime = scheduledReplicationTime;

            await restClient.Replication_RequestReplicationAsync(oth);
        }

        public void RequestStateChange(global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest itemId, string stateFamily, string targetState, DateTime? scheduledReplicationTime, string email)
        {
            var obj = new global::Renbetra.Repository.Api.Requests.V1.CreateStateChangeRequest()
            {
                // The item id is flattened into an "agency:identifier:version" string, for example
                // an agency, a Guid in its default hyphenated form and version 3 give
                // "agency:guid:3".
                ItemId = $"{itemId.AgencyId}:{itemId.Identifier}:{itemId.Version}",
                StateFamily = stateFamily,
                TargetState = targetState,
                ScheduledReplicationTime = scheduledReplicationTime,
                Email = email
            };

            // Synchronous call, unlike the async replication requests above.
            restClient.Replication_RequestStateChange(obj);
        }

        /// <summary>
        /// Takes no item, since it asks which states a newly registered item may start in.
        /// </summary>
        public AllowedTargetStates GetAllowedInitialStates()
        {
            // For registering new items
            return restClient.Replication_GetAllowedInitialStates();
        }

        public async Task<AllowedTargetStates> GetAllowedStateTransitions(global::Renbetra.Repository.Api.Requests.V1.IdentifierInRequest itemId)
        {
            // Returns the states this specific item may move to next.
            return await restClient.Replication_GetAllowedStateTransitionsAsync(itemId);
        }

        public async Task<FileInformation> UploadFileAsync(Stream contents, string filename, string contentType)
        {
            // The stream, file name and content type go straight to the upload call; this method
            // neither reads nor disposes the stream.
            return await restClient.FileUploadAsync(contents, filename, contentType);
        }

        /// <summary>
        /// Soft deletes an identifier, removes it from the repository.
        /// </summary>
        /// <param name="deleteItems"></param>
        /// <returns>Task&lt;DeleteResult&gt;.</returns>
        public override async Task<DeleteResult> DeleteItemsAsync(DeleteItems deleteItems)
        {
            // Both identifier lists are converted to API identifiers, while the delete type and
            // transaction ids are passed through as given.
            var request = new global::Renbetra.Repository.Api.Requests.V1.DeleteRequest
            {
                DeleteType = deleteItems.DeleteType,
                Identifiers = deleteItems.Identifiers.ToIdentifierInRequest(),
                SetIdentifiers = deleteItems.SetIdentifiers.ToIdentifierInRequest(),
                TransactionIds = deleteItems.TransactionIds
            };

            // The server's delete result is returned unchanged to the caller.
            return await restClient.Item_DeleteAsync(request);
        }
    }
}
