/*
 * Serializable user actions: UserAction holds a user name with Identifier, Version and AgencyId,
 * and UserRating and UserComment extend it with their own fields.
 */
using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class UserAction
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public Guid Identifier { get; set; }

        [DataMember]
        public long Version { get; set; }

        [DataMember]
        public string AgencyId { get; set; }
    }

    /// <summary>
    /// DataContractAttribute is not inherited, so each derived class carries its own, using the
    /// base's namespace.
    /// </summary>
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class UserRating : UserAction
    {
        /// <summary>
        /// Stored as given; no range is enforced.
        /// </summary>
        [DataMember]
        public int Rating { get; set; }
    }

    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class UserComment : UserAction
    {
        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public DateTime CommentTime { get; set; }
    }
}
