using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Holds permissions granted per item and per item type. Both lists are get-only, start empty
    /// and are serialized through their fields, so callers add to them rather than replace them.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositorySecurityContext
    {
        [DataMember(Name = "IdentifierPermissions")]
        Collection<ItemPermission> identifierPermissions = new Collection<ItemPermission>();
        public Collection<ItemPermission> IdentifierPermissions
        {
            get
            {
                return identifierPermissions;
            }
        }

        [DataMember(Name = "TypePermissions")]
        Collection<ItemTypePermission> typePermissions = new Collection<ItemTypePermission>();
        public Collection<ItemTypePermission> TypePermissions
        {
            get
            {
                return typePermissions;
            }
        }
    }

    /// <summary>
    /// A permission bound to one item. Identifier and Version are nullable, so an entry may leave
    /// either one unset.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class ItemPermission
    {
        /// <summary>
        /// The ID of the permission.
        /// </summary>
        [DataMember]
        public long PermissionId { get; set; }

        /// <summary>
        /// The roles to which permission is given.
        /// </summary>
        [DataMember]
        public string RoleName { get; set; }

        /// <summary>
        /// The permissions given.
        /// </summary>
        [DataMember]
        public PermissionType Permission { get; set; }

        /// <summary>
        /// The identifier of the affected item.
        /// </summary>
        [DataMember]
        public Guid? Identifier { get; set; }

        /// <summary>
        /// The agency of the affected item.
        /// </summary>
        [DataMember]
        public string AgencyId { get; set; }

        /// <summary>
        /// The version of the affected item.
        /// </summary>
        [DataMember]
        public long? Version { get; set; }
    }

    /// <summary>
    /// A permission that covers every item of one ItemType rather than a single item.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class ItemTypePermission
    {
        /// <summary>
        /// The ID of the permission.
        /// </summary>
        [DataMember]
        public long PermissionId { get; set; }

        /// <summary>
        /// The roles to which permission is given.
        /// </summary>
        [DataMember]
        public string RoleName { get; set; }

        /// <summary>
        /// The permissions given.
        /// </summary>
        [DataMember]
        public PermissionType Permission { get; set; }

        /// <summary>
        /// The affected item type.
        /// </summary>
        [DataMember]
        public Guid ItemType { get; set; }
    }

}
