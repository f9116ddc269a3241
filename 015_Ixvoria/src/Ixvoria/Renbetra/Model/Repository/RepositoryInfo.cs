using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    ///  Information about a repository
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryInfo
    {
        /// <summary>
        /// Starts empty, but the setter accepts any value including null, so a non-null list cannot
        /// be assumed.
        /// </summary>
        private Dictionary<string, string> repositories = new Dictionary<string, string>();

        public RepositoryInfo()
        {
            // Objects made through this constructor start with an empty citation rather than null.
            Citation = new DublinCore();

        }

        [DataMember]
        public DublinCore Citation { get; set; }

        /// <summary>
        /// A synchronization list.
        /// </summary>
        [DataMember]
        public Dictionary<String, String> Repositories
        {
            get
            {
                return repositories;
            }
            set
            {
                repositories = value;
            }
        }

        /// <summary>
        /// The permissions of the current user.
        /// </summary>
        [DataMember]
        public bool CanRead { get; set; }

        /// <summary>
        /// The permissions of the current user.
        /// </summary>
        [DataMember]
        public bool CanAdministrator { get; set; }

        /// <summary>
        /// The permissions of the current user.
        /// </summary>
        [DataMember]
        public bool CanWrite { get; set; }
    }


}
