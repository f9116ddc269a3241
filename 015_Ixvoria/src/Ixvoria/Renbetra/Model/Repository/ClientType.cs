/*
 * Local or Remote client kind; InMemoryV1 shares Remote's value, 1.
 */
namespace Ixvoria.Renbetra.Model.Repository
{
    public enum ClientType
    {
        Local,
        Remote,
        InMemoryV1 = Remote
    }
}
