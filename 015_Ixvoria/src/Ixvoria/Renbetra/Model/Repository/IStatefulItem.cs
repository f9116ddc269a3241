/*
 * Exposes an item's composite id and settable repository-state flags: update availability
 * (overall, local and remote), local modification, deprecation and read-only.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository
{
#pragma warning disable CA1003
    public interface IStatefulItem
    {
        IdentifierTriple CompositeId { get; set; }

        bool IsUpdateAvailable { get; set; }

        bool IsLocalUpdateAvailable { get; set; }

        bool IsRemoteUpdateAvailable { get; set; }

        bool IsLocallyModified { get; set; }

        bool IsDeprecated { get; set; }

        bool IsReadOnly { get; set; }
    }
#pragma warning restore CA1003
}
