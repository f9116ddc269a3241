using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// A conflict is a repository error that also names the item it refers to by identifier,
    /// version and agency.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryConflict : RepositoryError
    {
        public RepositoryConflict()
        {
        }
        public RepositoryConflict(string errorCode, string message)
            : base(errorCode, message)
        {
        }
        public RepositoryConflict(string errorCode, string message, IdentifierTriple compositeId)
            : base(errorCode, message)
        {
            // Goes through the CompositeId setter, which splits the triple into Identifier,
            // Version and AgencyId.
            CompositeId = compositeId;
        }
        /// <summary>
        /// The identifier of the conflict.
        /// </summary>
        [DataMember]
        public Guid Identifier { get; set; }

        /// <summary>
        /// The agency of the conflict.
        /// </summary>
        [DataMember]
        public string AgencyId { get; set; }

        /// <summary>
        /// The version of the conflict.
        /// </summary>
        [DataMember]
        public long Version { get; set; }

        /// <summary>
        /// The composite identifier of the conflict item.
        /// </summary>
        public IdentifierTriple CompositeId
        {
            // Built from the three data members on each read. CompositeId is not a data member
            // itself, so only those three are serialized.
            get
            {
                return new IdentifierTriple(Identifier, Version, AgencyId);
            }
            set
            {
                Identifier = value.Item1;
                Version = value.Item2;
                AgencyId = value.Item3;
            }
        }
    }

}
