// Stand-in for the DeterministicGuids package, which no registry here serves: the one member the
// project calls, a name-based UUID (RFC 4122 version 5, SHA-1), handed on to the UUIDNext package.
using System;

namespace DeterministicGuids
{
    public static class DeterministicGuid
    {
        /// <summary>
        /// Creates the version 5 UUID of <paramref name="name"/> (UTF-8) in <paramref name="namespaceId"/>.
        /// The same namespace and name always give the same Guid.
        /// </summary>
        public static Guid Create(Guid namespaceId, string name)
            => UUIDNext.Uuid.NewNameBased(namespaceId, name ?? throw new ArgumentNullException(nameof(name)));
    }
}
