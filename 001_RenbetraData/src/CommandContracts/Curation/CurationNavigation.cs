using System;

namespace Renbetra.Data.CommandContracts.Curation
{
    /// <summary>
    /// Route identity plus display name.
    /// </summary>
    public sealed record CurationNavigationTarget(
        CurationNavigationKind Kind,
        Guid? EntityId,
        string DisplayName);
}
