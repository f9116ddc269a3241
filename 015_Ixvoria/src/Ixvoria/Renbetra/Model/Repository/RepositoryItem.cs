using System;
using System.Runtime.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Information about a specific revision of an item in the repository.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryItem : IRepositoryItemIdentity
    {
        /// <summary>
        /// Holds the in-memory object. It is excluded from JSON and is not a data member, so
        /// neither form carries it.
        /// </summary>
        [JsonIgnore]
        public IVersionable Tag { get; set; }
        /// <summary>
        /// Not a data member, so data contract serialization skips it. System.Text.Json ignores
        /// those attributes and does write it.
        /// </summary>
        public long? InternalRowId { get; set; }

        /// <summary>
        /// The type of item.
        /// </summary>
        [DataMember]
        public Guid ItemType { get; set; }

        /// <summary>
        /// The agency that maintains the item.
        /// </summary>
        [DataMember]
        public string AgencyId { get; set; }

        /// <summary>
        /// The version number of the item.
        /// </summary>
        [DataMember]
        public long Version { get; set; }

        /// <summary>
        /// The identifier of the item.
        /// </summary>
        [DataMember]
        public Guid Identifier { get; set; }

        /// <summary>
        /// Get the composite identifier of this item.
        /// </summary>
        public IdentifierTriple CompositeId
        {
            // Not a data member; Identifier, Version and AgencyId carry its parts.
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

        /// <summary>
        /// The serialized representation of the item.
        /// </summary>
        [DataMember]
        public string Item { get; set; }

        /// <summary>
        /// A list of notes about the item.
        /// </summary>
        [DataMember]
        public Collection<Note> Notes { get; set; }

        /// <summary>
        /// The revision date of the item.
        /// </summary>
        [DataMember]
        public DateTime VersionDate { get; set; }

        /// <summary>
        /// The revision responsibility for the item.
        /// </summary>
        [DataMember]
        public string VersionResponsibility { get; set; }

        /// <summary>
        /// The rationale for the item revision.
        /// </summary>
        [DataMember(Name = "VersionRationale")]
        MultilingualString versionRationale = new MultilingualString();
        /// <summary>
        /// The field, not this property, is the data member. The setter accepts null, which
        /// replaces the empty default.
        /// </summary>
        public MultilingualString VersionRationale
        {
            get
            {
                return versionRationale;
            }
            set
            {
                versionRationale = value;
            }
        }

        /// <summary>
        /// Indicates whether this item is published.
        /// </summary>
        [DataMember]
        public bool IsPublished { get; set; }

        /// <summary>
        /// Indicates whether this item is deprecated.
        /// </summary>
        [DataMember]
        public bool IsDeprecated { get; set; }

        /// <summary>
        /// Indicates whether this item is provisional.
        /// </summary>
        [DataMember]
        public bool IsProvisional { get; set; }

        /// <summary>
        /// The format of the item data.
        /// </summary>
        [DataMember]
        public Guid ItemFormat { get; set; }

        /// <summary>
        /// The transaction ID of the item.
        /// </summary>
        [DataMember]
        public long TransactionId { get; set; }

        /// <summary>
        /// The type of commit to use.
        /// </summary>
        [DataMember]
        public RepositoryItemCommitType VersionCreationType { get; set; }
    }

    /// <summary>
    /// Adds local Status and RowId, neither of which is marked as a data member.
    /// </summary>
    public class LocalRepositoryItem : RepositoryItem
    {
        public int Status { get; set; }
 
        public long RowId { get; set; }
    }
}
