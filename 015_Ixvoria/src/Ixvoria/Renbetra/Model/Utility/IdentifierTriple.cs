#region

using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

#endregion

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Represents a (AgencyId, Identifier, Version) triple. Instances of this class are immutable.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = true)]
    public sealed class IdentifierTriple : Tuple<Guid, long, string>
    {
        /// <summary>
        /// Initializes a new instance of the IdentifierTriple class.
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="version"></param>
        /// <param name="agencyId"></param>
        public IdentifierTriple(Guid identifier, long version, string agencyId)
            : base(identifier, version, agencyId)
        {
        }

        /// <summary>
        /// Gets the Identifier of the triple.
        /// </summary>
        [IgnoreDataMember]
        public Guid Identifier
        {
            get
            {
                // Equality and hashing come from Tuple and cover all three components. The agency
                // comparison there is case-sensitive, unlike VersionOf.
                return this.Item1;
            }
        }

        /// <summary>
        /// Gets the Version of the triple.
        /// </summary>
        [IgnoreDataMember]
        public long Version
        {
            get
            {
                return this.Item2;
            }
        }

        /// <summary>
        /// Gets the AgencyId of the triple.
        /// </summary>
        [IgnoreDataMember]
        public string AgencyId
        {
            get
            {
                return this.Item3;
            }
        }

        /// <summary>
        /// Converts the triple to a normalized string representation, e.g. AgencyId:Identifier:Version.
        /// </summary>
        public override string ToString()
        {
            // The string order is agency, identifier, version, which differs from the constructor
            // order of identifier, version, agency.
            return String.Format("{0}:{1}:{2}", this.AgencyId, this.Identifier.ToString(), this.Version.ToString());
        }

        /// <summary>
        /// Compares the agency Id, identifier, and version of the specified triples.
        /// </summary>
        public static bool operator ==(IdentifierTriple a, IdentifierTriple b)
        {
            // ReferenceEquals catches the case where both are null. The object casts stop this
            // operator from calling itself.
            if (object.ReferenceEquals(a, b)) return true;

            if ((object)a == null || (object)b == null) return false;

            return a.Equals(b);
        }

        /// <summary>
        /// Compares the agency Id, identifier, and version of the specified triples.
        /// </summary>
        public static bool operator !=(IdentifierTriple a, IdentifierTriple b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Determines whether this triple and the otherTriple triple have the same value.
        /// Values are the Identifier, AgencyId, and Version
        /// </summary>
        /// <returns>True if the triples are equal, false if they are not equal.</returns>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// Creates a hash code suitable for storage, e.g. in a hashtable or other collection.
        /// </summary>
        /// <returns>A hashcode.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Initializes a new instance of the IdentifierTriple class from its string representation.
        /// This method will return false if the string is not properly formatted, where proper
        /// formatting is AgencyId:Identifier:Version.
        /// </summary>
        /// <param name="str">The string to parse, e.g. "AgencyId:Identifier:Version" </param>
        /// <param name="idTriple">The new triple parsed from the string.</param>
        /// <returns>True if the parse operation succeeded, otherwise false.</returns>
        public static bool TryParse(string str, out IdentifierTriple idTriple)
        {
            idTriple = null;
            if (str == null) return false;

            // Accepts "agency:guid:version" or "urn:ddi:agency:guid:version", with the scheme
            // parts matched case-insensitively. An agency containing ':' never parses.
            string[] parts = str.Split(':');
            // Take into account the syntax: "urn:ddi:agencyhere:identifierguid:revisionnumber", too, stripping the ddi scheme.
            if (parts.Length == 5 && string.Compare(parts[0], "urn", ignoreCase: true) == 0 && string.Compare(parts[1], "ddi", ignoreCase: true) == 0)
            {
                // Shifts the last three parts down so that both forms are read from indexes 0 to 2
                // below.
                parts[0] = parts[2];
                parts[1] = parts[3];
                parts[2] = parts[4];
            }
            else if (parts.Length != 3)
            {
                return false;
            }
            string agency = parts[0];
            if (string.IsNullOrEmpty(agency)) return false;
            Guid g;
            if (!Guid.TryParse(parts[1], out g)) return false;
            long rev;
            if (!long.TryParse(parts[2], out rev)) return false;

            idTriple = new IdentifierTriple(g, rev, agency);
            return true;
        }

        /// <summary>
        /// Cast a string as an IdentifierTriple. Throws an InvalidCastException if the string is
        /// not correctly formatted.
        /// </summary>
        public static explicit operator IdentifierTriple(string id)
        {
            IdentifierTriple idTrip;
            if (IdentifierTriple.TryParse(id, out idTrip))
            {
                return idTrip;
            }
            else
            {
                // A null string also ends here.
                throw new InvalidCastException("Wrong string format for identifier");
            }
        }

        public bool VersionOf(IdentifierTriple b)
        {
            // True for any version of the same item. The agency is compared case-insensitively,
            // and a null b throws.
            return this.Identifier.Equals(b.Identifier) && string.Compare(this.AgencyId, b.AgencyId, ignoreCase: true) == 0;
        }

        public bool VersionOf(IIdentifiable b)
        {
            return this.Identifier.Equals(b.Identifier) && string.Compare(this.AgencyId, b.AgencyId, ignoreCase: true) == 0;
        }
    }
}
