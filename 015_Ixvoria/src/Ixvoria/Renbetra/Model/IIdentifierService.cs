/*
 * Produces new Guid identifiers, plain, per context, or from agency and unique identifier.
 */
using System;

namespace Ixvoria.Renbetra.Model
{
    public interface IIdentifierService
    {
        Guid GetNewIdentifier();
        Guid GetNewIdentifier(string context);
        Guid GetNewIdentifier(string agencyId, string uniqueIdentifier);
    }
}
