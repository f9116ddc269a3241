using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// This is used to return the result of a transaction when it completes.  It tells the client the state
    /// of the objects they tried to change.
    /// </summary>
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class RepositoryTransactionResult
    {
        /// <summary>
        /// Initialized collections mean a contract with no commit lists still gives empty lists,
        /// never null, unless the serializer skips the initializer on deserialization.
        /// </summary>
        [DataMember]
        public RepositoryTransaction Transaction { get; set; }

        /// <summary>
        /// Things the user committed to the database.
        /// </summary>
        [DataMember]
        public Collection<Utility.IdentifierTriple> UserCommitted { get; set; } = new Collection<Utility.IdentifierTriple>();

        /// <summary>
        /// Things the system committed to the database.
        /// </summary>
        [DataMember]
        public Collection<Utility.IdentifierTriple> SystemCommitted { get; set; } = new Collection<Utility.IdentifierTriple>();

        /// <summary>
        /// Things that were not committed at all.
        /// </summary>
        [DataMember]
        public Collection<Utility.IdentifierTriple> NotProcessed { get; set; } = new Collection<Utility.IdentifierTriple>();
    }
}
