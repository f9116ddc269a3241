/*
 * Lists items, sets and transaction ids to delete, plus a delete type; the collections have no
 * initializers, so each is null unless supplied.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Repository;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class DeleteRequest
    {
        public Collection<IdentifierInRequest> Identifiers { get; set; }
        public Collection<IdentifierInRequest> SetIdentifiers { get; set; }
        public Collection<long> TransactionIds { get; set; }
        public DeleteType DeleteType { get; set; }
    }
}
