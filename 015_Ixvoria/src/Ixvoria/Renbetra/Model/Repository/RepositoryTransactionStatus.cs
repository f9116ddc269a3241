/*
 * Data-contract enum of four repository transaction states, active, committed, failed and
 * canceled, with values 0 to 3 in declaration order.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum RepositoryTransactionStatus
    {
            [EnumMember]
            Active,
            [EnumMember]
            Committed,
            [EnumMember]
            Failed,
            [EnumMember]
            Canceled

    }
}
