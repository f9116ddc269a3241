/*
 * Identifies one set by agency, identifier and an optional version, with lists of item types to
 * ignore or accept; both lists default to null.
 */
using System;
using System.Collections.Generic;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class FilteredSetRequest
    {
        public string AgencyId { get; set; }
        public Guid Identifier { get; set; }
        public long? Version { get; set; }
        public List<Guid> IgnoredItemTypes { get; set; }
        public List<Guid> AcceptedItemTypes { get; set; }
        public bool ErrorOnMissing { get; set; }
    }
}
