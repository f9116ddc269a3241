namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// The data-contract namespace of the repository types.
    /// </summary>
    public static class V20090715
    {
        public const string Namespace = "http://ns.renbetra.com/2009/07/";
    }
}
