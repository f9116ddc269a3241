// Out of the build: CurationNavigationKind.cs holds the CurationNavigationKind that the callers use.
namespace Renbetra.Data.CommandContracts.Curation
{
    /// <summary>A catalog entity family a curation path can route to.</summary>
    public enum CurationNavigationKind
    {
        /// <summary>
        /// Routing is by kind plus an optional entity id, so renaming or dropping a member changes
        /// what existing targets point at. Targets may be built with a null EntityId, and then only
        /// DisplayName is left to show.
        /// </summary>
        Prepare,
        Collect,
        Capi,
        OdkForm,
        XlsForm,
        CsProForm,
        RoutingControl,
        Question,
        Variable,
        List,
        Code
    }

}
