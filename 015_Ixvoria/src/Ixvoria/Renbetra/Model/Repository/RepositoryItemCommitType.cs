/*
 * Data-contract enum recording where a commit came from: unknown, user-submitted or system
 * transaction propagation.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum RepositoryItemCommitType
    {
        [EnumMember]
        Unknown,

        [EnumMember]    
        UserSubmitted,

        [EnumMember]
        SystemTranactionPropagation
    }
}
