using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// An item identifier together with the item's type. Instances of this class are immutable.
    /// </summary>
    [Serializable]
    public sealed class TypedIdTriple : Tuple<IdentifierTriple, Guid>
    {
        public TypedIdTriple(IdentifierTriple compositeId, Guid itemType)
            : base(compositeId, itemType)
        {
        }

        public IdentifierTriple CompositeId
        {
            get { return this.Item1; }
        }

        public Guid ItemType
        {
            get { return this.Item2; }
        }

        [IgnoreDataMember]
        public string AgencyId
        {
            get { return this.Item1?.AgencyId; }
        }

        [IgnoreDataMember]
        public Guid Identifier
        {
            get { return this.Item1 == null ? Guid.Empty : this.Item1.Identifier; }
        }

        [IgnoreDataMember]
        public long Version
        {
            get { return this.Item1 == null ? 0 : this.Item1.Version; }
        }

        /// <summary>
        /// AgencyId:Identifier:Version:ItemType, the form TryParse reads.
        /// </summary>
        public override string ToString()
        {
            return this.CompositeId + ":" + this.ItemType;
        }

        public static bool operator ==(TypedIdTriple a, TypedIdTriple b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if ((object)a == null || (object)b == null) return false;
            return a.Equals(b);
        }

        public static bool operator !=(TypedIdTriple a, TypedIdTriple b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Parses the form ToString writes. On failure the result is left as it was and false is
        /// returned.
        /// </summary>
        public static bool TryParse(string str, ref TypedIdTriple result)
        {
            if (string.IsNullOrEmpty(str)) return false;
            int split = str.LastIndexOf(':');
            if (split < 0) return false;
            IdentifierTriple id;
            Guid type;
            if (!IdentifierTriple.TryParse(str.Substring(0, split), out id)) return false;
            if (!Guid.TryParse(str.Substring(split + 1), out type)) return false;
            result = new TypedIdTriple(id, type);
            return true;
        }
    }
}
