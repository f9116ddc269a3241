using System;
using Ixvoria.Renbetra.Model.Repository;

namespace Renbetra.Repository.Api.Requests.V1
{
    /// <summary>
    /// Identifies the item by separate ServerId and ItemId strings rather than an
    /// IdentifierInRequest. Nothing here is marked Required.
    /// </summary>
    public class CreateStateChangeRequest
    {
        public string ServerId { get; set; }
        public string ItemId { get; set; }
        /// <summary>
        /// StateFamily and TargetState are free strings. Nothing in this class restricts their
        /// values.
        /// </summary>
        public string StateFamily { get; set; }
        public string TargetState { get; set; }

        /// <summary>
        /// If present, schedules the state change.
        /// </summary>
        public DateTime? ScheduledReplicationTime { get; set; }

        /// <summary>
        /// The name of the user requesting the state change.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The email address of the user requesting the state change.
        /// </summary>
        public string Email { get; set; }


    }
}
