// Stand-in for Git Credential Manager's OAuth2 client (not served here). OpenID Connect sign-in is
// a sign-in service, which is not rebuilt: this plain stand-in holds only the members the
// repository client calls and performs no sign-in. The browser step logs the address it would
// open and ends as a sign-in that was not completed (OAuth2Exception), so no token is ever issued.
namespace GitCredentialManager.Authentication.OAuth;

public class OAuth2Exception : Exception
{
    public OAuth2Exception(string message) : base(message)
    {
    }

    public OAuth2Exception(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>The authorization server's endpoints.</summary>
public class OAuth2ServerEndpoints(Uri authorizationEndpoint, Uri tokenEndpoint)
{
    public Uri AuthorizationEndpoint { get; } = authorizationEndpoint;

    public Uri TokenEndpoint { get; } = tokenEndpoint;
}

public class OAuth2TokenResult
{
    public string AccessToken { get; set; } = string.Empty;

    public string? RefreshToken { get; set; }

    public TimeSpan? ExpiresIn { get; set; }
}

/// <summary>The code an authorization server hands back to the redirect address.</summary>
public class OAuth2AuthorizationCodeResult
{
}

public class OAuth2WebBrowserOptions
{
    /// <summary>The page the redirect listener answers with after a sign-in.</summary>
    public string? SuccessResponseHtml { get; set; }
}

/// <summary>The system's browser, where the user would sign in.</summary>
#pragma warning disable CS9113 // the environment and options would serve a real browser sign-in
public class OAuth2SystemWebBrowser(GitCredentialManager.Interop.Windows.WindowsEnvironment environment, OAuth2WebBrowserOptions options)
{
    /// <summary>No browser is opened here: the sign-in is not completed.</summary>
    internal Task<Uri> GetAuthenticationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        Console.Error.WriteLine($"[OAuth2] A browser would open {authorizationUri} and wait for {redirectUri}; no sign-in is done here.");
        throw new OAuth2Exception("The browser sign-in was not completed: this build has no OpenID Connect sign-in.");
    }
}

public class OAuth2Client(HttpClient httpClient, OAuth2ServerEndpoints endpoints, string clientId, Uri redirectUri)
{
    public async Task<OAuth2AuthorizationCodeResult> GetAuthorizationCodeAsync(IEnumerable<string> scopes, OAuth2SystemWebBrowser browser, CancellationToken cancellationToken)
    {
        var query = "response_type=code"
            + "&client_id=" + Uri.EscapeDataString(clientId ?? string.Empty)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri.ToString())
            + "&scope=" + Uri.EscapeDataString(string.Join(" ", scopes ?? []));
        var authorizationUri = new UriBuilder(endpoints.AuthorizationEndpoint) { Query = query }.Uri;
        await browser.GetAuthenticationCodeAsync(authorizationUri, redirectUri, cancellationToken);
        throw new OAuth2Exception("No authorization code was received.");
    }

    public Task<OAuth2TokenResult> GetTokenByAuthorizationCodeAsync(OAuth2AuthorizationCodeResult authorizationCodeResult, CancellationToken cancellationToken)
        => throw new OAuth2Exception("No token is issued: this build has no OpenID Connect sign-in.");

    public Task<OAuth2TokenResult> GetTokenByRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
        => throw new OAuth2Exception("No token is issued: this build has no OpenID Connect sign-in.");
}
#pragma warning restore CS9113
