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

        Manual
    }
}
