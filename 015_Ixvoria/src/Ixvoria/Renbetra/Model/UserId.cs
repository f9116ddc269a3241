using System;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Provides a set of values that link items as the same item, but of different
    /// format versions.
    /// </summary>
    /// <remarks>
    /// For more information, see the remarks in the
    /// <c>IdentifiableBase</c> class.
    /// </remarks>
    /// <seealso cref="Ixvoria.Renbetra.Model.IdentifiableBase.UserIds"/>
    public class UserId : NotificationObject
    {
        private string typeField;

        private string versionField;

        private string identifierField;

        /// <summary>
        /// Specifies the type for the User Id.
        /// </summary>
        /// <remarks>
        /// <para>The type is used to allow multiple different identifiers within an agency. For
        /// example, the type might be “Concept” to determine the conceptual variable that a question
        /// refers to, or “Version” if the item has been versioned in the past, but does not use
        /// the item version identifier for linking.
        ///</para><para>
        /// The recommended constants for type are specified
        /// in the “UserIdType” type.
        /// </para>
        /// </remarks>
        /// <seealso cref="Ixvoria.Renbetra.Model.UserIdType"/>
        public string Type
        {
            get
            {
                return typeField;
            }
            set
            {
                // Type is compared ordinally. UserIdCollection uses the same case-sensitive rule
                // to match types.
                if (string.Equals(typeField, value, StringComparison.Ordinal)) return;
                typeField = value;
                this.RaisePropertyChanged("Type");
            }
        }

        /// <summary>
        /// Specifies the version for the other user identifier.
        /// </summary>
        /// <remarks>
        /// This is provided because you might have multiple identifiers in the same
        /// agency that are incompatible, or use a different system. Whatever value is used,
        /// the type and version together should determine the identifier used.
        /// </remarks>
        public string Version
        {
            get
            {
                return versionField;
            }
            set
            {
                if (string.Equals(versionField, value, StringComparison.Ordinal)) return;
                versionField = value;
                this.RaisePropertyChanged("Version");
            }
        }

        /// <summary>
        /// Specifies an identifier for the item.
        /// </summary>
        /// <remarks>
        /// The identifier is scoped relative to the agency and type for the item,
        /// and is not globally unique. 
        /// </remarks>
        public string Identifier
        {
            get
            {
                return identifierField;
            }
            set
            {
                if (string.Equals(identifierField, value, StringComparison.Ordinal)) return;
                identifierField = value;
                this.RaisePropertyChanged("Identifier");
            }
        }

        /// <summary>
        /// Creates a new, empty UserId.
        /// </summary>
        public UserId()
        {

        }
        /// <summary>
        /// Creates a new UserId with a type and identifier.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="id"></param>
        public UserId(string type, string id)
        {
            // The setters run before any listener can be attached, so constructing a UserId raises
            // no visible events.
            Type = type;
            Identifier = id;
        }
    }
}
