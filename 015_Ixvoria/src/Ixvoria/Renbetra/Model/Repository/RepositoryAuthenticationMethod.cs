namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Ordinal values follow declaration order; default is UserName.
    /// </summary>
    public enum RepositoryAuthenticationMethod
    {
        UserName,

        Windows,

        AzureActiveDirectory,
        
        OpenIDConnectPKCE,

        Manual,

        // Other names that callers use for the members above.
        Jwt = UserName,
        Azure = AzureActiveDirectory,
        OpenIDConnect = OpenIDConnectPKCE,
        StoredToken = Manual
    }
}
