/*
 * Data-contract enum of note categories (processing, footnote, addendum, system, problem, comment
 * and other), serialized by name, with values 0 to 6.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Utility
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum NoteType
    {
        [EnumMember]
        Processing,

        [EnumMember]
        Footnote,

        [EnumMember]
        Addendum,

        [EnumMember]
        System,

        [EnumMember]
        Problem,

        [EnumMember]
        Comment,

        [EnumMember]
        Other
    }
}
