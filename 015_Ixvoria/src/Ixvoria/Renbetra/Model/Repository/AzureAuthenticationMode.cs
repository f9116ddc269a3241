/*
 * Lists three ways to authenticate with Azure: interactive, client secret, certificate.
 */
namespace Ixvoria.Renbetra.Model.Repository
{
    public enum AzureAuthenticationMode
    {
        Interactive,
        ClientSecret,
        ClientCertificate
    }
}
