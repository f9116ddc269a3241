/*
 * Lists permission ids to remove; the required collection starts empty rather than null.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class RemovePermissionsRequest
    {
        [Required]
        public Collection<long> PermissionIds { get; set; } = new Collection<long>();
    }
}
