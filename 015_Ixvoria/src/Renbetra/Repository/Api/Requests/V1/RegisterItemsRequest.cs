/*
 * Carries the items to register, starting as an empty collection, plus optional commit options
 * that stay null unless set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Repository;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class RegisterItemsRequest
    {
        [Required]
        public Collection<RepositoryItem> Items { get; set; } = new Collection<RepositoryItem>();

        public CommitOptions Options { get; set; }
    }
}
