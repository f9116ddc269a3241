using System;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository
{

    /// <summary>
    /// Information about an error that occurred with the repository. 
    /// </summary>
    [Serializable]
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryError
    {
        public RepositoryError()
        {

        }

        /// <summary>
        /// Identifiers stays null and HttpStatusCode stays 0 unless the caller sets them
        /// afterwards.
        /// </summary>
        public RepositoryError(string errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// A list of composite IDs that may be related to the error.
        /// </summary>
        [DataMember]
        public Collection<IdentifierTriple> Identifiers { get; set; }

        /// <summary>
        /// The HTTP status code.
        /// </summary>
        [DataMember]
        public int HttpStatusCode { get; set; }
    }
}
