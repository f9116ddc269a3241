/*
 * Data-contract enum of six permission kinds: read, write or full denial, and read, write or full
 * exclusivity.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
#pragma warning disable CA1008
    public enum PermissionType
    {
        /// <summary>
        /// Value 0 is DeniedRead, not a None member, which is why CA1008 is suppressed.
        /// </summary>
        [EnumMember]
        DeniedRead,
        [EnumMember]
        DeniedWrite,
        [EnumMember]
        Denied,
        [EnumMember]
        ExclusiveRead,
        [EnumMember]
        ExclusiveWrite,
        [EnumMember]
        Exclusive
    }
#pragma warning restore CA1008
}
