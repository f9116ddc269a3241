using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    /// <summary>
    /// State is a non-nullable bool, so its Required never fails. A request that omits it is read
    /// as false, which means off. Required on Ids rejects only null.
    /// </summary>
    public class UpdateStateRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Ids { get; set; }

        /// <summary>
        /// Indicates if the state should be toggled on (true) or off (false).
        /// </summary>
        [Required]
        public bool State { get; set; }

        /// <summary>
        /// If true, the state will be applied to all versions of the item.
        /// </summary>
        public bool ApplyToAllVersions { get; set; }
    }
}
