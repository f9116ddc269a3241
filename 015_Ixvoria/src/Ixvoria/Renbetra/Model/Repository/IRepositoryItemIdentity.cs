/*
 * Identifies a repository item by agency, GUID and version, along with its deprecated flag and
 * item type.
 */
using System;

namespace Ixvoria.Renbetra.Model.Repository
{
    public interface IRepositoryItemIdentity
    {
        string AgencyId { get; set; }

        Guid Identifier { get; set; }

        long Version { get; set; }

        bool IsDeprecated { get; set; }

        Guid ItemType { get; set; }
    }
}
