/*
 * Holds identifiers and item type ids; neither is required or initialized, so either one may
 * arrive null.
 */
using System;
using System.Collections.ObjectModel;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetPermissionsRequest
    {
        public Collection<IdentifierInRequest> Identifiers { get; set; }
        public Collection<Guid> ItemTypes { get; set; }
    }
}
