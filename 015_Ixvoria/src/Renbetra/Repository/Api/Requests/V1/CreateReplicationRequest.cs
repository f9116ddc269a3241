/*
 * Names a root item, a target repository, a requester address and an optional time; no member is
 * marked Required.
 */
using System;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class CreateReplicationRequest
    {
        public IdentifierInRequest RootItem { get; set; }
        public string TargetRepositoryId { get; set; }
        public string RequesterEmail { get; set; }
        public DateTime? ScheduledReplicationTime { get; set; }
    }
}
