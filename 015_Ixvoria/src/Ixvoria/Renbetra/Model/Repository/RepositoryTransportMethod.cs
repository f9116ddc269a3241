/*
 * Five transport choices, from net.tcp to REST, with values 0 to 4.
 */
namespace Ixvoria.Renbetra.Model.Repository
{
    public enum RepositoryTransportMethod
    {
        NetTcp,
        HttpsBasic,
        HttpsWs,
        HttpPlainText,
        REST
        
    }
}
